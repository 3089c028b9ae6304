using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect nullable type nodes; the walker passes each such node here.
/// </summary>
public interface IVisitNullableTypeRule : IRule
{
    void VisitNullableType(SemanticModelAdapter model, VisitInfo visitInfo, NullableTypeSyntax node, AnalysisResults results);
}
