using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect let clause nodes; the walker passes each such node here.
/// </summary>
public interface IVisitLetClauseRule : IRule
{
    void VisitLetClause(SemanticModelAdapter model, VisitInfo visitInfo, LetClauseSyntax node, AnalysisResults results);
}
