using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect simple base type nodes; the walker passes each such node here.
/// </summary>
public interface IVisitSimpleBaseTypeRule : IRule
{
    void VisitSimpleBaseType(SemanticModelAdapter model, VisitInfo visitInfo, SimpleBaseTypeSyntax node, AnalysisResults results);
}
