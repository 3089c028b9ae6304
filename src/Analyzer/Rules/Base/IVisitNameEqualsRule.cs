using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect name equals nodes; the walker passes each such node here.
/// </summary>
public interface IVisitNameEqualsRule : IRule
{
    void VisitNameEquals(SemanticModelAdapter model, VisitInfo visitInfo, NameEqualsSyntax node, AnalysisResults results);
}
