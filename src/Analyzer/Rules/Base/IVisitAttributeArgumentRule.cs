/*
 * Rule hook for single attribute argument nodes, given the semantic model adapter, visit info,
 * node and results.
 */
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

public interface IVisitAttributeArgumentRule : IRule
{
    void VisitAttributeArgument(SemanticModelAdapter model, VisitInfo visitInfo, AttributeArgumentSyntax node, AnalysisResults results);
}
