using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect labeled statement nodes; the walker passes each such node here.
/// </summary>
public interface IVisitLabeledStatementRule : IRule
{
    void VisitLabeledStatement(SemanticModelAdapter model, VisitInfo visitInfo, LabeledStatementSyntax node, AnalysisResults results);
}
