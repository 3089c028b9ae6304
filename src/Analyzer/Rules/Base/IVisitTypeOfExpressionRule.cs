/*
 * Contract for rules that inspect typeof expressions. Each call receives the semantic model
 * adapter, the visit context, the node and the shared analysis results.
 */
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

public interface IVisitTypeOfExpressionRule : IRule {
    void VisitTypeOfExpression(SemanticModelAdapter model, VisitInfo visitInfo, TypeOfExpressionSyntax node,
        AnalysisResults results);
}
