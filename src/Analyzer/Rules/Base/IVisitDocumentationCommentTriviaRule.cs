using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Implemented by rules that inspect documentation comment trivia nodes; the walker passes each such node here.
/// </summary>
public interface IVisitDocumentationCommentTriviaRule : IRule
{
    void VisitDocumentationCommentTrivia(SemanticModelAdapter model, VisitInfo visitInfo, DocumentationCommentTriviaSyntax node, AnalysisResults results);
}
