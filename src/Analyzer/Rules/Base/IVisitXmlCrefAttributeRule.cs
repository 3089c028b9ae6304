/*
 * Contract for rules that examine cref attributes, which name code symbols in documentation. Each
 * call receives the model adapter, the visit context, the node and the results.
 */
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

public interface IVisitXmlCrefAttributeRule : IRule {
    void VisitXmlCrefAttribute(SemanticModelAdapter model, VisitInfo visitInfo, XmlCrefAttributeSyntax node,
        AnalysisResults results);
}
