using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect checked expression nodes; the walker passes each such node here.
/// </summary>
public interface IVisitCheckedExpressionRule : IRule
{
    void VisitCheckedExpression(SemanticModelAdapter model, VisitInfo visitInfo, CheckedExpressionSyntax node, AnalysisResults results);
}
