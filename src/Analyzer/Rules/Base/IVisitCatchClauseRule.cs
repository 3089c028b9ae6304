using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect catch clause nodes; the walker passes each such node here.
/// </summary>
public interface IVisitCatchClauseRule : IRule
{
    void VisitCatchClause(SemanticModelAdapter model, VisitInfo visitInfo, CatchClauseSyntax node, AnalysisResults results);
}
