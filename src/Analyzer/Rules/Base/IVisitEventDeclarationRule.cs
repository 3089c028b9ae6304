using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect event declaration nodes; the walker passes each such node here.
/// </summary>
public interface IVisitEventDeclarationRule : IRule
{
    void VisitEventDeclaration(SemanticModelAdapter model, VisitInfo visitInfo, EventDeclarationSyntax node, AnalysisResults results);
}
