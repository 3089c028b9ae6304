using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect indexer member cref nodes; the walker passes each such node here.
/// </summary>
public interface IVisitIndexerMemberCrefRule : IRule
{
    void VisitIndexerMemberCref(SemanticModelAdapter model, VisitInfo visitInfo, IndexerMemberCrefSyntax node, AnalysisResults results);
}
