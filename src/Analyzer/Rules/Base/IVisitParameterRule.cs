using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect parameter nodes; the walker passes each such node here.
/// </summary>
public interface IVisitParameterRule : IRule
{
    void VisitParameter(SemanticModelAdapter model, VisitInfo visitInfo, ParameterSyntax node, AnalysisResults results);
}
