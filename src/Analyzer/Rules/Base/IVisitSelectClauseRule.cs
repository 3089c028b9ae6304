using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect select clause nodes; the walker passes each such node here.
/// </summary>
public interface IVisitSelectClauseRule : IRule
{
    void VisitSelectClause(SemanticModelAdapter model, VisitInfo visitInfo, SelectClauseSyntax node, AnalysisResults results);
}
