/*
 * Rule hook for anonymous object member declarator nodes, given the semantic model adapter, visit
 * info, node and results.
 */
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

public interface IVisitAnonymousObjectMemberDeclaratorRule : IRule
{
    void VisitAnonymousObjectMemberDeclarator(SemanticModelAdapter model, VisitInfo visitInfo, AnonymousObjectMemberDeclaratorSyntax node, AnalysisResults results);
}
