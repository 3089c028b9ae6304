/*
 * Rule hook for accessor declaration nodes. It receives the semantic model adapter, the visit
 * info, the node and the analysis results.
 */
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

public interface IVisitAccessorDeclarationRule : IRule
{
    void VisitAccessorDeclaration(SemanticModelAdapter model, VisitInfo visitInfo, AccessorDeclarationSyntax node, AnalysisResults results);
}
