using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect implicit array creation expression nodes; the walker passes each such node here.
/// </summary>
public interface IVisitImplicitArrayCreationExpressionRule : IRule
{
    void VisitImplicitArrayCreationExpression(SemanticModelAdapter model, VisitInfo visitInfo, ImplicitArrayCreationExpressionSyntax node, AnalysisResults results);
}
