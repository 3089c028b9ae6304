using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect local declaration statement nodes; the walker passes each such node here.
/// </summary>
public interface IVisitLocalDeclarationStatementRule : IRule
{
    void VisitLocalDeclarationStatement(SemanticModelAdapter model, VisitInfo visitInfo, LocalDeclarationStatementSyntax node, AnalysisResults results);
}
