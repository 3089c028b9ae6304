/*
 * Rule hook for argument list nodes, given the semantic model adapter, visit info, node and
 * results.
 */
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

public interface IVisitArgumentListRule : IRule
{
    void VisitArgumentList(SemanticModelAdapter model, VisitInfo visitInfo, ArgumentListSyntax node, AnalysisResults results);
}
