using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect from clause nodes; the walker passes each such node here.
/// </summary>
public interface IVisitFromClauseRule : IRule
{
    void VisitFromClause(SemanticModelAdapter model, VisitInfo visitInfo, FromClauseSyntax node, AnalysisResults results);
}
