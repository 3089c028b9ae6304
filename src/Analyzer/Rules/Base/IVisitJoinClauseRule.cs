using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect join clause nodes; the walker passes each such node here.
/// </summary>
public interface IVisitJoinClauseRule : IRule
{
    void VisitJoinClause(SemanticModelAdapter model, VisitInfo visitInfo, JoinClauseSyntax node, AnalysisResults results);
}
