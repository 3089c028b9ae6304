using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect equals value clause nodes; the walker passes each such node here.
/// </summary>
public interface IVisitEqualsValueClauseRule : IRule
{
    void VisitEqualsValueClause(SemanticModelAdapter model, VisitInfo visitInfo, EqualsValueClauseSyntax node, AnalysisResults results);
}
