using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect catch declaration nodes; the walker passes each such node here.
/// </summary>
public interface IVisitCatchDeclarationRule : IRule
{
    void VisitCatchDeclaration(SemanticModelAdapter model, VisitInfo visitInfo, CatchDeclarationSyntax node, AnalysisResults results);
}
