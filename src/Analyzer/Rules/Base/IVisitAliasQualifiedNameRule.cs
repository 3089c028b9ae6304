/*
 * Rule hook for alias-qualified name nodes, given the semantic model adapter, visit info, node and
 * results.
 */
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

public interface IVisitAliasQualifiedNameRule : IRule
{
    void VisitAliasQualifiedName(SemanticModelAdapter model, VisitInfo visitInfo, AliasQualifiedNameSyntax node, AnalysisResults results);
}
