/*
 * Rule hook for assignment expression nodes, given the semantic model adapter, visit info, node
 * and results.
 */
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

public interface IVisitAssignmentExpressionRule : IRule
{
    void VisitAssignmentExpression(SemanticModelAdapter model, VisitInfo visitInfo, AssignmentExpressionSyntax node, AnalysisResults results);
}
