using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect ref value expression nodes; the walker passes each such node here.
/// </summary>
public interface IVisitRefValueExpressionRule : IRule
{
    void VisitRefValueExpression(SemanticModelAdapter model, VisitInfo visitInfo, RefValueExpressionSyntax node, AnalysisResults results);
}
