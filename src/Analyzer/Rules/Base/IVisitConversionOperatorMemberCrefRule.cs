using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect conversion operator member cref nodes; the walker passes each such node here.
/// </summary>
public interface IVisitConversionOperatorMemberCrefRule : IRule
{
    void VisitConversionOperatorMemberCref(SemanticModelAdapter model, VisitInfo visitInfo, ConversionOperatorMemberCrefSyntax node, AnalysisResults results);
}
