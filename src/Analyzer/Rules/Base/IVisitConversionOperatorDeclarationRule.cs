using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect conversion operator declaration nodes; the walker passes each such node here.
/// </summary>
public interface IVisitConversionOperatorDeclarationRule : IRule
{
    void VisitConversionOperatorDeclaration(SemanticModelAdapter model, VisitInfo visitInfo, ConversionOperatorDeclarationSyntax node, AnalysisResults results);
}
