using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect case switch label nodes; the walker passes each such node here.
/// </summary>
public interface IVisitCaseSwitchLabelRule : IRule
{
    void VisitCaseSwitchLabel(SemanticModelAdapter model, VisitInfo visitInfo, CaseSwitchLabelSyntax node, AnalysisResults results);
}
