/*
 * Contract for rules that examine using directives at file or namespace level. Each call receives
 * the semantic model adapter, the visit context, the node and the results.
 */
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

public interface IVisitUsingDirectiveRule : IRule {
    void VisitUsingDirective(SemanticModelAdapter model, VisitInfo visitInfo, UsingDirectiveSyntax node,
        AnalysisResults results);
}
