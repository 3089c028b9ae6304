using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect omitted type argument nodes; the walker passes each such node here.
/// </summary>
public interface IVisitOmittedTypeArgumentRule : IRule
{
    void VisitOmittedTypeArgument(SemanticModelAdapter model, VisitInfo visitInfo, OmittedTypeArgumentSyntax node, AnalysisResults results);
}
