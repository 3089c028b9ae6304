using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect enum member declaration nodes; the walker passes each such node here.
/// </summary>
public interface IVisitEnumMemberDeclarationRule : IRule
{
    void VisitEnumMemberDeclaration(SemanticModelAdapter model, VisitInfo visitInfo, EnumMemberDeclarationSyntax node, AnalysisResults results);
}
