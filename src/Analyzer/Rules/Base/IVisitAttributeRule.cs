/*
 * Rule hook for attribute nodes, given the semantic model adapter, visit info, node and results.
 */
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

public interface IVisitAttributeRule : IRule
{
    void VisitAttribute(SemanticModelAdapter model, VisitInfo visitInfo, AttributeSyntax node, AnalysisResults results);
}
