using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect qualified cref nodes; the walker passes each such node here.
/// </summary>
public interface IVisitQualifiedCrefRule : IRule
{
    void VisitQualifiedCref(SemanticModelAdapter model, VisitInfo visitInfo, QualifiedCrefSyntax node, AnalysisResults results);
}
