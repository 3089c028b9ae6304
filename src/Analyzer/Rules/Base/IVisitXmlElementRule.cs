/*
 * Contract for rules that examine whole documentation elements: start tag, content and end tag.
 * Each call receives the model adapter, the visit context, the node and the results.
 */
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

public interface IVisitXmlElementRule : IRule {
    void VisitXmlElement(SemanticModelAdapter model, VisitInfo visitInfo, XmlElementSyntax node,
        AnalysisResults results);
}
