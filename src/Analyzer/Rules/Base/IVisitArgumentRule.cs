/*
 * Rule hook for single argument nodes, given the semantic model adapter, visit info, node and
 * results.
 */
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

public interface IVisitArgumentRule : IRule
{
    void VisitArgument(SemanticModelAdapter model, VisitInfo visitInfo, ArgumentSyntax node, AnalysisResults results);
}
