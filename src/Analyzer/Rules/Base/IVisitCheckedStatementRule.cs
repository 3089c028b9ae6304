using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect checked statement nodes; the walker passes each such node here.
/// </summary>
public interface IVisitCheckedStatementRule : IRule
{
    void VisitCheckedStatement(SemanticModelAdapter model, VisitInfo visitInfo, CheckedStatementSyntax node, AnalysisResults results);
}
