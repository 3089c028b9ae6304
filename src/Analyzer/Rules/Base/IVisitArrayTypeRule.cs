/*
 * Rule hook for array type nodes, given the semantic model adapter, visit info, node and results.
 */
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

public interface IVisitArrayTypeRule : IRule
{
    void VisitArrayType(SemanticModelAdapter model, VisitInfo visitInfo, ArrayTypeSyntax node, AnalysisResults results);
}
