using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect query continuation nodes; the walker passes each such node here.
/// </summary>
public interface IVisitQueryContinuationRule : IRule
{
    void VisitQueryContinuation(SemanticModelAdapter model, VisitInfo visitInfo, QueryContinuationSyntax node, AnalysisResults results);
}
