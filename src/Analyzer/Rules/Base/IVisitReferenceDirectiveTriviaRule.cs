using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect reference directive trivia nodes; the walker passes each such node here.
/// </summary>
public interface IVisitReferenceDirectiveTriviaRule : IRule
{
    void VisitReferenceDirectiveTrivia(SemanticModelAdapter model, VisitInfo visitInfo, ReferenceDirectiveTriviaSyntax node, AnalysisResults results);
}
