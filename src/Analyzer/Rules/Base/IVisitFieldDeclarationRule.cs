using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect field declaration nodes; the walker passes each such node here.
/// </summary>
public interface IVisitFieldDeclarationRule : IRule
{
    void VisitFieldDeclaration(SemanticModelAdapter model, VisitInfo visitInfo, FieldDeclarationSyntax node, AnalysisResults results);
}
