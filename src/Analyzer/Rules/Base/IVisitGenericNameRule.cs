using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect generic name nodes; the walker passes each such node here.
/// </summary>
public interface IVisitGenericNameRule : IRule
{
    void VisitGenericName(SemanticModelAdapter model, VisitInfo visitInfo, GenericNameSyntax node, AnalysisResults results);
}
