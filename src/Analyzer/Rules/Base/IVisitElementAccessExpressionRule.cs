using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect element access expression nodes; the walker passes each such node here.
/// </summary>
public interface IVisitElementAccessExpressionRule : IRule
{
    void VisitElementAccessExpression(SemanticModelAdapter model, VisitInfo visitInfo, ElementAccessExpressionSyntax node, AnalysisResults results);
}
