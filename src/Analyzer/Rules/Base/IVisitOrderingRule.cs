using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect ordering nodes; the walker passes each such node here.
/// </summary>
public interface IVisitOrderingRule : IRule
{
    void VisitOrdering(SemanticModelAdapter model, VisitInfo visitInfo, OrderingSyntax node, AnalysisResults results);
}
