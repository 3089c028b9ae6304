using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect line directive trivia nodes; the walker passes each such node here.
/// </summary>
public interface IVisitLineDirectiveTriviaRule : IRule
{
    void VisitLineDirectiveTrivia(SemanticModelAdapter model, VisitInfo visitInfo, LineDirectiveTriviaSyntax node, AnalysisResults results);
}
