using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect event field declaration nodes; the walker passes each such node here.
/// </summary>
public interface IVisitEventFieldDeclarationRule : IRule
{
    void VisitEventFieldDeclaration(SemanticModelAdapter model, VisitInfo visitInfo, EventFieldDeclarationSyntax node, AnalysisResults results);
}
