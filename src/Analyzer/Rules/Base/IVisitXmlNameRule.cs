/*
 * Contract for rules that examine element and attribute names in XML documentation comments. Each
 * call receives the model adapter, the visit context, the node and the results.
 */
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

public interface IVisitXmlNameRule : IRule {
    void VisitXmlName(SemanticModelAdapter model, VisitInfo visitInfo, XmlNameSyntax node, AnalysisResults results);
}
