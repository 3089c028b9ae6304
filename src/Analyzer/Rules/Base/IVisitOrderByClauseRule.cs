using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect order by clause nodes; the walker passes each such node here.
/// </summary>
public interface IVisitOrderByClauseRule : IRule
{
    void VisitOrderByClause(SemanticModelAdapter model, VisitInfo visitInfo, OrderByClauseSyntax node, AnalysisResults results);
}
