using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect size of expression nodes; the walker passes each such node here.
/// </summary>
public interface IVisitSizeOfExpressionRule : IRule
{
    void VisitSizeOfExpression(SemanticModelAdapter model, VisitInfo visitInfo, SizeOfExpressionSyntax node, AnalysisResults results);
}
