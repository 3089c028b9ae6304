using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect query body nodes; the walker passes each such node here.
/// </summary>
public interface IVisitQueryBodyRule : IRule
{
    void VisitQueryBody(SemanticModelAdapter model, VisitInfo visitInfo, QueryBodySyntax node, AnalysisResults results);
}
