/*
 * Contract for rules that examine CDATA sections inside XML documentation comments. Each call
 * receives the model adapter, the visit context, the node and the results.
 */
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

public interface IVisitXmlCDataSectionRule : IRule {
    void VisitXmlCDataSection(SemanticModelAdapter model, VisitInfo visitInfo, XmlCDataSectionSyntax node,
        AnalysisResults results);
}
