using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect property declaration nodes; the walker passes each such node here.
/// </summary>
public interface IVisitPropertyDeclarationRule : IRule
{
    void VisitPropertyDeclaration(SemanticModelAdapter model, VisitInfo visitInfo, PropertyDeclarationSyntax node, AnalysisResults results);
}
