using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect continue statement nodes; the walker passes each such node here.
/// </summary>
public interface IVisitContinueStatementRule : IRule
{
    void VisitContinueStatement(SemanticModelAdapter model, VisitInfo visitInfo, ContinueStatementSyntax node, AnalysisResults results);
}
