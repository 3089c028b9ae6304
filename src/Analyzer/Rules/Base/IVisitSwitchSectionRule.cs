using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect switch section nodes; the walker passes each such node here.
/// </summary>
public interface IVisitSwitchSectionRule : IRule
{
    void VisitSwitchSection(SemanticModelAdapter model, VisitInfo visitInfo, SwitchSectionSyntax node, AnalysisResults results);
}
