using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect initializer expression nodes; the walker passes each such node here.
/// </summary>
public interface IVisitInitializerExpressionRule : IRule
{
    void VisitInitializerExpression(SemanticModelAdapter model, VisitInfo visitInfo, InitializerExpressionSyntax node, AnalysisResults results);
}
