using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect conditional access expression nodes; the walker passes each such node here.
/// </summary>
public interface IVisitConditionalAccessExpressionRule : IRule
{
    void VisitConditionalAccessExpression(SemanticModelAdapter model, VisitInfo visitInfo, ConditionalAccessExpressionSyntax node, AnalysisResults results);
}
