using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect destructor declaration nodes; the walker passes each such node here.
/// </summary>
public interface IVisitDestructorDeclarationRule : IRule
{
    void VisitDestructorDeclaration(SemanticModelAdapter model, VisitInfo visitInfo, DestructorDeclarationSyntax node, AnalysisResults results);
}
