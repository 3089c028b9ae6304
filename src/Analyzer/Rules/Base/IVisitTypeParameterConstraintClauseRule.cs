/*
 * Contract for rules that examine generic constraint clauses such as where T : class. Each call
 * receives the model adapter, the visit context, the node and the results.
 */
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

public interface IVisitTypeParameterConstraintClauseRule : IRule {
    void VisitTypeParameterConstraintClause(SemanticModelAdapter model, VisitInfo visitInfo,
        TypeParameterConstraintClauseSyntax node, AnalysisResults results);
}
