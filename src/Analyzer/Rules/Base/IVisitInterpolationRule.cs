using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect interpolation nodes; the walker passes each such node here.
/// </summary>
public interface IVisitInterpolationRule : IRule
{
    void VisitInterpolation(SemanticModelAdapter model, VisitInfo visitInfo, InterpolationSyntax node, AnalysisResults results);
}
