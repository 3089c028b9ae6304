using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect empty statement nodes; the walker passes each such node here.
/// </summary>
public interface IVisitEmptyStatementRule : IRule
{
    void VisitEmptyStatement(SemanticModelAdapter model, VisitInfo visitInfo, EmptyStatementSyntax node, AnalysisResults results);
}
