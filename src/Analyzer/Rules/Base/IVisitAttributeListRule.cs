/*
 * Rule hook for attribute list nodes, given the semantic model adapter, visit info, node and
 * results.
 */
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

public interface IVisitAttributeListRule : IRule
{
    void VisitAttributeList(SemanticModelAdapter model, VisitInfo visitInfo, AttributeListSyntax node, AnalysisResults results);
}
