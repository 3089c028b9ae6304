using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect group clause nodes; the walker passes each such node here.
/// </summary>
public interface IVisitGroupClauseRule : IRule
{
    void VisitGroupClause(SemanticModelAdapter model, VisitInfo visitInfo, GroupClauseSyntax node, AnalysisResults results);
}
