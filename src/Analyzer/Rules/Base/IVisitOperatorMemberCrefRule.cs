using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect operator member cref nodes; the walker passes each such node here.
/// </summary>
public interface IVisitOperatorMemberCrefRule : IRule
{
    void VisitOperatorMemberCref(SemanticModelAdapter model, VisitInfo visitInfo, OperatorMemberCrefSyntax node, AnalysisResults results);
}
