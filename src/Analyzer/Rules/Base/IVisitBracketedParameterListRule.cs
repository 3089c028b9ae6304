using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect bracketed parameter list nodes; the walker passes each such node here.
/// </summary>
public interface IVisitBracketedParameterListRule : IRule
{
    void VisitBracketedParameterList(SemanticModelAdapter model, VisitInfo visitInfo, BracketedParameterListSyntax node, AnalysisResults results);
}
