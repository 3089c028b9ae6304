using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect pointer type nodes; the walker passes each such node here.
/// </summary>
public interface IVisitPointerTypeRule : IRule
{
    void VisitPointerType(SemanticModelAdapter model, VisitInfo visitInfo, PointerTypeSyntax node, AnalysisResults results);
}
