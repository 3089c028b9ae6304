using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect make ref expression nodes; the walker passes each such node here.
/// </summary>
public interface IVisitMakeRefExpressionRule : IRule
{
    void VisitMakeRefExpression(SemanticModelAdapter model, VisitInfo visitInfo, MakeRefExpressionSyntax node, AnalysisResults results);
}
