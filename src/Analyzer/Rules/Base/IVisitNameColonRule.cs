using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect name colon nodes; the walker passes each such node here.
/// </summary>
public interface IVisitNameColonRule : IRule
{
    void VisitNameColon(SemanticModelAdapter model, VisitInfo visitInfo, NameColonSyntax node, AnalysisResults results);
}
