using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect parameter list nodes; the walker passes each such node here.
/// </summary>
public interface IVisitParameterListRule : IRule
{
    void VisitParameterList(SemanticModelAdapter model, VisitInfo visitInfo, ParameterListSyntax node, AnalysisResults results);
}
