/*
 * Contract for rules that examine LINQ query where clauses. Each call receives the semantic model
 * adapter, the visit context, the clause node and the results.
 */
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

public interface IVisitWhereClauseRule : IRule {
    void VisitWhereClause(SemanticModelAdapter model, VisitInfo visitInfo, WhereClauseSyntax node,
        AnalysisResults results);
}
