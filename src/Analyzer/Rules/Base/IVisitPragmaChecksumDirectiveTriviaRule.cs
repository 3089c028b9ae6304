using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect pragma checksum directive trivia nodes; the walker passes each such node here.
/// </summary>
public interface IVisitPragmaChecksumDirectiveTriviaRule : IRule
{
    void VisitPragmaChecksumDirectiveTrivia(SemanticModelAdapter model, VisitInfo visitInfo, PragmaChecksumDirectiveTriviaSyntax node, AnalysisResults results);
}
