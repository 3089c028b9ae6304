using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect struct declaration nodes; the walker passes each such node here.
/// </summary>
public interface IVisitStructDeclarationRule : IRule
{
    void VisitStructDeclaration(SemanticModelAdapter model, VisitInfo visitInfo, StructDeclarationSyntax node, AnalysisResults results);
}
