using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect fixed statement nodes; the walker passes each such node here.
/// </summary>
public interface IVisitFixedStatementRule : IRule
{
    void VisitFixedStatement(SemanticModelAdapter model, VisitInfo visitInfo, FixedStatementSyntax node, AnalysisResults results);
}
