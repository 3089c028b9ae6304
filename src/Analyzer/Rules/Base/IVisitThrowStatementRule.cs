using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect throw statement nodes; the walker passes each such node here.
/// </summary>
public interface IVisitThrowStatementRule : IRule
{
    void VisitThrowStatement(SemanticModelAdapter model, VisitInfo visitInfo, ThrowStatementSyntax node, AnalysisResults results);
}
