using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect base expression nodes; the walker passes each such node here.
/// </summary>
public interface IVisitBaseExpressionRule : IRule
{
    void VisitBaseExpression(SemanticModelAdapter model, VisitInfo visitInfo, BaseExpressionSyntax node, AnalysisResults results);
}
