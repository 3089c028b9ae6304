using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect explicit interface specifier nodes; the walker passes each such node here.
/// </summary>
public interface IVisitExplicitInterfaceSpecifierRule : IRule
{
    void VisitExplicitInterfaceSpecifier(SemanticModelAdapter model, VisitInfo visitInfo, ExplicitInterfaceSpecifierSyntax node, AnalysisResults results);
}
