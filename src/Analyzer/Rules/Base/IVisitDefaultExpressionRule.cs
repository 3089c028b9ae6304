using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect default expression nodes; the walker passes each such node here.
/// </summary>
public interface IVisitDefaultExpressionRule : IRule
{
    void VisitDefaultExpression(SemanticModelAdapter model, VisitInfo visitInfo, DefaultExpressionSyntax node, AnalysisResults results);
}
