/*
 * Contract for rules that examine the closing tags of XML documentation elements. Each call
 * receives the model adapter, the visit context, the node and the analysis results.
 */
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

public interface IVisitXmlElementEndTagRule : IRule {
    void VisitXmlElementEndTag(SemanticModelAdapter model, VisitInfo visitInfo, XmlElementEndTagSyntax node,
        AnalysisResults results);
}
