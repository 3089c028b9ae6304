using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect switch expression arm nodes; the walker passes each such node here.
/// </summary>
public interface IVisitSwitchExpressionArmRule : IRule
{
    void VisitSwitchExpressionArm(SemanticModelAdapter model, VisitInfo visitInfo, SwitchExpressionArmSyntax node, AnalysisResults results);
}
