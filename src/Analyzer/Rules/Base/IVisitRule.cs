using Microsoft.CodeAnalysis;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// The rule is called for every node, before the node's own visit interface.
/// </summary>
public interface IVisitRule : IRule
{
    void Visit(SemanticModelAdapter model, VisitInfo visitInfo, SyntaxNode node, AnalysisResults results);
}
