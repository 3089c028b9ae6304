using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect predefined type nodes; the walker passes each such node here.
/// </summary>
public interface IVisitPredefinedTypeRule : IRule
{
    void VisitPredefinedType(SemanticModelAdapter model, VisitInfo visitInfo, PredefinedTypeSyntax node, AnalysisResults results);
}
