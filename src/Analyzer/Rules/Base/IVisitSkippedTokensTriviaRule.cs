using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect skipped tokens trivia nodes; the walker passes each such node here.
/// </summary>
public interface IVisitSkippedTokensTriviaRule : IRule
{
    void VisitSkippedTokensTrivia(SemanticModelAdapter model, VisitInfo visitInfo, SkippedTokensTriviaSyntax node, AnalysisResults results);
}
