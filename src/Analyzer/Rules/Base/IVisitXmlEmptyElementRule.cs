/*
 * Contract for rules that examine self-closing documentation elements such as <br/>. Each call
 * receives the semantic model adapter, the visit context, the node and the results.
 */
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

public interface IVisitXmlEmptyElementRule : IRule {
    void VisitXmlEmptyElement(SemanticModelAdapter model, VisitInfo visitInfo, XmlEmptyElementSyntax node,
        AnalysisResults results);
}
