/*
 * An annotation on a variable with an optional originating node, a type string, and a way to copy
 * it.
 */
using Microsoft.CodeAnalysis;

namespace BelraVex.ObmeRix.Core.VirtualValues;

public interface IVariableAnnotation {
    SyntaxNode? OriginatingNode { get; }
    string TypeString { get; }
    IVariableAnnotation Copy();
}
