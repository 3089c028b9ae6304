using System.Collections.Generic;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;

namespace BelraVex.ObmeRix.Core.VirtualValues;

/// <summary>
/// Narrows the values of the tested expression of "x is P" (or "x is T") to the branch where the
/// test holds, or, when negated, to the branch where it fails: "x is null" makes x null, "x is T",
/// "x is T t", "x is { }" and any other constant make it not null; "not" turns the pattern round.
/// </summary>
public static class PatternSyntaxEvaluator
{
    private enum NullImplication
    {
        None,
        Null,
        NotNull
    }

    public static List<IVirtualVariable> RestrictVariablesWithPattern(List<IVirtualVariable> variables, ExpressionSyntax expression,
        SyntaxNode pattern, bool negated, SemanticModelAdapter model, SyntaxNode contractExpression)
    {
        var whenMatched = GetNullImplication(pattern);
        var implication = !negated
            ? whenMatched
            : whenMatched == NullImplication.Null ? NullImplication.NotNull : NullImplication.None;

        var result = new List<IVirtualVariable>(variables.Count);
        foreach (var variable in variables)
        {
            if (implication != NullImplication.None && variable is ReferenceVariable reference)
            {
                var value = new ReferenceVirtualValue(implication == NullImplication.Null, contractExpression, ContractType.Expression,
                    reference.Value.Annotations);
                value.Count.CopyFrom(reference.Value.Count);
                result.Add(new ReferenceVariable(reference.Node, reference.Owner, value, reference.IsConstant));
            }
            else
            {
                result.Add(variable.Clone());
            }
        }

        return result;
    }

    /// <summary>
    /// What a match of the pattern says about null.
    /// </summary>
    private static NullImplication GetNullImplication(SyntaxNode pattern)
    {
        switch (pattern)
        {
            case ParenthesizedPatternSyntax parenthesized:
                return GetNullImplication(parenthesized.Pattern);
            case UnaryPatternSyntax { RawKind: (int)SyntaxKind.NotPattern } notPattern:
                return GetNullImplication(notPattern.Pattern) switch
                {
                    NullImplication.Null => NullImplication.NotNull,
                    NullImplication.NotNull => NullImplication.None,
                    _ => NullImplication.None
                };
            case ConstantPatternSyntax constant:
                return IsNullLiteral(constant.Expression) ? NullImplication.Null : NullImplication.NotNull;
            case DeclarationPatternSyntax:
            case TypePatternSyntax:
            case RecursivePatternSyntax:
            case RelationalPatternSyntax:
                return NullImplication.NotNull;
            case BinaryPatternSyntax { RawKind: (int)SyntaxKind.AndPattern } and:
                var left = GetNullImplication(and.Left);
                return left != NullImplication.None ? left : GetNullImplication(and.Right);
            case BinaryPatternSyntax { RawKind: (int)SyntaxKind.OrPattern } or:
                var first = GetNullImplication(or.Left);
                return first == GetNullImplication(or.Right) ? first : NullImplication.None;
            case TypeSyntax:
                // "x is T" with a type.
                return NullImplication.NotNull;
            case ExpressionSyntax constantExpression:
                return IsNullLiteral(constantExpression) ? NullImplication.Null : NullImplication.NotNull;
            default:
                return NullImplication.None;
        }
    }

    private static bool IsNullLiteral(ExpressionSyntax expression) => expression.SkipParenthesizeAndCast().IsKind(SyntaxKind.NullLiteralExpression);
}
