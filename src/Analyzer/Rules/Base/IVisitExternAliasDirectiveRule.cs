using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect extern alias directive nodes; the walker passes each such node here.
/// </summary>
public interface IVisitExternAliasDirectiveRule : IRule
{
    void VisitExternAliasDirective(SemanticModelAdapter model, VisitInfo visitInfo, ExternAliasDirectiveSyntax node, AnalysisResults results);
}
