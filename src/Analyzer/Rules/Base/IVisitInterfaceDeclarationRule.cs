using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect interface declaration nodes; the walker passes each such node here.
/// </summary>
public interface IVisitInterfaceDeclarationRule : IRule
{
    void VisitInterfaceDeclaration(SemanticModelAdapter model, VisitInfo visitInfo, InterfaceDeclarationSyntax node, AnalysisResults results);
}
