using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect element binding expression nodes; the walker passes each such node here.
/// </summary>
public interface IVisitElementBindingExpressionRule : IRule
{
    void VisitElementBindingExpression(SemanticModelAdapter model, VisitInfo visitInfo, ElementBindingExpressionSyntax node, AnalysisResults results);
}
