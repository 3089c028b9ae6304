using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect expression statement nodes; the walker passes each such node here.
/// </summary>
public interface IVisitExpressionStatementRule : IRule
{
    void VisitExpressionStatement(SemanticModelAdapter model, VisitInfo visitInfo, ExpressionStatementSyntax node, AnalysisResults results);
}
