using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect constructor constraint nodes; the walker passes each such node here.
/// </summary>
public interface IVisitConstructorConstraintRule : IRule
{
    void VisitConstructorConstraint(SemanticModelAdapter model, VisitInfo visitInfo, ConstructorConstraintSyntax node, AnalysisResults results);
}
