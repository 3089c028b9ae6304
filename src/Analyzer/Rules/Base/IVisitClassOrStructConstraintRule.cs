using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect class or struct constraint nodes; the walker passes each such node here.
/// </summary>
public interface IVisitClassOrStructConstraintRule : IRule
{
    void VisitClassOrStructConstraint(SemanticModelAdapter model, VisitInfo visitInfo, ClassOrStructConstraintSyntax node, AnalysisResults results);
}
