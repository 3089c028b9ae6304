/*
 * Contract for rules that examine using statements, which dispose their resource on exit. Each
 * call receives the model adapter, the visit context, the statement node and the results.
 */
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

public interface IVisitUsingStatementRule : IRule {
    void VisitUsingStatement(SemanticModelAdapter model, VisitInfo visitInfo, UsingStatementSyntax node,
        AnalysisResults results);
}
