using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect delegate declaration nodes; the walker passes each such node here.
/// </summary>
public interface IVisitDelegateDeclarationRule : IRule
{
    void VisitDelegateDeclaration(SemanticModelAdapter model, VisitInfo visitInfo, DelegateDeclarationSyntax node, AnalysisResults results);
}
