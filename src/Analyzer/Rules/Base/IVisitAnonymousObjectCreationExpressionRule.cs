/*
 * Rule hook for anonymous object creation expression nodes, given the semantic model adapter,
 * visit info, node and results.
 */
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

public interface IVisitAnonymousObjectCreationExpressionRule : IRule
{
    void VisitAnonymousObjectCreationExpression(SemanticModelAdapter model, VisitInfo visitInfo, AnonymousObjectCreationExpressionSyntax node, AnalysisResults results);
}
