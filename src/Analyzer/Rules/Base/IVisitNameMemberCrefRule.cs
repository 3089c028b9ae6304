using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect name member cref nodes; the walker passes each such node here.
/// </summary>
public interface IVisitNameMemberCrefRule : IRule
{
    void VisitNameMemberCref(SemanticModelAdapter model, VisitInfo visitInfo, NameMemberCrefSyntax node, AnalysisResults results);
}
