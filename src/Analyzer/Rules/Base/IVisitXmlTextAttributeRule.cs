/*
 * Contract for rules that examine plain text-valued attributes in XML documentation. Each call
 * receives the model adapter, the visit context, the node and the analysis results.
 */
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

public interface IVisitXmlTextAttributeRule : IRule {
    void VisitXmlTextAttribute(SemanticModelAdapter model, VisitInfo visitInfo, XmlTextAttributeSyntax node,
        AnalysisResults results);
}
