/*
 * Rule hook for attribute target specifier nodes, such as the assembly: prefix, given the semantic
 * model adapter, visit info, node and results.
 */
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

public interface IVisitAttributeTargetSpecifierRule : IRule
{
    void VisitAttributeTargetSpecifier(SemanticModelAdapter model, VisitInfo visitInfo, AttributeTargetSpecifierSyntax node, AnalysisResults results);
}
