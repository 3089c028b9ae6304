using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect interpolated string expression nodes; the walker passes each such node here.
/// </summary>
public interface IVisitInterpolatedStringExpressionRule : IRule
{
    void VisitInterpolatedStringExpression(SemanticModelAdapter model, VisitInfo visitInfo, InterpolatedStringExpressionSyntax node, AnalysisResults results);
}
