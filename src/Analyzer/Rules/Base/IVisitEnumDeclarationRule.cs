using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect enum declaration nodes; the walker passes each such node here.
/// </summary>
public interface IVisitEnumDeclarationRule : IRule
{
    void VisitEnumDeclaration(SemanticModelAdapter model, VisitInfo visitInfo, EnumDeclarationSyntax node, AnalysisResults results);
}
