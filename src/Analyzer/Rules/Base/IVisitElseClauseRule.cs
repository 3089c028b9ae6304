using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect else clause nodes; the walker passes each such node here.
/// </summary>
public interface IVisitElseClauseRule : IRule
{
    void VisitElseClause(SemanticModelAdapter model, VisitInfo visitInfo, ElseClauseSyntax node, AnalysisResults results);
}
