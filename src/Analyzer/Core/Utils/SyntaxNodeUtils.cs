/*
 * Decides whether two C# expressions mean the same thing for analyzer checks. Both sides are first
 * unwrapped symmetrically, and the NodesComparrisonOptions flags choose which differences to
 * ignore. A fixed series of cases then runs in order: identity, this/base, static type, null-check
 * forms, struct assignments, unary operators, constant and binary transposition, patterns,
 * conditionals, tuples, interpolated strings and casts. Each case either decides the answer or
 * falls through to the next. Sub-expressions are compared by recursing with the same options, and
 * anything left over goes to AreNodesTheSameVariable_Internal. The AreNodesTheSameVariable
 * overload forwards to an overload with an out result and discards that result.
 */
using System.Threading;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace BelraVex.ObmeRix.Analyzer.Core.Utils;

public static partial class SyntaxNodeUtils
{
    /// <summary>
    /// Determines whether the expressions are the same by semantics
    /// </summary>
    /// <param name="model">Semantic model</param>
    /// <param name="expression1">First expression.</param>
    /// <param name="expression2">Second expression.</param>
    /// <param name="options">Options.</param>
    public static bool CompareExpressions(
        SemanticModelAdapter model,
        ExpressionSyntax? expression1,
        ExpressionSyntax? expression2,
        NodesComparrisonOptions options = NodesComparrisonOptions.CompareByValueAlways)
    {
        // The method recurses into operands, tuple elements and interpolation holes, so a very
        // deep expression tree makes this call throw InsufficientExecutionStackException instead
        // of overflowing the stack.
        RuntimeHelpers.EnsureSufficientExecutionStack();
        // A null on either side gives false, so two nulls are also reported as different.
        if (expression1 is null || expression2 is null)
            return false;
        // Parentheses and the null-forgiving operator are always in the unwrap set; casts and 'as'
        // are added only when the matching Ignore option is set.
        var wrappingParams = WrappingExpressions.Parenthesize | WrappingExpressions.SuppressNullable;
        if (AreEqual(options, NodesComparrisonOptions.IgnoreCast))
            wrappingParams |= WrappingExpressions.Cast;
        if (AreEqual(options, NodesComparrisonOptions.IgnoreCastAs))
            wrappingParams |= WrappingExpressions.CastAs;
        // Both sides go through RetrieveExpression with the same wrapping set, so any unwrapping
        // is applied to each side alike before the checks below.
        expression1 = expression1.RetrieveExpression(wrappingParams);
        expression2 = expression2.RetrieveExpression(wrappingParams);
        // This is reference equality on syntax nodes, so it only holds when both arguments are, or
        // unwrap to, the same node instance.
        if (expression1 == expression2)
            return true;
        // Any two 'this' expressions are equal wherever they appear; the next check treats 'base'
        // the same way.
        if (expression1 is ThisExpressionSyntax && expression2 is ThisExpressionSyntax)
            return true;
        if (expression1 is BaseExpressionSyntax && expression2 is BaseExpressionSyntax)
            return true;

        // compare type of expressions
        if (!AreEqual(options, NodesComparrisonOptions.IgnoreCast)
            && !AreEqual(options, NodesComparrisonOptions.IgnoreCastAs)
            && !AreEqual(options, NodesComparrisonOptions.IgnoreOverride))
        {
            // Static types are compared only when casts and overrides are not being ignored. An
            // ignored cast can change the static type, so this check would otherwise reject pairs
            // the later cast handling accepts.
            var type1 = model.GetTypeSymbol(expression1);
            var type2 = model.GetTypeSymbol(expression2);
            // If one side has a type and the other has none, the result is false; if both have
            // none, the check passes and comparison goes on.
            if ((type1 is null != type2 is null) || (type1 != null && !type1.EqualsSymbol(type2, false, true, true)))
                return false;
        }

        // IsBinaryNotEqualsNull takes the member access first and the binary expression second, so
        // it is tried with the sides swapped to cover either order.
        if (IsBinaryNotEqualsNull(model, expression1 as MemberAccessExpressionSyntax, expression2 as BinaryExpressionSyntax, options)
            || IsBinaryNotEqualsNull(model, expression2 as MemberAccessExpressionSyntax, expression1 as BinaryExpressionSyntax, options))
        {
            return true;
        }

        // 'new S() += 1' is different from 'new S() = new S() + 1' for structs
        if (AreEqual(options, NodesComparrisonOptions.CompareStructAssignment))
        {
            // With CompareStructAssignment, two assignments must share the operator token and have
            // equal left and right sides; 'x += 1' against 'x = x + 1' fails on the operator.
            var assignment1 = expression1 as AssignmentExpressionSyntax;
            var assignment2 = expression2 as AssignmentExpressionSyntax;
            if (assignment1 != null && assignment2 != null)
            {
                return assignment1.OperatorToken.IsOperatorEqual(assignment2.OperatorToken)
                    && CompareExpressions(model,
                        assignment1.Left,
                        assignment2.Left,
                        options)
                    && CompareExpressions(model,
                        assignment1.Right,
                        assignment2.Right,
                        options);
            }
            else
            {
                // If only one side is an assignment, the pair differs; if neither is, control
                // falls through to the next checks.
                if (assignment1 != null
                    || assignment2 != null)
                {
                    return false;
                }
            }
        }

        if (AreEqual(options, NodesComparrisonOptions.IgnoreLogicalNot))
        {
            // With IgnoreLogicalNot, a '!' is removed from whichever side has it and the
            // comparison restarts. For example, '!a' against 'a' becomes 'a' against 'a' and
            // returns true, and '!a' against '!b' becomes 'a' against 'b'.
            var prefixUnaryOrConstExpr1 = (expression1 as PrefixUnaryExpressionSyntax)?.IsKind(SyntaxKind.LogicalNotExpression) is true
                ? (expression1 as PrefixUnaryExpressionSyntax)
                : null;
            var prefixUnaryOrConstExpr2 = (expression2 as PrefixUnaryExpressionSyntax)?.IsKind(SyntaxKind.LogicalNotExpression) is true
                ? (expression2 as PrefixUnaryExpressionSyntax)
                : null;
            if (prefixUnaryOrConstExpr1 != null || prefixUnaryOrConstExpr2 != null)
            {
                expression1 = prefixUnaryOrConstExpr1?.Operand ?? expression1;
                expression2 = prefixUnaryOrConstExpr2?.Operand ?? expression2;
                return CompareExpressions(model, expression1, expression2, options);
            }
        }

        if (AreEqual(options, NodesComparrisonOptions.IgnorePrefix))
        {
            // With IgnorePrefix, a side that passes IsPrefixOperation and is a
            // PrefixUnaryExpressionSyntax is replaced by its operand. The other side keeps its
            // form, and the comparison restarts.
            var prefixUnaryOrConstExpr1 = (expression1 != null && expression1.IsPrefixOperation())
                ? (expression1 as PrefixUnaryExpressionSyntax)?.Operand
                : null;
            var prefixUnaryOrConstExpr2 = (expression2 != null && expression2.IsPrefixOperation())
                ? (expression2 as PrefixUnaryExpressionSyntax)?.Operand
                : null;
            if (prefixUnaryOrConstExpr1 != null || prefixUnaryOrConstExpr2 != null)
            {
                expression1 = prefixUnaryOrConstExpr1 ?? expression1;
                expression2 = prefixUnaryOrConstExpr2 ?? expression2;
                return CompareExpressions(model, expression1, expression2, options);
            }
        }

        if (AreEqual(options, NodesComparrisonOptions.IgnorePostfix))
        {
            // Same as the prefix case, using IsPostfixOperation and the postfix operand when
            // IgnorePostfix is set.
            var postfixUnaryOrConstExpr1 = (expression1 != null && expression1.IsPostfixOperation())
                ? (expression1 as PostfixUnaryExpressionSyntax)?.Operand
                : null;
            var postfixUnaryOrConstExpr2 = (expression2 != null && expression2.IsPostfixOperation())
                ? (expression2 as PostfixUnaryExpressionSyntax)?.Operand
                : null;
            if (postfixUnaryOrConstExpr1 != null || postfixUnaryOrConstExpr2 != null)
            {
                expression1 = postfixUnaryOrConstExpr1 ?? expression1;
                expression2 = postfixUnaryOrConstExpr2 ?? expression2;
                return CompareExpressions(model, expression1, expression2, options);
            }
        }

        // The order-free constant comparison runs when IgnoreCircularShift is set, or when neither
        // tree contains '<<' or '>>' at any depth. When it fails, control falls through to the
        // structural checks instead of returning false.
        if (AreEqual(options, NodesComparrisonOptions.IgnoreCircularShift)
            || (!expression1.DescendantNodesAndSelf().Any(x => x is BinaryExpressionSyntax { } node && node.IsKindEqual(SyntaxKind.LeftShiftExpression, SyntaxKind.RightShiftExpression))
                && !expression2.DescendantNodesAndSelf().Any(x => x is BinaryExpressionSyntax { } node && node.IsKindEqual(SyntaxKind.LeftShiftExpression, SyntaxKind.RightShiftExpression))))
        {
            // Constant parts of binary expressions can be different in place and behind the
            // non-constant part
            // (i.e. "1 | (uint)mode" is the same as "(uint)mode | 1")
            if (AreConstantNodesEqual(model, expression1, expression2, options))
                return true;
        }

        // Matches an interpolated string with exactly one content item, which must be a hole,
        // against a string-typed expression by comparing the hole's expression with it. For
        // example, $"{a}" matches 'a' when 'a' is a string.
        bool CompareInterpolStrExprAndVariable(
            InterpolatedStringExpressionSyntax interpolatedStrExpr,
            ExpressionSyntax? variable,
            SemanticModelAdapter model,
            NodesComparrisonOptions options)
        {
            // Binary expressions are left to CompareInterpolStrExprAndAddExpression, which handles
            // concatenation chains.
            if (variable is BinaryExpressionSyntax)
                return false;
            var type = model.GetTypeSymbol(variable);
            if (type?.SpecialType != SpecialType.System_String)
                return false;
            if (interpolatedStrExpr.Contents.Count != 1 || interpolatedStrExpr.Contents.First() is not InterpolationSyntax interpolation)
                return false;
            return CompareExpressions(model, interpolation.Expression, variable, options);
        }

        // String concatenation can be replaced with string interpolation
        // - string a = "some" + 0 + "string";
        // + string a = $"some{0}string";
        bool CompareInterpolStrExprAndAddExpression(
            InterpolatedStringExpressionSyntax interpolatedStrExpr,
            BinaryExpressionSyntax? addExpression,
            SemanticModelAdapter model,
            NodesComparrisonOptions options)
        {
            // Only string-typed '+' expressions qualify, so numeric additions never match an
            // interpolated string here.
            if (addExpression?.IsKind(SyntaxKind.AddExpression) != true)
                return false;
            var type = model.GetTypeSymbol(addExpression);
            if (type?.SpecialType != SpecialType.System_String)
                return false;
            var operands = new List<ExpressionSyntax>();
            // ParseBinaryExpression fills operands from the '+' chain, and the count must equal
            // the content count. For example, '"some" + x + "string"' gives three operands against
            // the three contents of $"some{x}string".
            ParseBinaryExpression(model, operands, [], addExpression, addExpression.OperatorToken);
            if (operands.Count != interpolatedStrExpr.Contents.Count)
                return false;
            foreach (var (content, operand) in interpolatedStrExpr.Contents.Zip(operands, (x, y) => (x, y)))
            {
                if (content is InterpolatedStringTextSyntax textSyntax
                    && operand is LiteralExpressionSyntax literalExpr)
                {
                    // A text segment matches a literal only when the token text equals the
                    // literal's value as a string; the literal 0 yields "0".
                    if (textSyntax.TextToken.Text != literalExpr.Token.Value?.ToString())
                        return false;
                    continue;
                }

                if (content is InterpolationSyntax interpSyn)
                {
                    // An operand that is itself a single-hole interpolated string is replaced by
                    // that hole's expression before comparing, so '$"{x}"' inside a concatenation
                    // lines up with '{x}'.
                    var expr = operand;
                    if (operand is InterpolatedStringExpressionSyntax interpStrExpr)
                    {
                        if (interpStrExpr.Contents.Count != 1
                            || interpStrExpr.Contents.First() is not InterpolationSyntax
                            interpolation)
                        {
                            return false;
                        }

                        expr = interpolation.Expression;
                    }

                    if (!CompareExpressions(model, interpSyn.Expression, expr, options))
                        return false;
                }
                else
                {
                    // Any other pairing fails the match, such as a text segment against a
                    // non-literal operand.
                    return false;
                }
            }

            return true;
        }

        // Two binary expressions are decided entirely by TranspositionBinaryExpression, and none
        // of the later checks run for them.
        var val1Operation = expression1 as BinaryExpressionSyntax;
        var val2Operation = expression2 as BinaryExpressionSyntax;
        if (val1Operation != null && val2Operation != null)
            return TranspositionBinaryExpression(model, val1Operation, val2Operation, options);

        // IsConstantTransposition is not symmetric in its two expression arguments, so both orders
        // are tried.
        if (IsConstantTransposition(model, options, expression1, expression2)
            || IsConstantTransposition(model, options, expression2, expression1))
        {
            return true;
        }

        // check 'is' pattern
        if (expression1 is IsPatternExpressionSyntax pattern1
            && expression2 is IsPatternExpressionSyntax pattern2)
        {
            // Both the tested expressions and the patterns must match.
            return CompareExpressions(model, pattern1.Expression, pattern2.Expression, options)
                && ComparePatterns(model, pattern1.Pattern, pattern2.Pattern, options);
        }

        // check conditional
        if (expression1 is ConditionalExpressionSyntax conditional1
            && expression2 is ConditionalExpressionSyntax conditional2)
        {
            // Two conditionals are compared part by part; if only one side is a conditional, the
            // next branch returns false.
            return CompareConditionalExpressions(model, conditional1, conditional2, options);
        }
        else if (expression1 is ConditionalExpressionSyntax || expression2 is ConditionalExpressionSyntax)
        {
            return false;
        }

        // With CompareStructPrefixOperation, the operands are compared only when both sides have
        // the same syntax kind and at least one is a prefix operation. If the kinds differ,
        // control falls through.
        if (AreEqual(options, NodesComparrisonOptions.CompareStructPrefixOperation))
        {
            if (expression1.IsPrefixOperation() || expression2.IsPrefixOperation())
            {
                if (expression1.Kind() == expression2.Kind())
                {
                    expression1 = (expression1 as PrefixUnaryExpressionSyntax).Operand;
                    expression2 = (expression2 as PrefixUnaryExpressionSyntax).Operand;
                    return CompareExpressions(model, expression1, expression2, options);
                }
            }
        }

        // Postfix counterpart of the previous block, gated by CompareStructPostfixOperation.
        if (AreEqual(options, NodesComparrisonOptions.CompareStructPostfixOperation))
        {
            if (expression1.IsPostfixOperation() || expression2.IsPostfixOperation())
            {
                if (expression1.Kind() == expression2.Kind())
                {
                    expression1 = (expression1 as PostfixUnaryExpressionSyntax).Operand;
                    expression2 = (expression2 as PostfixUnaryExpressionSyntax).Operand;
                    return CompareExpressions(model, expression1, expression2, options);
                }
            }
        }

        // Plain unary operators such as '-x' or '~x' match only with the same operator token and
        // equal operands. If either side passes IsPrefixOperation, the pair is rejected by the
        // else branch.
        var prefixUnaryExpr1 = expression1 as PrefixUnaryExpressionSyntax;
        var prefixUnaryExpr2 = expression2 as PrefixUnaryExpressionSyntax;
        if (prefixUnaryExpr1 != null
            && prefixUnaryExpr2 != null
            && !prefixUnaryExpr1.IsPrefixOperation()
            && !prefixUnaryExpr2.IsPrefixOperation())
        {
            if (prefixUnaryExpr1.OperatorToken.IsOperatorEqual(prefixUnaryExpr2.OperatorToken))
                return CompareExpressions(model, prefixUnaryExpr1.Operand, prefixUnaryExpr2.Operand, options);
            return false;
        }
        else if (prefixUnaryExpr1 != null && prefixUnaryExpr2 != null)
        {
            return false;
        }

        // Tuples must have the same arity and equal elements in the same position; element names
        // are not checked, only each argument's Expression.
        var tuple1 = expression1 as TupleExpressionSyntax;
        var tuple2 = expression2 as TupleExpressionSyntax;
        if (tuple1 != null && tuple2 != null)
        {
            if (tuple1.Arguments.Count != tuple2.Arguments.Count)
                return false;
            foreach (var (x, y) in tuple1.Arguments.Zip(tuple2.Arguments, (x, y) => (x, y)))
            {
                if (!CompareExpressions(model, x.Expression, y.Expression, options))
                    return false;
            }
            return true;
        }

        var interpolExpr1 = expression1 as InterpolatedStringExpressionSyntax;
        var interpolExpr2 = expression2 as InterpolatedStringExpressionSyntax;
        if (interpolExpr1 != null && interpolExpr2 != null)
        {
            // Two interpolated strings must have the same number of contents. Text segments must
            // match exactly by token text, holes are compared recursively, and a text facing a
            // hole fails. Only each hole's Expression is examined; alignment and format clauses
            // are not.
            if (interpolExpr1.Contents.Count != interpolExpr2.Contents.Count)
                return false;
            foreach (var (x, y) in interpolExpr1.Contents.Zip(interpolExpr2.Contents, (x, y) => (x, y)))
            {
                if (x is InterpolatedStringTextSyntax textSyntax1
                    && y is InterpolatedStringTextSyntax textSyntax2)
                {
                    if (textSyntax1.TextToken.Text != textSyntax2.TextToken.Text)
                        return false;
                    continue;
                }
                if (x is InterpolationSyntax interpSyn1
                    && y is InterpolationSyntax interpSyn2)
                {
                    if (!CompareExpressions(model, interpSyn1.Expression, interpSyn2.Expression, options))
                        return false;
                }
                else
                {
                    return false;
                }
            }

            return true;
        }

        // 'string s = $"{a}"' == 'string s = a'
        var interpolStrExpr = interpolExpr1 ?? interpolExpr2;
        // At this point at most one side is interpolated, because the case where both are returned
        // above; otherExpr is the side that is not.
        var otherExpr = interpolExpr1 is null ? expression1 : expression2;
        if (interpolStrExpr != null)
        {
            return CompareInterpolStrExprAndVariable(interpolStrExpr, otherExpr, model, options)
                || CompareInterpolStrExprAndAddExpression(interpolStrExpr, otherExpr as BinaryExpressionSyntax, model, options);
        }

        // When either side is a cast or an 'as', both static types must be equal by EqualsSymbol.
        // The cast is then reduced to its inner expression, or the 'as' to its left operand, and
        // the comparison restarts. For example, '(int)x' against 'x' with 'x' an int becomes 'x'
        // against 'x'.
        if (CastExpression(expression1) || IsAsExpression(expression1)
            || CastExpression(expression2) || IsAsExpression(expression2))
        {
            var cast1 = model.GetTypeSymbol(expression1);
            var cast2 = model.GetTypeSymbol(expression2);
            if (cast1?.EqualsSymbol(cast2, false, false, true) == true)
            {
                expression1 = (expression1 as CastExpressionSyntax)?.Expression
                    ?? (expression1 is BinaryExpressionSyntax { } binary && IsAsExpression(expression1)
                        ? binary.Left
                        : expression1);
                expression2 = (expression2 as CastExpressionSyntax)?.Expression
                    ?? (expression2 is BinaryExpressionSyntax { } binary2 && IsAsExpression(expression2)
                        ? binary2.Left
                        : expression2);
                return CompareExpressions(model, expression1, expression2, options);
            }
            else
            {
                return false;
            }
        }

        // Every remaining shape is decided by variable identity, with no annotation caches passed.
        return AreNodesTheSameVariable_Internal(model, expression1, expression2, options, null, null);

        // A direct check for a cast node; 'as' is a binary expression kind and is checked
        // separately by IsAsExpression.
        bool CastExpression(SyntaxNode expression)
            => expression is CastExpressionSyntax;

        static bool IsAsExpression(SyntaxNode expression) => expression.IsKind(SyntaxKind.AsExpression);
    }

    /// <summary>
    /// Determines whether the nodes refers to the same variable regardless of predecessors operations.
    /// </summary>
    /// <param name="model">Semantic model</param>
    /// <param name="val1">variable expression 1</param>
    /// <param name="val2">variable expression 2</param>
    /// <param name="options">Options.</param>
    /// <param name="val1Annotations">Cache for node1</param>
    /// <param name="val2Annotations">Cache for node2</param>
    /// <returns>
    /// <c>true</c>, if nodes are the same variable, <c>false</c> otherwise.
    /// </returns>
    public static bool AreNodesTheSameVariable(
        SemanticModelAdapter model,
        SyntaxNode? val1,
        SyntaxNode? val2,
        NodesComparrisonOptions options = NodesComparrisonOptions.CompareByValueAlways,
        Dictionary<SyntaxNode, NodeComparisonAnnotation>? val1Annotations = null,
        Dictionary<SyntaxNode, NodeComparisonAnnotation>? val2Annotations = null,
        bool appendResultToCache = true
    )
        => AreNodesTheSameVariable(model, val1, val2, out _, options, val1Annotations, val2Annotations, appendResultToCache);
}
