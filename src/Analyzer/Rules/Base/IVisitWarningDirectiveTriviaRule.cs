/*
 * Contract for rules that examine #warning preprocessor directives, which arrive as structured
 * trivia. Each call receives the model adapter, the visit context, the node and the results.
 */
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

public interface IVisitWarningDirectiveTriviaRule : IRule {
    void VisitWarningDirectiveTrivia(SemanticModelAdapter model, VisitInfo visitInfo,
        WarningDirectiveTriviaSyntax node, AnalysisResults results);
}
