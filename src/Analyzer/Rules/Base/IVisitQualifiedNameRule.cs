using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect qualified name nodes; the walker passes each such node here.
/// </summary>
public interface IVisitQualifiedNameRule : IRule
{
    void VisitQualifiedName(SemanticModelAdapter model, VisitInfo visitInfo, QualifiedNameSyntax node, AnalysisResults results);
}
