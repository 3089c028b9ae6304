using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect switch expression nodes; the walker passes each such node here.
/// </summary>
public interface IVisitSwitchExpressionRule : IRule
{
    void VisitSwitchExpression(SemanticModelAdapter model, VisitInfo visitInfo, SwitchExpressionSyntax node, AnalysisResults results);
}
