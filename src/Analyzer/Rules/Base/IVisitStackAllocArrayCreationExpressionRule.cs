using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect stack alloc array creation expression nodes; the walker passes each such node here.
/// </summary>
public interface IVisitStackAllocArrayCreationExpressionRule : IRule
{
    void VisitStackAllocArrayCreationExpression(SemanticModelAdapter model, VisitInfo visitInfo, StackAllocArrayCreationExpressionSyntax node, AnalysisResults results);
}
