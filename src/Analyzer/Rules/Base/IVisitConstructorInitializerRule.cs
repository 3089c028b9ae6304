using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect constructor initializer nodes; the walker passes each such node here.
/// </summary>
public interface IVisitConstructorInitializerRule : IRule
{
    void VisitConstructorInitializer(SemanticModelAdapter model, VisitInfo visitInfo, ConstructorInitializerSyntax node, AnalysisResults results);
}
