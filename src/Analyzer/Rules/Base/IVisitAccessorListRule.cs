/*
 * Rule hook for accessor list nodes, given the semantic model adapter, visit info, node and
 * results.
 */
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

public interface IVisitAccessorListRule : IRule
{
    void VisitAccessorList(SemanticModelAdapter model, VisitInfo visitInfo, AccessorListSyntax node, AnalysisResults results);
}
