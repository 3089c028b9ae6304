using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect this expression nodes; the walker passes each such node here.
/// </summary>
public interface IVisitThisExpressionRule : IRule
{
    void VisitThisExpression(SemanticModelAdapter model, VisitInfo visitInfo, ThisExpressionSyntax node, AnalysisResults results);
}
