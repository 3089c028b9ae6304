using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect parenthesized expression nodes; the walker passes each such node here.
/// </summary>
public interface IVisitParenthesizedExpressionRule : IRule
{
    void VisitParenthesizedExpression(SemanticModelAdapter model, VisitInfo visitInfo, ParenthesizedExpressionSyntax node, AnalysisResults results);
}
