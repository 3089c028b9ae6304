using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect interpolation format clause nodes; the walker passes each such node here.
/// </summary>
public interface IVisitInterpolationFormatClauseRule : IRule
{
    void VisitInterpolationFormatClause(SemanticModelAdapter model, VisitInfo visitInfo, InterpolationFormatClauseSyntax node, AnalysisResults results);
}
