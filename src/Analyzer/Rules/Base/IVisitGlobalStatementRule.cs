using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect global statement nodes; the walker passes each such node here.
/// </summary>
public interface IVisitGlobalStatementRule : IRule
{
    void VisitGlobalStatement(SemanticModelAdapter model, VisitInfo visitInfo, GlobalStatementSyntax node, AnalysisResults results);
}
