/*
 * Decides whether two syntax nodes, or two method or property symbols, denote the same element,
 * for a caller that matches expressions structurally. Most node comparers check counts and names
 * first, then compare children position by position through CompareExpressions, and pass
 * NodesComparrisonOptions flags down so each recursion level can loosen or tighten what must
 * match. Constant comparison first asks the semantic model for a value, then inspects the node's
 * syntax to decide which option flag must be set before two values may be equated. Symbol
 * comparers first try symbol identity, then fall back to comparing full type names and member
 * names.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace BelraVex.ObmeRix.Analyzer.Core.Utils;

public static partial class SyntaxNodeUtils
{
    /// <summary>
    /// Both nodes need a constant value, either from the model or from the string.Empty fallback,
    /// or the result is false. Values are compared with object.Equals on the boxed values, so int 1
    /// and long 1 are unequal.
    /// </summary>
    public static bool AreConstantNodesEqual(SemanticModelAdapter model, SyntaxNode val1, SyntaxNode val2,
        NodesComparrisonOptions options = NodesComparrisonOptions.CompareByValueAlways)
    {
        var constVal1 = model.GetConstantValue(val1);
        var constVal2 = model.GetConstantValue(val2);

        // Recognises string.Empty and String.Empty (the receiver text is lower-cased) as a
        // constant empty string, because the model does not report a constant for that field.
        var handleConstValue = (SyntaxNode currentVal) =>
        {
            if (currentVal is MemberAccessExpressionSyntax maes)
            {
                if (maes.Expression?.ToString().ToLower() == "string")
                {
                    if (maes.Name?.ToString() is "Empty")
                        return new Optional<object>(string.Empty);
                }
            }

            return default(Optional<object>);
        };
        constVal1 = constVal1.HasValue ? constVal1 : handleConstValue(val1);
        constVal2 = constVal2.HasValue ? constVal2 : handleConstValue(val2);

        if (constVal1.HasValue && constVal2.HasValue)
        {
            // A null constant only equals another null: reference comparison of the boxed values
            // is true just when both are null.
            if (constVal1.Value == null)
                return constVal1.Value == constVal2.Value;

            // Derives which option flags a node's syntax needs, and every category found must be
            // allowed. For example, for `Color.Red`, if the model reports an enum type for any of
            // its nodes, the check needs CompareEnumsByValue, and it also needs
            // CompareConstByValue because the node contains identifiers.
            var checkToSkip = (SyntaxNode currentVal) =>
            {
                var res = true;
                var any = false;

                if (currentVal.DescendantNodesAndSelf().Any(n =>
                {
                    var type = model.GetTypeSymbol(n);
                    if (type is null)
                        return false;

                    return type.TypeKind == TypeKind.Enum;
                }))
                {
                    res &= AreEqual(options, NodesComparrisonOptions.CompareEnumsByValue);
                    any = true;
                }

                if (currentVal.DescendantNodesAndSelf()
                        .Any(n => n.IsKind(SyntaxKind.IdentifierName) || n.IsKind(SyntaxKind.SimpleMemberAccessExpression)))
                {
                    res &= AreEqual(options, NodesComparrisonOptions.CompareConstByValue);
                    any = true;
                }

                var binaryExpressions = currentVal.DescendantNodesAndSelf()
                    .OfType<BinaryExpressionSyntax>()
                    .ToList();

                // Any binary expression counts as a recognised category, but only == or != adds a
                // requirement. So `1 + 2` is gated solely by the literal check below.
                if (binaryExpressions.Count > 0)
                {
                    any = true;
                    if (binaryExpressions.Any(be => be.Kind() is SyntaxKind.EqualsExpression or  SyntaxKind.NotEqualsExpression))
                    {
                        res &= AreEqual(options, NodesComparrisonOptions.CompareByExpressionValue);
                    }
                }

                var literalExpressions = currentVal.DescendantNodesAndSelf().Any(n => n is LiteralExpressionSyntax);
                if (literalExpressions)
                {
                    res &= AreEqual(options, NodesComparrisonOptions.CompareLiteralByValue);
                    any = true;
                }

                // CompareByValueRest is only consulted for nodes where none of the categories
                // above applied.
                if (any)
                    return res;

                return AreEqual(options, NodesComparrisonOptions.CompareByValueRest);
            };

            // CompareByValueAlways bypasses the syntax inspection entirely. Otherwise, both nodes
            // must pass it independently.
            if (AreEqual(options, NodesComparrisonOptions.CompareByValueAlways) ||
                checkToSkip(val1) && checkToSkip(val2))
                return constVal1.Value.Equals(constVal2.Value);
        }

        return false;
    }

    /// <summary>
    /// Two calls match when they have the same argument count and matching callee expressions, with
    /// parentheses stripped. Their arguments must also match position by position unless
    /// IgnoreArguments is set. Argument names and ref keywords are not compared here, only the
    /// argument expressions.
    /// </summary>
    public static bool AreInvocationElementsEqual(
        SemanticModelAdapter model,
        InvocationExpressionSyntax val1,
        InvocationExpressionSyntax val2,
        NodesComparrisonOptions options = NodesComparrisonOptions.CompareByValueAlways)
    {
        var argList1 = val1.ArgumentList.Arguments;
        var argList2 = val2.ArgumentList.Arguments;

        if (argList1.Count != argList2.Count
            || !CompareExpressions(model, val1.Expression.SkipParenthesize(),
                val2.Expression.SkipParenthesize(), options))
            return false;

        if (!AreEqual(options, NodesComparrisonOptions.IgnoreArguments))
        {
            for (int i = 0; i < argList1.Count; i++)
            {
                var e1 = argList1[i].Expression.SkipParenthesize();
                var e2 = argList2[i].Expression.SkipParenthesize();
                if (!CompareExpressions(model, e1, e2, options))
                    return false;
            }
        }

        return true;
    }

    /// <summary>
    /// The name and the type-argument count must agree. Type arguments are compared syntactically
    /// with IsEquivalentTo, so `List&lt;int&gt;` and `List&lt;Int32&gt;` do not match.
    /// </summary>
    public static bool AreGenericElementsEqual(
        SemanticModelAdapter model,
        GenericNameSyntax val1,
        GenericNameSyntax val2,
        NodesComparrisonOptions options = NodesComparrisonOptions.CompareByValueAlways)
    {
        // Identifier.ValueText holds the name text; a string comparison matches equal names
        // even when their identifier strings are separate instances.
        if (val1.Identifier.ValueText != val2.Identifier.ValueText)
            return false;

        var list1 = val1.TypeArgumentList.Arguments;
        var list2 = val2.TypeArgumentList.Arguments;

        if (list1.Count != list2.Count)
            return false;

        for (int i = 0; i < list1.Count; i++)
        {
            if (!list1[i].IsEquivalentTo(list2[i]))
                return false;
        }

        return true;
    }

    /// <summary>
    /// `T?` against `U?` reduces to comparing T with U.
    /// </summary>
    public static bool AreNullableTypeElementsEqual(
        SemanticModelAdapter model,
        NullableTypeSyntax val1,
        NullableTypeSyntax val2,
        NodesComparrisonOptions options = NodesComparrisonOptions.CompareByValueAlways)
    {
        return AreNodesTheSameVariable(model, val1.ElementType, val2.ElementType, options);
    }

    /// <summary>
    /// The comparison options for each argument are rebuilt: a fixed set of value-comparison flags,
    /// plus only the IgnoreArguments bit from the caller. This works because &amp; binds tighter
    /// than |, and it means other caller flags are dropped for index expressions.
    /// </summary>
    private static bool AreBracketedArgumentListEqual(SemanticModelAdapter model,
                                              BracketedArgumentListSyntax? argumentList1,
                                              BracketedArgumentListSyntax? argumentList2,
                                              NodesComparrisonOptions options)
    {
        var args1 = argumentList1.Arguments;
        var args2 = argumentList2.Arguments;

        if (args1.Count != args2.Count)
            return false;

        if (!AreEqual(options, NodesComparrisonOptions.IgnoreArguments))
        {
            for (int i = 0; i < args1.Count; i++)
            {
                var e1 = args1[i].Expression.SkipParenthesize();
                var e2 = args2[i].Expression.SkipParenthesize();
                // Literal match not always required for stack matching,
                //( [1] corresponds to [3] without knowing what is in the array )
                if (!CompareExpressions(model, e1, e2,
                    NodesComparrisonOptions.CompareByExpressionValue | NodesComparrisonOptions.CompareLiteralByValue |
                    NodesComparrisonOptions.CompareByValueRest | options & NodesComparrisonOptions.IgnoreArguments))
                    return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Either node being null gives false, including when both are null. Text must match exactly
    /// apart from outer whitespace, so `a+b` and `a + b` differ.
    /// </summary>
    public static bool AreNodesTextEquals(SyntaxNode val1, SyntaxNode val2)
    {
        if (val1 is null || val2 is null)
            return false;

        return string.Equals(val1.ToString().Trim(), val2.ToString().Trim());
    }

    /// <summary>
    /// True for pairs of comparison operators that cannot both hold for the same operands, such as
    /// == with != or &gt;= with &lt;. Each pair is listed in both orders, so argument order does
    /// not matter. Pairs such as &lt;= with &gt;= are not included.
    /// </summary>
    public static bool IsAntiOperations(SyntaxToken first, SyntaxToken second)
    {
        return (first.IsKind(SyntaxKind.EqualsEqualsToken) && second.IsKind(SyntaxKind.ExclamationEqualsToken)) ||
               (first.IsKind(SyntaxKind.ExclamationEqualsToken) && second.IsKind(SyntaxKind.EqualsEqualsToken)) ||
               (first.IsKind(SyntaxKind.EqualsEqualsToken) && second.IsKind(SyntaxKind.GreaterThanToken)) ||
               (first.IsKind(SyntaxKind.EqualsEqualsToken) && second.IsKind(SyntaxKind.LessThanToken)) ||
               (first.IsKind(SyntaxKind.GreaterThanToken) && second.IsKind(SyntaxKind.EqualsEqualsToken)) ||
               (first.IsKind(SyntaxKind.LessThanToken) && second.IsKind(SyntaxKind.EqualsEqualsToken)) ||
               (first.IsKind(SyntaxKind.GreaterThanEqualsToken) && second.IsKind(SyntaxKind.LessThanToken)) ||
               (first.IsKind(SyntaxKind.LessThanToken) && second.IsKind(SyntaxKind.GreaterThanEqualsToken)) ||
               (first.IsKind(SyntaxKind.GreaterThanToken) && second.IsKind(SyntaxKind.LessThanEqualsToken)) ||
               (first.IsKind(SyntaxKind.LessThanEqualsToken) && second.IsKind(SyntaxKind.GreaterThanToken)) ||
               (first.IsKind(SyntaxKind.LessThanToken) && second.IsKind(SyntaxKind.GreaterThanToken)) ||
               (first.IsKind(SyntaxKind.GreaterThanToken) && second.IsKind(SyntaxKind.LessThanToken));
    }

    /// <summary>
    /// After symbol identity fails, two methods match by name, return type and parameter types, all
    /// compared by full name. The containing type is not compared.
    /// </summary>
    public static bool EqualMethodSymbol(this IMethodSymbol ms1, IMethodSymbol ms2)
    {
        List<ITypeSymbol> GetParamTypes(IMethodSymbol method)
        {
            var paramTypes = new List<ITypeSymbol>();

            // A method in reduced extension form, called on a receiver, is non-static and has a
            // ReceiverType. Prepending that receiver lines it up with the static form. For
            // example, a reduced `Foo(int)` on `string` gives [string, int], matching `static
            // Foo(this string, int)`.
            if (method.IsExtensionMethod && !method.IsStatic && method.ReceiverType != null)
            {
                paramTypes.Add(method.ReceiverType);
            }

            paramTypes.AddRange(method.Parameters.Select(param => param.Type));

            return paramTypes;
        }

        if (SymbolExtensions.EqualsSymbol(ms1, ms2))
            return true;

        var firstMethodParams = GetParamTypes(ms1);
        var secondMethodParams = GetParamTypes(ms2);

        if (firstMethodParams.Count != secondMethodParams.Count)
            return false;

        if (ms1.ReturnType.FullName() != ms2.ReturnType.FullName())
            return false;

        for (int i = 0; i < firstMethodParams.Count; i++)
        {
            if (firstMethodParams[i].FullName() != secondMethodParams[i].FullName())
                return false;
        }

        return ms1.Name == ms2.Name;
    }

    /// <summary>
    /// Compare two property symbols, regardless of invocation object.
    /// </summary>
    /// <param name="ps1">First property symbol</param>
    /// <param name="ps2">Second property symbol</param>
    /// <returns>Returns true if <paramref name="ps1"/> is equal <paramref name="ps2"/></returns>
    public static bool EqualPropertySymbol(this IPropertySymbol ps1, IPropertySymbol ps2)
    {
        if (SymbolExtensions.EqualsSymbol(ps1, ps2))
            return true;

        // With identity failing, the property type, the containing type and the name must all
        // agree by full name, so the same property reached through different instances still
        // matches.
        if (ps1.Type.FullName() != ps2.Type.FullName())
            return false;

        if (ps1.ContainingType.FullName() != ps2.ContainingType.FullName())
            return false;

        return ps1.Name == ps2.Name;
    }

    /// <summary>
    /// The accessed expressions must match first, then the index arguments by position, including
    /// any ref keyword.
    /// </summary>
    private static bool AreArrayElementsEqual(
        SemanticModelAdapter model,
        ElementAccessExpressionSyntax val1,
        ElementAccessExpressionSyntax val2,
        NodesComparrisonOptions options = NodesComparrisonOptions.CompareByValueAlways)
    {
        var expr1 = val1.Expression.SkipParenthesize();
        var expr2 = val2.Expression.SkipParenthesize();
        if (CompareExpressions(model, expr1, expr2, options))
        {
            if (val1.ArgumentList.Arguments.Count != val2.ArgumentList.Arguments.Count)
                return false;

            // Literal match not always required for stack matching,
            // ( [1] corresponds to [3] without knowing what is in the array )
            foreach (var (expr1Args, expr2Args) in val1.ArgumentList.Arguments.Zip(val2.ArgumentList.Arguments))
            {
                if (expr1Args.RefKindKeyword.RawKind != expr2Args.RefKindKeyword.RawKind)
                    return false;

                // Object creations and invocations inside an index are excluded from comparison by
                // adding these flags on top of the caller's options.
                if (!CompareExpressions(model, expr1Args.Expression, expr2Args.Expression,
                    options
                        | NodesComparrisonOptions.NoCompareObjectCreationExpressions
                        | NodesComparrisonOptions.NoCompareInvocations))
                    return false;
            }

            return true;
        }

        return false;
    }
}
