using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect pragma warning directive trivia nodes; the walker passes each such node here.
/// </summary>
public interface IVisitPragmaWarningDirectiveTriviaRule : IRule
{
    void VisitPragmaWarningDirectiveTrivia(SemanticModelAdapter model, VisitInfo visitInfo, PragmaWarningDirectiveTriviaSyntax node, AnalysisResults results);
}
