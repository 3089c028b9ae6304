using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect throw expression nodes; the walker passes each such node here.
/// </summary>
public interface IVisitThrowExpressionRule : IRule
{
    void VisitThrowExpression(SemanticModelAdapter model, VisitInfo visitInfo, ThrowExpressionSyntax node, AnalysisResults results);
}
