using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect is pattern expression nodes; the walker passes each such node here.
/// </summary>
public interface IVisitIsPatternExpressionRule : IRule
{
    void VisitIsPatternExpression(SemanticModelAdapter model, VisitInfo visitInfo, IsPatternExpressionSyntax node, AnalysisResults results);
}
