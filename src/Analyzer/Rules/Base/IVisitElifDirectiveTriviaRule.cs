using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect elif directive trivia nodes; the walker passes each such node here.
/// </summary>
public interface IVisitElifDirectiveTriviaRule : IRule
{
    void VisitElifDirectiveTrivia(SemanticModelAdapter model, VisitInfo visitInfo, ElifDirectiveTriviaSyntax node, AnalysisResults results);
}
