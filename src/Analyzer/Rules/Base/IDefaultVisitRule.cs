/*
 * Rule hook that takes any SyntaxNode, together with the semantic model adapter, visit info and
 * the shared AnalysisResults.
 */
using BelraVex.ObmeRix.Analyzer.Core;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

public interface IDefaultVisitRule : IRule
{
    void DefaultVisit(SemanticModelAdapter model, VisitInfo visitInfo, SyntaxNode node, AnalysisResults results);
}
