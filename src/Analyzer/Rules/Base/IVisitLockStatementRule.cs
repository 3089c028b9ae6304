using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect lock statement nodes; the walker passes each such node here.
/// </summary>
public interface IVisitLockStatementRule : IRule
{
    void VisitLockStatement(SemanticModelAdapter model, VisitInfo visitInfo, LockStatementSyntax node, AnalysisResults results);
}
