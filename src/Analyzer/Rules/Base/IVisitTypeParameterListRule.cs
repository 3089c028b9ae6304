/*
 * Contract for rules that examine a type parameter list such as <TKey, TValue>. Each call receives
 * the model adapter, the visit context, the node and the results.
 */
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

public interface IVisitTypeParameterListRule : IRule {
    void VisitTypeParameterList(SemanticModelAdapter model, VisitInfo visitInfo, TypeParameterListSyntax node,
        AnalysisResults results);
}
