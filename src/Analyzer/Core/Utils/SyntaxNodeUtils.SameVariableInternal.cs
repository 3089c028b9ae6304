/*
 * Decides whether two syntax nodes name the same variable or value by testing node kinds in a
 * fixed order and returning at the first kind that decides. Most kinds are handled by a
 * kind-specific helper, and a pair where only one node has that kind is rejected at once. Object
 * creations, initializers and array creations are compared part by part, recursing into this
 * method with the same annotation dictionaries. Any other nodes are split into operand and name by
 * TryExplodeAccessExpression, so `this.x` can match `x`, and EqualsNode then compares their
 * symbols.
 */
using System.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace BelraVex.ObmeRix.Analyzer.Core.Utils;

public static partial class SyntaxNodeUtils
{
    private static bool AreNodesTheSameVariable_Internal(
        SemanticModelAdapter model,
        SyntaxNode val1,
        SyntaxNode val2,
        NodesComparrisonOptions options,
        Dictionary<SyntaxNode, NodeComparisonAnnotation>? val1Annotations,
        Dictionary<SyntaxNode, NodeComparisonAnnotation>? val2Annotations)
    {
        // Recursion follows the nesting of expressions, so this throws
        // InsufficientExecutionStackException on very deep input instead of letting the process
        // overflow its stack.
        RuntimeHelpers.EnsureSufficientExecutionStack();

        ISymbol? symbol1 = model.GetSymbol(val1);
        ISymbol? symbol2 = model.GetSymbol(val2);

        // When both symbols are static, a member access is reduced to its Name, so `Config.Limit`
        // and `Limit` are compared by the name part alone. A static symbol never matches a
        // non-static or unresolved one.
        if (symbol1?.IsStatic == true
            && symbol2?.IsStatic == true)
        {
            val1 = (val1 as MemberAccessExpressionSyntax)?.Name ?? val1;
            val2 = (val2 as MemberAccessExpressionSyntax)?.Name ?? val2;
        }
        else if (symbol1?.IsStatic == true
            || symbol2?.IsStatic == true)
        {
            return false;
        }

        // Literals of different kinds fall through to the later checks. Two string literals `"a"`
        // and `@"a"` both have ValueText `a` and so match.
        if (val1 is LiteralExpressionSyntax s1
            && val2 is LiteralExpressionSyntax s2
            && s1.IsKind(s2.Kind()))
            return s1.Token.ValueText == s2.Token.ValueText;

        // An element binding is the `[i]` in `x?[i]`, so only the argument lists are compared,
        // through the public overload without annotations.
        if (val1 is ElementBindingExpressionSyntax eb1
            && val2 is ElementBindingExpressionSyntax eb2)
            return AreNodesTheSameVariable(model, eb1.ArgumentList, eb2.ArgumentList, options, null, null, true);

        // With this option the helper decides the pair when it returns true and passes the verdict
        // out through result. Without it, only two matching conditional accesses return early; a
        // mismatch is not final and falls through to the later checks.
        var compareAccesses = AreEqual(options, NodesComparrisonOptions.CompareStructConditionalAccessAndMemberAccess);

        if (compareAccesses)
        {
            if (AreStructConditionalAccessAndMemberAccessEqual(
                model,
                val1,
                val2,
                options,
                val1Annotations,
                val2Annotations,
                out var result))
            {
                return result;
            }
        }
        else
        {
            if (val1 is ConditionalAccessExpressionSyntax c1
                && val2 is ConditionalAccessExpressionSyntax c2
                && AreConditionalAccessExpressionEqual(model, c1, c2, options))
            {
                return true;
            }
        }

        // Each kind check that follows pairs a both-sides branch with a one-side branch, so mixed
        // kinds such as an indexer and an invocation never reach the symbol comparison.
        if (val1 is ElementAccessExpressionSyntax ea1 && val2 is ElementAccessExpressionSyntax ea2)
        {
            return AreArrayElementsEqual(model, ea1, ea2, options);
        }
        else if (val1 is ElementAccessExpressionSyntax || val2 is ElementAccessExpressionSyntax)
        {
            return false;
        }

        if (val1 is InvocationExpressionSyntax i1 && val2 is InvocationExpressionSyntax i2)
        {
            // This option makes any two invocations unequal, even when their text is identical.
            if (AreEqual(options, NodesComparrisonOptions.NoCompareInvocations))
                return false;

            return AreInvocationElementsEqual(model, i1, i2, options);
        }
        else if (val1 is InvocationExpressionSyntax || val2 is InvocationExpressionSyntax)
        {
            return false;
        }

        if (val1 is SizeOfExpressionSyntax sizeOf1 && val2 is SizeOfExpressionSyntax sizeOf2)
        {
            // sizeof is compared purely by syntax, without the semantic model.
            return sizeOf1.IsEquivalentTo(sizeOf2);
        }
        else if (val1 is SizeOfExpressionSyntax || val2 is SizeOfExpressionSyntax)
        {
            return false;
        }

        if (val1 is TypeOfExpressionSyntax typeOf1 && val2 is TypeOfExpressionSyntax typeOf2)
        {
            return AreNodesTheSameVariable(model, typeOf1.Type, typeOf2.Type, options, null, null, true);
        }
        else if (val1 is TypeOfExpressionSyntax || val2 is TypeOfExpressionSyntax)
        {
            return false;
        }

        if (val1 is GenericNameSyntax gen1 && val2 is GenericNameSyntax gen2)
        {
            return AreGenericElementsEqual(model, gen1, gen2, options);
        }
        else if (val1 is GenericNameSyntax || val2 is GenericNameSyntax)
        {
            return false;
        }

        if (val1 is NullableTypeSyntax null1 && val2 is NullableTypeSyntax null2)
        {
            return AreNullableTypeElementsEqual(model, null1, null2, options);
        }
        else if (val1 is NullableTypeSyntax || val2 is NullableTypeSyntax)
        {
            return false;
        }

        if (val1 is BracketedArgumentListSyntax bal1 && val2 is BracketedArgumentListSyntax bal2)
        {
            return AreBracketedArgumentListEqual(model, bal1, bal2, options);
        }
        else if (val1 is BracketedArgumentListSyntax || val2 is BracketedArgumentListSyntax)
        {
            return false;
        }

        // The cheap checks run before the type symbols and arguments are compared. `new Foo()` has
        // a count of 0 and `new Foo { }` has none (null), so the two differ.
        if (val1 is BaseObjectCreationExpressionSyntax b1
            && val2 is BaseObjectCreationExpressionSyntax b2)
        {
            if (AreEqual(options, NodesComparrisonOptions.NoCompareObjectCreationExpressions))
                return false;

            var b1TypeSymbol = model.GetTypeSymbol(b1);
            var b2TypeSymbol = model.GetTypeSymbol(b2);

            if (b1TypeSymbol == null != (b2TypeSymbol == null))
                return false;

            var argsNumb1 = b1.ArgumentList?.Arguments.Count;
            var argsNumb2 = b2.ArgumentList?.Arguments.Count;

            if (argsNumb1 != argsNumb2)
                return false;

            if ((b1.Initializer is null) != (b2.Initializer is null))
                return false;

            // An unresolved type on both sides is also rejected, because nothing can show that the
            // types agree.
            if (b1TypeSymbol is null || !b1TypeSymbol.EqualsSymbol(b2TypeSymbol))
                return false;

            if (b1.ArgumentList != null && !AreEqual(options, NodesComparrisonOptions.IgnoreArguments))
            {
                // Zip pairs every argument because the counts are already equal, and b2 must have
                // an argument list when b1 does. A named argument never matches a positional one,
                // even if both bind the same parameter.
                foreach (var (a1, a2) in b1.ArgumentList.Arguments.Zip(b2.ArgumentList!.Arguments, (x, y) => (x, y)))
                {
                    if (a1.NameColon != null && a2.NameColon != null)
                    {
                        if (!AreNodesTheSameVariable_Internal(model, a1.NameColon, a2.NameColon, options, val1Annotations, val2Annotations))
                            return false;
                    }
                    else if (a1.NameColon != null || a2.NameColon != null)
                    {
                        return false;
                    }
                    if (!CompareExpressions(model, a1.Expression, a2.Expression, options))
                        return false;
                }
            }

            // The earlier presence check means b2 has an initializer here too.
            if (b1.Initializer != null)
            {
                if (!AreNodesTheSameVariable_Internal(model, b1.Initializer, b2.Initializer!, options, val1Annotations, val2Annotations))
                    return false;
            }

            return true;
        }

        if (val1 is InitializerExpressionSyntax init1
            && val2 is InitializerExpressionSyntax init2)
        {
            // The kinds must match, so a collection initializer never equals an object
            // initializer. Elements are compared in order: `{ 1, 2 }` does not equal `{ 2, 1 }`.
            if (!init1.IsKind(init2.Kind()))
                return false;

            if (init1.Expressions.Count != init2.Expressions.Count)
                return false;

            foreach (var (exprA, exprB) in init1.Expressions.Zip(init2.Expressions, (x, y) => (x, y)))
            {
                if (!AreNodesTheSameVariable_Internal(model, exprA, exprB, options, val1Annotations, val2Annotations))
                    return false;
            }
            return true;
        }

        if (val1 is ArrayCreationExpressionSyntax arrCrt1
            && val2 is ArrayCreationExpressionSyntax arrCrt2)
        {
            if (AreEqual(options, NodesComparrisonOptions.NoCompareObjectCreationExpressions))
                return false;

            // Rank specifier counts separate jagged forms, so `int[][]` does not match `int[]`.
            if (arrCrt1.Type.RankSpecifiers.Count != arrCrt2.Type.RankSpecifiers.Count)
                return false;

            if (!AreNodesTheSameVariable_Internal(model, arrCrt1.Type.ElementType, arrCrt2.Type.ElementType, options, val1Annotations, val2Annotations))
                return false;

            foreach (var (rankA, rankB) in arrCrt1.Type.RankSpecifiers.Zip(arrCrt2.Type.RankSpecifiers, (x, y) => (x, y)))
            {
                if (rankA.Sizes.Count != rankB.Sizes.Count || rankA.Rank != rankB.Rank)
                    return false;

                foreach (var (exprA, exprB) in rankA.Sizes.Zip(rankB.Sizes, (x, y) => (x, y)))
                {
                    // Empty sizes, as in `new int[]`, match each other. Explicit sizes go through
                    // CompareExpressions.
                    if (exprA is OmittedArraySizeExpressionSyntax x
                        && exprB is OmittedArraySizeExpressionSyntax y)
                    {
                        if (x.OmittedArraySizeExpressionToken.IsOperatorEqual(y.OmittedArraySizeExpressionToken))
                            continue;
                        return false;
                    }

                    if (!CompareExpressions(model, exprA, exprB, options))
                        return false;
                }
            }

            // `new int[2]` and `new int[] { 0, 0 }` differ because only one has an initializer.
            if (arrCrt1.Initializer == null != (arrCrt2.Initializer == null))
                return false;

            if (arrCrt1.Initializer != null
                && arrCrt2.Initializer != null
                && !AreNodesTheSameVariable_Internal(model, arrCrt1.Initializer, arrCrt2.Initializer, options, val1Annotations, val2Annotations))
                return false;

            return true;
        }

        // Both orders are tried, so `{ 1, 2 }` matches `new int[] { 1, 2 }` whichever side it is
        // on. Only the initializers are compared, not the array's declared type or sizes.
        if (AreShortAndFullArrayCreationExpressionEquals(val1 as InitializerExpressionSyntax, val2 as ArrayCreationExpressionSyntax, model, options, val1Annotations, val2Annotations) ||
            AreShortAndFullArrayCreationExpressionEquals(val2 as InitializerExpressionSyntax, val1 as ArrayCreationExpressionSyntax, model, options, val1Annotations, val2Annotations))
        {
            return true;
        }

        var exploding1 = TryExplodeAccessExpression(val1, out var operand1, out var name1, compareAccesses);
        var exploding2 = TryExplodeAccessExpression(val2, out var operand2, out var name2, compareAccesses);

        // Operands must match when both nodes are accesses, or when an access has an operand other
        // than `this`. When both are accesses, a match of the names after SkipParenthesize decides
        // the result.
        if (exploding1 & exploding2 ||
            (exploding1 && operand1?.Kind() != SyntaxKind.ThisExpression) ||
            (exploding2 && operand2?.Kind() != SyntaxKind.ThisExpression))
        {
            if (!AreNodesTheSameVariable(model, operand1, operand2, options, null, null, true))
                return false;

            if (exploding1 & exploding2)
                return AreNodesTheSameVariable(model, name1?.SkipParenthesize(), name2?.SkipParenthesize(), options, null, null, true);
        }

        // Both sides being accesses has already returned above, so an equal flag here means
        // neither side is one. For `this.count` against `count`, the first flag is true with a
        // `this` operand and the second is false, so the symbols decide.
        if (exploding1 == exploding2 ||
            (!exploding1 && operand2?.Kind() == SyntaxKind.ThisExpression) ||
             (!exploding2 && operand1?.Kind() == SyntaxKind.ThisExpression))
        {
            // The symbols are fetched again because val1 or val2 may have been replaced by its
            // Name for static members.
            symbol1 = model.GetSymbol(val1);
            symbol2 = model.GetSymbol(val2);

            return EqualsNode(val1, val2, symbol1, symbol2, options);
        }

        // Reached only when exactly one side is an access whose operand is not `this`.
        return false;
    }

    private static bool AreShortAndFullArrayCreationExpressionEquals(
        InitializerExpressionSyntax? shortExpr,
        ArrayCreationExpressionSyntax? fullExpr,
        SemanticModelAdapter model,
        NodesComparrisonOptions options,
        Dictionary<SyntaxNode, NodeComparisonAnnotation>? val1Annotations,
        Dictionary<SyntaxNode, NodeComparisonAnnotation>? val2Annotations)
    {
        // Only an array initializer such as `{ 1, 2 }` can stand for a full array creation; object
        // and collection initializers are rejected.
        if (shortExpr is null || !shortExpr.IsKind(SyntaxKind.ArrayInitializerExpression))
            return false;

        if (fullExpr?.Initializer is null) return false;

        return AreNodesTheSameVariable_Internal(model, fullExpr.Initializer, shortExpr, options, val1Annotations, val2Annotations);
    }

    private static bool AreConditionalAccessExpressionEqual(
        SemanticModelAdapter model,
        ConditionalAccessExpressionSyntax val1,
        ConditionalAccessExpressionSyntax val2,
        NodesComparrisonOptions options)
    {
        // The receiver is compared first with CompareExpressions. The part after `?`, such as
        // `.Name` in `a?.Name`, is compared only when the receivers match.
        if (!CompareExpressions(model, val1.Expression, val2.Expression, options))
            return false;

        return AreNodesTheSameVariable(model, val1.WhenNotNull, val2.WhenNotNull, options, null, null, true);
    }
}
