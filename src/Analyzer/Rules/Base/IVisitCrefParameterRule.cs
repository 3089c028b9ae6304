using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect cref parameter nodes; the walker passes each such node here.
/// </summary>
public interface IVisitCrefParameterRule : IRule
{
    void VisitCrefParameter(SemanticModelAdapter model, VisitInfo visitInfo, CrefParameterSyntax node, AnalysisResults results);
}
