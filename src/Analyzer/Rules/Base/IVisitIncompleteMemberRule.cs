using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect incomplete member nodes; the walker passes each such node here.
/// </summary>
public interface IVisitIncompleteMemberRule : IRule
{
    void VisitIncompleteMember(SemanticModelAdapter model, VisitInfo visitInfo, IncompleteMemberSyntax node, AnalysisResults results);
}
