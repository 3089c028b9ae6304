/*
 * Contract for rules that examine a single declared type parameter. Each call receives the
 * semantic model adapter, the visit context, that node and the analysis results.
 */
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

public interface IVisitTypeParameterRule : IRule {
    void VisitTypeParameter(SemanticModelAdapter model, VisitInfo visitInfo, TypeParameterSyntax node,
        AnalysisResults results);
}
