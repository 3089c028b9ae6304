using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect implicit element access nodes; the walker passes each such node here.
/// </summary>
public interface IVisitImplicitElementAccessRule : IRule
{
    void VisitImplicitElementAccess(SemanticModelAdapter model, VisitInfo visitInfo, ImplicitElementAccessSyntax node, AnalysisResults results);
}
