using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect interpolated string text nodes; the walker passes each such node here.
/// </summary>
public interface IVisitInterpolatedStringTextRule : IRule
{
    void VisitInterpolatedStringText(SemanticModelAdapter model, VisitInfo visitInfo, InterpolatedStringTextSyntax node, AnalysisResults results);
}
