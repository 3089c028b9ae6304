using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect default switch label nodes; the walker passes each such node here.
/// </summary>
public interface IVisitDefaultSwitchLabelRule : IRule
{
    void VisitDefaultSwitchLabel(SemanticModelAdapter model, VisitInfo visitInfo, DefaultSwitchLabelSyntax node, AnalysisResults results);
}
