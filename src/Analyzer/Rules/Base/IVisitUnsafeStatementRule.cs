/*
 * Contract for rules that examine unsafe blocks. Each call receives the semantic model adapter,
 * the visit context, the statement node and the shared results.
 */
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

public interface IVisitUnsafeStatementRule : IRule {
    void VisitUnsafeStatement(SemanticModelAdapter model, VisitInfo visitInfo, UnsafeStatementSyntax node,
        AnalysisResults results);
}
