using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect omitted array size expression nodes; the walker passes each such node here.
/// </summary>
public interface IVisitOmittedArraySizeExpressionRule : IRule
{
    void VisitOmittedArraySizeExpression(SemanticModelAdapter model, VisitInfo visitInfo, OmittedArraySizeExpressionSyntax node, AnalysisResults results);
}
