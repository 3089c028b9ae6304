/*
 * Contract for rules that examine <!-- --> comments nested in XML documentation comments. Each
 * call receives the model adapter, the visit context, the node and the results.
 */
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

public interface IVisitXmlCommentRule : IRule {
    void VisitXmlComment(SemanticModelAdapter model, VisitInfo visitInfo, XmlCommentSyntax node,
        AnalysisResults results);
}
