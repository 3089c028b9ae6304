using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect prefix unary expression nodes; the walker passes each such node here.
/// </summary>
public interface IVisitPrefixUnaryExpressionRule : IRule
{
    void VisitPrefixUnaryExpression(SemanticModelAdapter model, VisitInfo visitInfo, PrefixUnaryExpressionSyntax node, AnalysisResults results);
}
