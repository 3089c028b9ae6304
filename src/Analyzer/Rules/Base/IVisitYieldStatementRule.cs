/*
 * Contract for rules that examine yield return and yield break statements. Each call receives the
 * model adapter, the visit context, the statement node and the results.
 */
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

public interface IVisitYieldStatementRule : IRule {
    void VisitYieldStatement(SemanticModelAdapter model, VisitInfo visitInfo, YieldStatementSyntax node,
        AnalysisResults results);
}
