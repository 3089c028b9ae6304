using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect try statement nodes; the walker passes each such node here.
/// </summary>
public interface IVisitTryStatementRule : IRule
{
    void VisitTryStatement(SemanticModelAdapter model, VisitInfo visitInfo, TryStatementSyntax node, AnalysisResults results);
}
