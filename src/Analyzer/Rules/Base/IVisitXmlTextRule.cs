/*
 * Contract for rules that examine the text content of XML documentation. Each call receives the
 * semantic model adapter, the visit context, the node and the results.
 */
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

public interface IVisitXmlTextRule : IRule {
    void VisitXmlText(SemanticModelAdapter model, VisitInfo visitInfo, XmlTextSyntax node, AnalysisResults results);
}
