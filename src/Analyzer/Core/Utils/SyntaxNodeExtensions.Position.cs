using BelraVex.ObmeRix.CommonTypes;
using Microsoft.CodeAnalysis;

namespace BelraVex.ObmeRix.Analyzer.Core.Utils;

public static partial class SyntaxNodeExtensions
{
    /// <summary>
    /// The file and 1-based line of the node, as a report gives it.
    /// </summary>
    public static SourceFilePosition GetPosition(this SyntaxNode node) => new SourceFilePosition(node.SyntaxTree.FilePath, node.GetLineNumber());
}
