using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect ref type expression nodes; the walker passes each such node here.
/// </summary>
public interface IVisitRefTypeExpressionRule : IRule
{
    void VisitRefTypeExpression(SemanticModelAdapter model, VisitInfo visitInfo, RefTypeExpressionSyntax node, AnalysisResults results);
}
