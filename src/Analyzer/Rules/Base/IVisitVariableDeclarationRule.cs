/*
 * Contract for rules that examine a variable declaration, meaning its type together with its
 * declarators. Each call receives the model adapter, the visit context, the node and the results.
 */
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

public interface IVisitVariableDeclarationRule : IRule {
    void VisitVariableDeclaration(SemanticModelAdapter model, VisitInfo visitInfo, VariableDeclarationSyntax node,
        AnalysisResults results);
}
