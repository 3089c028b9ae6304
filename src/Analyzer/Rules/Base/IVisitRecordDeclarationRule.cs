using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect record declaration nodes; the walker passes each such node here.
/// </summary>
public interface IVisitRecordDeclarationRule : IRule
{
    void VisitRecordDeclaration(SemanticModelAdapter model, VisitInfo visitInfo, RecordDeclarationSyntax node, AnalysisResults results);
}
