/*
 * Contract for rules that examine while loops. Each call receives the semantic model adapter, the
 * visit context, the loop statement node and the analysis results.
 */
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

public interface IVisitWhileStatementRule : IRule {
    void VisitWhileStatement(SemanticModelAdapter model, VisitInfo visitInfo, WhileStatementSyntax node,
        AnalysisResults results);
}
