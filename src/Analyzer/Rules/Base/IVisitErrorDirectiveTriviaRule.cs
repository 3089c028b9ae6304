using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect error directive trivia nodes; the walker passes each such node here.
/// </summary>
public interface IVisitErrorDirectiveTriviaRule : IRule
{
    void VisitErrorDirectiveTrivia(SemanticModelAdapter model, VisitInfo visitInfo, ErrorDirectiveTriviaSyntax node, AnalysisResults results);
}
