using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect end if directive trivia nodes; the walker passes each such node here.
/// </summary>
public interface IVisitEndIfDirectiveTriviaRule : IRule
{
    void VisitEndIfDirectiveTrivia(SemanticModelAdapter model, VisitInfo visitInfo, EndIfDirectiveTriviaSyntax node, AnalysisResults results);
}
