using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect compilation unit nodes; the walker passes each such node here.
/// </summary>
public interface IVisitCompilationUnitRule : IRule
{
    void VisitCompilationUnit(SemanticModelAdapter model, VisitInfo visitInfo, CompilationUnitSyntax node, AnalysisResults results);
}
