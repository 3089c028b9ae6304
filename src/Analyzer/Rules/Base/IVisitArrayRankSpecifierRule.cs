/*
 * Rule hook for array rank specifier nodes, given the semantic model adapter, visit info, node and
 * results.
 */
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

public interface IVisitArrayRankSpecifierRule : IRule
{
    void VisitArrayRankSpecifier(SemanticModelAdapter model, VisitInfo visitInfo, ArrayRankSpecifierSyntax node, AnalysisResults results);
}
