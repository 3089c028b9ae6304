/*
 * Rule hook for bad preprocessor directive trivia nodes, given the semantic model adapter, visit
 * info, node and results.
 */
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

public interface IVisitBadDirectiveTriviaRule : IRule
{
    void VisitBadDirectiveTrivia(SemanticModelAdapter model, VisitInfo visitInfo, BadDirectiveTriviaSyntax node, AnalysisResults results);
}
