/*
 * Contract for rules that examine name attributes in documentation, such as those on param tags.
 * Each call receives the model adapter, the visit context, the node and the results.
 */
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

public interface IVisitXmlNameAttributeRule : IRule {
    void VisitXmlNameAttribute(SemanticModelAdapter model, VisitInfo visitInfo, XmlNameAttributeSyntax node,
        AnalysisResults results);
}
