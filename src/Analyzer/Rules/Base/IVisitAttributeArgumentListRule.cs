/*
 * Rule hook for attribute argument list nodes, given the semantic model adapter, visit info, node
 * and results.
 */
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

public interface IVisitAttributeArgumentListRule : IRule
{
    void VisitAttributeArgumentList(SemanticModelAdapter model, VisitInfo visitInfo, AttributeArgumentListSyntax node, AnalysisResults results);
}
