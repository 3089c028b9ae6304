using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect namespace declaration nodes; the walker passes each such node here.
/// </summary>
public interface IVisitNamespaceDeclarationRule : IRule
{
    void VisitNamespaceDeclaration(SemanticModelAdapter model, VisitInfo visitInfo, NamespaceDeclarationSyntax node, AnalysisResults results);
}
