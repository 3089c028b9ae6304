using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect indexer declaration nodes; the walker passes each such node here.
/// </summary>
public interface IVisitIndexerDeclarationRule : IRule
{
    void VisitIndexerDeclaration(SemanticModelAdapter model, VisitInfo visitInfo, IndexerDeclarationSyntax node, AnalysisResults results);
}
