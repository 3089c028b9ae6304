using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.CodeAnalysis;
using SyntaxNode = Microsoft.CodeAnalysis.SyntaxNode;

namespace BelraVex.ObmeRix.Analyzer.Core.Utils;

/// <summary>
/// Thin wrappers that delegate line calculation for trivia to LineNumberCalculation.
/// </summary>
internal static class SyntaxTriviaExtension
{
    /// <summary>
    /// Method to get the real line number of the trivia, not UI representation..
    /// </summary>
    /// <param name="trivia">Trivia to get string representation from.</param>
    /// <returns>Line number</returns>
    public static int GetLineNumber(this SyntaxTrivia trivia)
        => LineNumberCalculation.GetLineNumber(trivia);

    /// <summary>
    /// Method to get line number of the last symbol of the trivia, even if it spans beyond current trivia.
    /// </summary>
    /// <param name="trivia">Trivia to get string representation from.</param>
    /// <returns>Line number</returns>
    public static int GetEndingLineNumber(this SyntaxTrivia trivia)
        => LineNumberCalculation.GetEndingLineNumber(trivia);
}
