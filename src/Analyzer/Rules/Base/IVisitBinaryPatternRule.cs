using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect binary pattern nodes; the walker passes each such node here.
/// </summary>
public interface IVisitBinaryPatternRule : IRule
{
    void VisitBinaryPattern(SemanticModelAdapter model, VisitInfo visitInfo, BinaryPatternSyntax node, AnalysisResults results);
}
