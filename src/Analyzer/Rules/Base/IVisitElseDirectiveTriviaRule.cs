using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect else directive trivia nodes; the walker passes each such node here.
/// </summary>
public interface IVisitElseDirectiveTriviaRule : IRule
{
    void VisitElseDirectiveTrivia(SemanticModelAdapter model, VisitInfo visitInfo, ElseDirectiveTriviaSyntax node, AnalysisResults results);
}
