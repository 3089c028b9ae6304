using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect finally clause nodes; the walker passes each such node here.
/// </summary>
public interface IVisitFinallyClauseRule : IRule
{
    void VisitFinallyClause(SemanticModelAdapter model, VisitInfo visitInfo, FinallyClauseSyntax node, AnalysisResults results);
}
