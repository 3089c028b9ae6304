/*
 * Rule hook for array creation expression nodes, given the semantic model adapter, visit info,
 * node and results.
 */
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

public interface IVisitArrayCreationExpressionRule : IRule
{
    void VisitArrayCreationExpression(SemanticModelAdapter model, VisitInfo visitInfo, ArrayCreationExpressionSyntax node, AnalysisResults results);
}
