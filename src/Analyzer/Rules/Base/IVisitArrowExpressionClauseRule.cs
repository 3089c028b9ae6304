/*
 * Rule hook for arrow expression clause nodes, given the semantic model adapter, visit info, node
 * and results.
 */
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

public interface IVisitArrowExpressionClauseRule : IRule
{
    void VisitArrowExpressionClause(SemanticModelAdapter model, VisitInfo visitInfo, ArrowExpressionClauseSyntax node, AnalysisResults results);
}
