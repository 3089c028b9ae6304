/*
 * Rule hook for anonymous method expression nodes, given the semantic model adapter, visit info,
 * node and results.
 */
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

public interface IVisitAnonymousMethodExpressionRule : IRule
{
    void VisitAnonymousMethodExpression(SemanticModelAdapter model, VisitInfo visitInfo, AnonymousMethodExpressionSyntax node, AnalysisResults results);
}
