/*
 * Contract for rules that examine the prefix part of a prefixed XML name. Each call receives the
 * semantic model adapter, the visit context, the node and the results.
 */
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

public interface IVisitXmlPrefixRule : IRule {
    void VisitXmlPrefix(SemanticModelAdapter model, VisitInfo visitInfo, XmlPrefixSyntax node,
        AnalysisResults results);
}
