using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Text;

namespace BelraVex.ObmeRix.Analyzer.Core.Utils;

/// <summary>
/// 1-based line numbers of syntax in its own file. #line directives are not applied: the line is
/// the one the file really has.
/// </summary>
public static class LineNumberCalculation
{
    private static int Line(SyntaxTree? tree, int position)
    {
        if (tree is null)
        {
            return 1;
        }

        return tree.GetText().Lines.GetLineFromPosition(position).LineNumber + 1;
    }

    public static int GetLineNumber(SyntaxNode node) => Line(node.SyntaxTree, node.SpanStart);

    public static int GetLineNumber(SyntaxToken token) => Line(token.SyntaxTree, token.SpanStart);

    public static int GetLineNumber(SyntaxTrivia trivia) => Line(trivia.SyntaxTree, trivia.SpanStart);

    public static int GetEndingLineNumber(SyntaxNode node) => Line(node.SyntaxTree, node.Span.End == node.SpanStart ? node.SpanStart : node.Span.End - 1);

    /// <summary>
    /// The line of the last character of the trivia; a trivia that ends a line (an end of line,
    /// or a comment running to one) counts on the line it ends.
    /// </summary>
    public static int GetEndingLineNumber(SyntaxTrivia trivia) => Line(trivia.SyntaxTree, trivia.Span.End == trivia.SpanStart ? trivia.SpanStart : trivia.Span.End - 1);
}
