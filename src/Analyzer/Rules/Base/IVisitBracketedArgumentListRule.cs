using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect bracketed argument list nodes; the walker passes each such node here.
/// </summary>
public interface IVisitBracketedArgumentListRule : IRule
{
    void VisitBracketedArgumentList(SemanticModelAdapter model, VisitInfo visitInfo, BracketedArgumentListSyntax node, AnalysisResults results);
}
