/*
 * Contract for rules that examine when clauses on switch case patterns and switch expression arms.
 * Each call receives the model adapter, the visit context, the node and the results.
 */
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

public interface IVisitWhenClauseRule : IRule {
    void VisitWhenClause(SemanticModelAdapter model, VisitInfo visitInfo, WhenClauseSyntax node,
        AnalysisResults results);
}
