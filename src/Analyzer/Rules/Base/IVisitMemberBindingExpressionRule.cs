using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect member binding expression nodes; the walker passes each such node here.
/// </summary>
public interface IVisitMemberBindingExpressionRule : IRule
{
    void VisitMemberBindingExpression(SemanticModelAdapter model, VisitInfo visitInfo, MemberBindingExpressionSyntax node, AnalysisResults results);
}
