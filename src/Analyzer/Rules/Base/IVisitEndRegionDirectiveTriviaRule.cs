using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect end region directive trivia nodes; the walker passes each such node here.
/// </summary>
public interface IVisitEndRegionDirectiveTriviaRule : IRule
{
    void VisitEndRegionDirectiveTrivia(SemanticModelAdapter model, VisitInfo visitInfo, EndRegionDirectiveTriviaSyntax node, AnalysisResults results);
}
