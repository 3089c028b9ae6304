/*
 * Walks an expression from the root given to the constructor and returns, in the order they are
 * met, the leaf expressions whose type is a non-string IEnumerable. Collect() starts a fresh list
 * on each call, and the private recursion appends to it. The recursion splits at ?:, ??, switch
 * arms and tuples, and passes through parentheses, casts and the left side of as.
 */
using System.Collections.Generic;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Core.VirtualValues;

namespace BelraVex.ObmeRix.Analyzer.Core.Utils;

/// <summary>
/// Finds the collections that an expression may hand on: through parentheses and casts, both
/// branches of ?: and ??, the arms of a switch expression and the elements of a tuple, down to
/// the variables and member accesses of a collection type.
/// </summary>
public class CollectionCollector
{
    private readonly SyntaxNode _root;
    private readonly SemanticModelAdapter _model;

    /// <summary>
    /// Nothing is checked here; a null root makes Collect return an empty list.
    /// </summary>
    public CollectionCollector(SyntaxNode root, SemanticModelAdapter model)
    {
        _root = root;
        _model = model;
    }

    public List<ExpressionSyntax> Collect()
    {
        var result = new List<ExpressionSyntax>();
        Collect(_root, result);
        return result;
    }

    /// <summary>
    /// Any node kind not matched below, such as a call, an object creation or a literal, adds
    /// nothing, so values built inline are never reported.
    /// </summary>
    private void Collect(SyntaxNode? node, List<ExpressionSyntax> result)
    {
        switch (node)
        {
            case null:
                return;
            case ParenthesizedExpressionSyntax parenthesized:
                Collect(parenthesized.Expression, result);
                return;
            case CastExpressionSyntax cast:
                Collect(cast.Expression, result);
                return;
            case ConditionalExpressionSyntax conditional:
                Collect(conditional.WhenTrue, result);
                Collect(conditional.WhenFalse, result);
                return;
            // Both sides are visited with no removal of duplicates, so for a ?? a the same
            // variable is added twice.
            case BinaryExpressionSyntax binary when binary.IsKind(SyntaxKind.CoalesceExpression):
                Collect(binary.Left, result);
                Collect(binary.Right, result);
                return;
            // Only the operand of as is followed, because its right side names a type and holds no
            // value.
            case BinaryExpressionSyntax asExpression when asExpression.IsKind(SyntaxKind.AsExpression):
                Collect(asExpression.Left, result);
                return;
            case SwitchExpressionSyntax switchExpression:
                foreach (var arm in switchExpression.Arms)
                {
                    Collect(arm.Expression, result);
                }

                return;
            case TupleExpressionSyntax tuple:
                foreach (var argument in tuple.Arguments)
                {
                    Collect(argument.Expression, result);
                }

                return;
            // A conditional access is judged as a whole by its type, and its receiver is not
            // visited.
            case IdentifierNameSyntax or MemberAccessExpressionSyntax or ConditionalAccessExpressionSyntax:
                var type = _model.GetTypeSymbol(node);
                // Strings are left out even though they enumerate characters, and a node whose
                // type cannot be resolved is skipped.
                if (type is not null && !VirtualValuesCountHelper.IsString(type) && VirtualValuesCountHelper.IsIEnumerable(_model, type))
                {
                    result.Add((ExpressionSyntax)node);
                }

                return;
        }
    }
}
