using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect if directive trivia nodes; the walker passes each such node here.
/// </summary>
public interface IVisitIfDirectiveTriviaRule : IRule
{
    void VisitIfDirectiveTrivia(SemanticModelAdapter model, VisitInfo visitInfo, IfDirectiveTriviaSyntax node, AnalysisResults results);
}
