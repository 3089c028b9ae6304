using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect cref parameter list nodes; the walker passes each such node here.
/// </summary>
public interface IVisitCrefParameterListRule : IRule
{
    void VisitCrefParameterList(SemanticModelAdapter model, VisitInfo visitInfo, CrefParameterListSyntax node, AnalysisResults results);
}
