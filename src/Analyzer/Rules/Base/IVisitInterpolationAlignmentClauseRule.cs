using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect interpolation alignment clause nodes; the walker passes each such node here.
/// </summary>
public interface IVisitInterpolationAlignmentClauseRule : IRule
{
    void VisitInterpolationAlignmentClause(SemanticModelAdapter model, VisitInfo visitInfo, InterpolationAlignmentClauseSyntax node, AnalysisResults results);
}
