using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect catch filter clause nodes; the walker passes each such node here.
/// </summary>
public interface IVisitCatchFilterClauseRule : IRule
{
    void VisitCatchFilterClause(SemanticModelAdapter model, VisitInfo visitInfo, CatchFilterClauseSyntax node, AnalysisResults results);
}
