using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect break statement nodes; the walker passes each such node here.
/// </summary>
public interface IVisitBreakStatementRule : IRule
{
    void VisitBreakStatement(SemanticModelAdapter model, VisitInfo visitInfo, BreakStatementSyntax node, AnalysisResults results);
}
