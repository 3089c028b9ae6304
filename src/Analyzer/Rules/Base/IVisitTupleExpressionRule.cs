using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect tuple expression nodes; the walker passes each such node here.
/// </summary>
public interface IVisitTupleExpressionRule : IRule
{
    void VisitTupleExpression(SemanticModelAdapter model, VisitInfo visitInfo, TupleExpressionSyntax node, AnalysisResults results);
}
