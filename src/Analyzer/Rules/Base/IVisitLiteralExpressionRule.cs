using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect literal expression nodes; the walker passes each such node here.
/// </summary>
public interface IVisitLiteralExpressionRule : IRule
{
    void VisitLiteralExpression(SemanticModelAdapter model, VisitInfo visitInfo, LiteralExpressionSyntax node, AnalysisResults results);
}
