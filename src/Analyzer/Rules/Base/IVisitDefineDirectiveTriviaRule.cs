using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect define directive trivia nodes; the walker passes each such node here.
/// </summary>
public interface IVisitDefineDirectiveTriviaRule : IRule
{
    void VisitDefineDirectiveTrivia(SemanticModelAdapter model, VisitInfo visitInfo, DefineDirectiveTriviaSyntax node, AnalysisResults results);
}
