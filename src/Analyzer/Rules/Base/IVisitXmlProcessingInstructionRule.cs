/*
 * Contract for rules that examine <?...?> processing instructions in XML documentation comments.
 * Each call receives the semantic model adapter, the visit context, the node and the results.
 */
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

public interface IVisitXmlProcessingInstructionRule : IRule {
    void VisitXmlProcessingInstruction(SemanticModelAdapter model, VisitInfo visitInfo,
        XmlProcessingInstructionSyntax node, AnalysisResults results);
}
