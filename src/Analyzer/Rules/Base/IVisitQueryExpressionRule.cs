using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect query expression nodes; the walker passes each such node here.
/// </summary>
public interface IVisitQueryExpressionRule : IRule
{
    void VisitQueryExpression(SemanticModelAdapter model, VisitInfo visitInfo, QueryExpressionSyntax node, AnalysisResults results);
}
