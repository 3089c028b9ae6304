using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect base list nodes; the walker passes each such node here.
/// </summary>
public interface IVisitBaseListRule : IRule
{
    void VisitBaseList(SemanticModelAdapter model, VisitInfo visitInfo, BaseListSyntax node, AnalysisResults results);
}
