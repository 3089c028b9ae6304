using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect cref bracketed parameter list nodes; the walker passes each such node here.
/// </summary>
public interface IVisitCrefBracketedParameterListRule : IRule
{
    void VisitCrefBracketedParameterList(SemanticModelAdapter model, VisitInfo visitInfo, CrefBracketedParameterListSyntax node, AnalysisResults results);
}
