using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect collection expression nodes; the walker passes each such node here.
/// </summary>
public interface IVisitCollectionExpressionRule : IRule
{
    void VisitCollectionExpression(SemanticModelAdapter model, VisitInfo visitInfo, CollectionExpressionSyntax node, AnalysisResults results);
}
