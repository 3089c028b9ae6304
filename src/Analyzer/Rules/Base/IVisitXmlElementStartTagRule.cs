/*
 * Contract for rules that examine the opening tags of XML documentation elements. Each call
 * receives the model adapter, the visit context, the node and the analysis results.
 */
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

public interface IVisitXmlElementStartTagRule : IRule {
    void VisitXmlElementStartTag(SemanticModelAdapter model, VisitInfo visitInfo, XmlElementStartTagSyntax node,
        AnalysisResults results);
}
