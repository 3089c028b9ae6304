using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect region directive trivia nodes; the walker passes each such node here.
/// </summary>
public interface IVisitRegionDirectiveTriviaRule : IRule
{
    void VisitRegionDirectiveTrivia(SemanticModelAdapter model, VisitInfo visitInfo, RegionDirectiveTriviaSyntax node, AnalysisResults results);
}
