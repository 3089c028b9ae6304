using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect goto statement nodes; the walker passes each such node here.
/// </summary>
public interface IVisitGotoStatementRule : IRule
{
    void VisitGotoStatement(SemanticModelAdapter model, VisitInfo visitInfo, GotoStatementSyntax node, AnalysisResults results);
}
