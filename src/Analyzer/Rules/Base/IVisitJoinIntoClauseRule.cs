using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect join into clause nodes; the walker passes each such node here.
/// </summary>
public interface IVisitJoinIntoClauseRule : IRule
{
    void VisitJoinIntoClause(SemanticModelAdapter model, VisitInfo visitInfo, JoinIntoClauseSyntax node, AnalysisResults results);
}
