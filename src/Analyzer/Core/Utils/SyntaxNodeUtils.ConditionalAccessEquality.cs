/*
 * Decides whether two C# syntax nodes denote the same value for the analyzer's equivalence checks.
 * It covers conditional-access chains, symbol identity, override relations, `HasValue` against `!=
 * null`, ternary expressions and and/or pattern chains. The conditional-access comparison walks
 * both expressions from the outermost link down to the receiver and collects each link's
 * identifying parts. It then cuts each list at annotated stop nodes and compares the remaining
 * parts pairwise through CompareExpressions or AreNodesTheSameVariable. EqualsNode decides by
 * symbol kind, name, containing type and declaration spans, and asks CompareOverrideNode when the
 * options allow overrides. The remaining helpers recurse into CompareExpressions and
 * ComparePatterns with the same options and keep no state between calls.
 */
using System.Threading;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace BelraVex.ObmeRix.Analyzer.Core.Utils
{
    public static partial class SyntaxNodeUtils
    {
        /// <summary>
        /// Returns false when the pair is not a conditional-access case: a null or non-expression
        /// side, a bare identifier, or no `?.` link in either chain. Returns true when the case is
        /// handled, and the out flag then carries the verdict. The flag is set only when both
        /// filtered part lists are non-empty, have equal length and match pair by pair.
        /// </summary>
        private static bool AreStructConditionalAccessAndMemberAccessEqual(
            SemanticModelAdapter model,
            SyntaxNode? elementsVal1,
            SyntaxNode? elementsVal2,
            NodesComparrisonOptions options,
            Dictionary<SyntaxNode, NodeComparisonAnnotation>? val1Annotations,
            Dictionary<SyntaxNode, NodeComparisonAnnotation>? val2Annotations,
            out bool partStructConditionalAccessIsSameVariable)
        {
            // Picks the part of one chain link that tells it apart from other links. For indexers,
            // element bindings and invocations this is the argument list, and for member access
            // and member binding it is the name. Identifiers, `this` and `base` are returned as
            // they are, and a conditional access recurses into its WhenNotNull branch. Any other
            // kind, such as a literal or cast, yields null.
            SyntaxNode? GetIdentifier(ExpressionSyntax? element)
            {
                if (element is ElementAccessExpressionSyntax elementAccessExpression)
                    return elementAccessExpression.ArgumentList;
                else if (element is MemberAccessExpressionSyntax memberAccessExpression)
                    return memberAccessExpression.Name;
                else if (element is MemberBindingExpressionSyntax memberBindingNode)
                    return memberBindingNode.Name;
                else if (element is ElementBindingExpressionSyntax elementBindingNode)
                    return elementBindingNode.ArgumentList;
                else if (element is IdentifierNameSyntax identifierNameNode)
                    return identifierNameNode;
                else if (element is ThisExpressionSyntax thisNode)
                    return thisNode;
                else if (element is BaseExpressionSyntax baseNode)
                    return baseNode;
                else if (element is ConditionalAccessExpressionSyntax conditionalAccessNode)
                    return GetIdentifier(conditionalAccessNode.WhenNotNull);
                else if (element is InvocationExpressionSyntax invocationNode)
                    return invocationNode.ArgumentList;

                return null;
            }

            // The out parameter must be assigned before the early returns, and false is the
            // default verdict.
            partStructConditionalAccessIsSameVariable = false;
            ExpressionSyntax? expression1Orig = elementsVal1 as ExpressionSyntax;
            ExpressionSyntax? expression2Orig = elementsVal2 as ExpressionSyntax;
            // When one expression contains the other, ProcessIdentifier stops a side's walk as
            // soon as a part lies outside that side's original node. The null-conditional calls
            // keep a null side from throwing here, before the null check below.
            bool limitExpressionDescent = expression1Orig?.Contains(expression2Orig) == true ||
                                           expression2Orig?.Contains(expression1Orig) == true;

            if (expression1Orig == null || expression2Orig == null)
            {
                return false;
            }

            // A bare identifier has no chain to walk, so it is reported as not handled here.
            if (expression1Orig is IdentifierNameSyntax || expression2Orig is IdentifierNameSyntax)
            {
                return false;
            }

            bool isPartStructConditionalAccess = false;
            ExpressionSyntax? expression1 = expression1Orig;
            if (expression1Orig is ConditionalAccessExpressionSyntax)
            {
                isPartStructConditionalAccess = true;
            }

            ExpressionSyntax? expression2 = expression2Orig;
            if (expression2Orig is ConditionalAccessExpressionSyntax)
            {
                isPartStructConditionalAccess = true;
            }

            // Stop nodes are the annotation keys whose flags include the
            // SkipNodeInConditionalAccessComparrison bit. A null dictionary gives an empty list,
            // so FilterIdentifiers leaves that side unfiltered. The query is lazy and is
            // re-evaluated on each Any call.
            var val1StopNodes =
                val1Annotations?.Where(kvp => (kvp.Value & NodeComparisonAnnotation.SkipNodeInConditionalAccessComparrison) ==
                                                NodeComparisonAnnotation.SkipNodeInConditionalAccessComparrison).
                Select(kvp => kvp.Key) ?? new List<SyntaxNode>();
            var val2StopNodes =
                val2Annotations?.Where(kvp => (kvp.Value & NodeComparisonAnnotation.SkipNodeInConditionalAccessComparrison) ==
                                                NodeComparisonAnnotation.SkipNodeInConditionalAccessComparrison).
                Select(kvp => kvp.Key) ?? new List<SyntaxNode>();

            // Drops nulls and then keeps the receiver-end tail of the list, up to the first entry
            // that lies inside a stop node. Parts are collected outermost first, so for `a.b.c`
            // the list is [c, b, a]. If a stop node contains b, the backward walk adds a, breaks
            // at b, and the reversed result is [a].
            List<SyntaxNode?> FilterIdentifiers(List<SyntaxNode?> identifiers, IEnumerable<SyntaxNode> comparisonStopNodes)
            {
                identifiers = identifiers.Where(id => id != null).ToList();

                if (comparisonStopNodes.Any() == false)
                    return identifiers;

                var result = new List<SyntaxNode?>(identifiers.Count);
                for (int i = identifiers.Count - 1; 0 <= i; i--)
                {
                    if (comparisonStopNodes.Any(stopNode => stopNode.Contains(identifiers[i])))
                        break;

                    result.Add(identifiers[i]);
                }
                result.Reverse();

                return result;
            }

            // Returns false when descent is limited and the part lies outside the original
            // expression, and the caller then ends that side's walk. An argument list is flattened
            // recursively into its argument expressions, and the recursive results are ignored.
            bool ProcessIdentifier(ExpressionSyntax originalExpression, List<SyntaxNode?> identifiers, SyntaxNode? identifier)
            {
                if (limitExpressionDescent == false || originalExpression.Contains(identifier))
                {
                    // Распаковываем аргументы из объявлений вызова метода или использования индексатора
                    if (identifier is ArgumentListSyntax argumentList)
                    {
                        foreach (var argument in argumentList.Arguments.Select(argSyntaxt =>
                                     argSyntaxt.Expression))
                        {
                            ProcessIdentifier(originalExpression, identifiers, argument);
                        }
                    }
                    else
                    {
                        identifiers.Add(identifier);
                    }

                    return true;
                }

                return false;
            }

            // Both lists run from the outermost link toward the receiver, so the same index on
            // each side refers to the same depth counted from the top.
            var current1Identifiers = new List<SyntaxNode?>();
            var compared2Identifiers = new List<SyntaxNode?>();

            // Each side ends on its own, either when stepping inward yields null or when
            // ProcessIdentifier rejects a part. The loop keeps running until both sides have
            // ended.
            while (expression1 != null || expression2 != null)
            {
                // The flag is sticky: once any visited link on either side is a `?.` access or a
                // `.x` or `[i]` binding, it stays true.
                isPartStructConditionalAccess =
                    isPartStructConditionalAccess ||
                    expression1 is ConditionalAccessExpressionSyntax
                    || expression1 is MemberBindingExpressionSyntax
                    || expression1 is ElementBindingExpressionSyntax
                    || expression2 is ConditionalAccessExpressionSyntax
                    || expression2 is MemberBindingExpressionSyntax
                    || expression2 is ElementBindingExpressionSyntax;

                SyntaxNode? current1Identifier = GetIdentifier(expression1);
                SyntaxNode? compare2Identifier = GetIdentifier(expression2);

                // A link with no identifying part, such as a cast, is recorded whole so that it
                // still takes part in the comparison. The top node itself is never added this way.
                if (current1Identifier == null && expression1 != expression1Orig)
                {
                    current1Identifiers.Add(expression1);
                }

                if (compare2Identifier == null && expression2 != expression2Orig)
                {
                    compared2Identifiers.Add(expression2);
                }

                // Rejection ends only this side; the other side keeps walking.
                if (ProcessIdentifier(expression1Orig, current1Identifiers, current1Identifier) == false)
                    expression1 = null;

                if (ProcessIdentifier(expression2Orig, compared2Identifiers, compare2Identifier) == false)
                    expression2 = null;

                // Moves to the link's inner expression and unwraps it through SkipSuppressNullable
                // and SkipParenthesize, so the next pass sees the receiver. A null result ends
                // this side.
                if (expression1 != null)
                    expression1 = expression1.GetExpression()?.SkipSuppressNullable()?.SkipParenthesize();

                if (expression2 != null)
                    expression2 = expression2.GetExpression()?.SkipSuppressNullable()?.SkipParenthesize();
            }

            // Neither chain had a conditional-access link, so the pair is left to other
            // comparisons.
            if (isPartStructConditionalAccess == false)
                return false;

            // Each side is trimmed with its own annotations.
            current1Identifiers = FilterIdentifiers(current1Identifiers, val1StopNodes);
            compared2Identifiers = FilterIdentifiers(compared2Identifiers, val2StopNodes);


            // A length mismatch is handled and counts as different. For example, `a?.b` gives [b,
            // a] and `a?.b.c` gives [c, b, a], which is 2 against 3.
            if (current1Identifiers.Count != compared2Identifiers.Count)
                return true;

            // Both lists may be empty after filtering; that is handled and does not count as the
            // same variable.
            if (current1Identifiers.Count == 0 || compared2Identifiers.Count == 0)
                return true;

            // Compares from the receiver end toward the outermost link and stops at the first
            // mismatch. A pair where either entry is not an ExpressionSyntax goes to
            // AreNodesTheSameVariable without annotations.
            for (int i = current1Identifiers.Count - 1; 0 <= i; i--)
            {
                if (current1Identifiers[i] is ExpressionSyntax leftExpression &&
                    compared2Identifiers[i]  is ExpressionSyntax rightExpression)
                {
                    if (CompareExpressions(model, leftExpression, rightExpression, options) == false)
                        return true;
                }
                else if (AreNodesTheSameVariable(model, current1Identifiers[i], compared2Identifiers[i], options, null, null, true) == false)
                {
                    return true;
                }
            }

            // Every pair matched.
            partStructConditionalAccessIsSameVariable = true;
            return true;
        }

        /// <summary>
        /// Flattens nested conditional accesses into their parts in source order. For `a?.b?.c` the
        /// tree is ConditionalAccess(a, ConditionalAccess(.b, .c)), which yields [a, .b, .c]. Any
        /// other expression yields itself alone, and null yields an empty sequence.
        /// </summary>
        private static IEnumerable<ExpressionSyntax?> GetElementsConditionalAccess(ExpressionSyntax? expression)
        {
            if (expression is ConditionalAccessExpressionSyntax conditionalAccessExpression)
            {
                return GetElementsConditionalAccess(conditionalAccessExpression.Expression)
                .Concat(GetElementsConditionalAccess(conditionalAccessExpression.WhenNotNull));
            }

            if (expression == null)
            {
                return new List<ExpressionSyntax>();
            }

            return new List<ExpressionSyntax>() { expression };
        }

        /// <summary>
        /// Returns true only when the symbols of both nodes qualify for comparison and every check
        /// passes; there is no fallback to comparing text. A missing symbol on either side gives
        /// false.
        /// </summary>
        private static bool EqualsNode(SyntaxNode val1, SyntaxNode val2, ISymbol leftSymbol, ISymbol rightSymbol, NodesComparrisonOptions options)
        {
            bool compareBySymbol = leftSymbol != null && rightSymbol != null;

            // Unless IgnoreVolatile is set, a volatile field never matches, and a field never
            // matches a non-field. For a non-volatile field against a local, IsVolatile is false
            // on one side and null on the other, so the result is false.
            if (AreEqual(options, NodesComparrisonOptions.IgnoreVolatile) == false)
            {
                var isLeftFieldSymbol = leftSymbol as IFieldSymbol;
                var isRightFieldSymbol = rightSymbol as IFieldSymbol;
                compareBySymbol = compareBySymbol &&
                                    isLeftFieldSymbol?.IsVolatile == isRightFieldSymbol?.IsVolatile &&
                                    isLeftFieldSymbol?.IsVolatile != true;
            }

            // Only the listed symbol kinds qualify. A method qualifies only when both nodes are
            // bare identifiers, as with method groups `Foo` and `Foo`; `x.Foo` does not qualify.
            compareBySymbol = compareBySymbol && (leftSymbol.Kind == SymbolKind.RangeVariable
                                                || leftSymbol.Kind == SymbolKind.Property
                                                || leftSymbol.Kind == SymbolKind.Field
                                                || leftSymbol.Kind == SymbolKind.Local
                                                || leftSymbol.Kind == SymbolKind.Parameter
                                                || leftSymbol.Kind == SymbolKind.NamedType
                                                || leftSymbol.Kind == SymbolKind.Discard
                                                || (leftSymbol.Kind == SymbolKind.Method && val1.IsKind(SyntaxKind.IdentifierName) && val2.IsKind(SyntaxKind.IdentifierName)));

            // The two symbols need the same kind and name, plus either an equal containing type or
            // an override relation accepted by CompareOverrideNode.
            compareBySymbol = compareBySymbol
                              && leftSymbol.Kind == rightSymbol.Kind
                              && leftSymbol.Name == rightSymbol.Name
                              && (leftSymbol.ContainingType.EqualsSymbol(rightSymbol.ContainingType, true) || CompareOverrideNode(leftSymbol, rightSymbol, options));

            // Unless IgnoreOverride is set, the containing symbols must also match, unless
            // IgnoreMethodOwner is set. This means two locals named `i` in different methods
            // differ. Without IgnoreMethodOwner, the declaration spans must also match one for
            // one, so two locals `i` declared in separate loops of one method differ.
            if (AreEqual(options, NodesComparrisonOptions.IgnoreOverride) == false)
            {
                compareBySymbol = compareBySymbol && (AreEqual(options, NodesComparrisonOptions.IgnoreMethodOwner)
                                                    || leftSymbol.ContainingSymbol.EqualsSymbol(rightSymbol.ContainingSymbol, true));

                if (AreEqual(options, NodesComparrisonOptions.IgnoreMethodOwner) == false)
                {
                    compareBySymbol = compareBySymbol &&
                                  leftSymbol.DeclaringSyntaxReferences.Length == rightSymbol.DeclaringSyntaxReferences.Length;

                    if (compareBySymbol)
                    {
                        for (int i = 0; i < leftSymbol.DeclaringSyntaxReferences.Length; ++i)
                        {
                            // References are compared by position, which assumes both symbols list
                            // their declarations in the same order.
                            if (leftSymbol.DeclaringSyntaxReferences[i].Span != rightSymbol.DeclaringSyntaxReferences[i].Span)
                                return false;
                        }
                    }
                }
            }

            return compareBySymbol;
        }

        /// <summary>
        /// Only applies when IgnoreOverride is set. For two properties or two methods, it walks the
        /// left override chain, and for each step it walks the right chain from its start. It
        /// returns true when any pair of steps shares a containing type. For example, Derived.P
        /// overriding Base.P against Base.P matches at the second step of the left chain.
        /// </summary>
        private static bool CompareOverrideNode(ISymbol leftSymbol, ISymbol rightSymbol, NodesComparrisonOptions options)
        {
            if (AreEqual(options, NodesComparrisonOptions.IgnoreOverride) == false)
                return false;

            var leftPropertySymbol = leftSymbol as IPropertySymbol;
            var rightPropertySymbol = rightSymbol as IPropertySymbol;
            if (leftPropertySymbol != null && rightPropertySymbol != null)
            {
                while (leftPropertySymbol != null)
                {
                    // The right chain is reset for each left step; without the reset, only the
                    // first left step would see the full right chain.
                    rightPropertySymbol = rightSymbol as IPropertySymbol;
                    while (rightPropertySymbol != null)
                    {
                        if (leftPropertySymbol.ContainingType.EqualsSymbol(rightPropertySymbol.ContainingType))
                            return true;

                        rightPropertySymbol = rightPropertySymbol.OverriddenProperty;
                    }

                    leftPropertySymbol = leftPropertySymbol.OverriddenProperty;
                }

                return false;
            }

            // A property paired with any other kind never matches.
            if (leftPropertySymbol != null || rightPropertySymbol != null)
                return false;

            var leftMethodSymbol = leftSymbol as IMethodSymbol;
            var rightMethodSymbol = rightSymbol as IMethodSymbol;
            if (leftMethodSymbol != null && rightMethodSymbol != null)
            {
                while (leftMethodSymbol != null)
                {
                    rightMethodSymbol = rightSymbol as IMethodSymbol;
                    while (rightMethodSymbol != null)
                    {
                        if (leftMethodSymbol.ContainingType.EqualsSymbol(rightMethodSymbol.ContainingType))
                            return true;

                        rightMethodSymbol = rightMethodSymbol.OverriddenMethod;
                    }

                    leftMethodSymbol = leftMethodSymbol.OverriddenMethod;
                }

                return false;
            }

            // Any kind other than a property or method, such as a field, never matches through
            // overrides.
            return false;
        }

        /// <summary>
        /// Recognizes `x.HasValue` on `Nullable&lt;T&gt;` as equivalent to `x != null` or `null !=
        /// x` with the same `x`. The HasValue member is identified by the cached display string of
        /// the symbol's original definition.
        /// </summary>
        private static bool IsBinaryNotEqualsNull(SemanticModelAdapter model, MemberAccessExpressionSyntax expression1, BinaryExpressionSyntax expression2, NodesComparrisonOptions options)
        {
            if (expression1 == null || expression2 == null)
            {
                return false;
            }

            var exprSymbol = model.GetSymbol(expression1);
            if (exprSymbol?.OriginalDefinition.GetCachedSymbolString() != "System.Nullable<T>.HasValue")
            {
                return false;
            }

            if (expression2.IsKind(SyntaxKind.NotEqualsExpression) == false)
            {
                return false;
            }

            // Both operand orders of the null test are accepted.
            if (expression2.Right.IsKind(SyntaxKind.NullLiteralExpression) && CompareExpressions(model, expression1.Expression, expression2.Left, options))
            {
                return true;
            }
            else if (expression2.Left.IsKind(SyntaxKind.NullLiteralExpression) && CompareExpressions(model, expression1.Expression, expression2.Right, options))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Conditions are compared after removing parentheses. When both are binary and
        /// IsAntiOperations accepts their operators, a negated match swaps the first expression's
        /// branches. This lets `a == b ? x : y` match `a != b ? y : x`, and also `b != a ? y : x`
        /// through the crossed operand check. A binary condition against a non-binary one never
        /// matches.
        /// </summary>
        private static bool CompareConditionalExpressions(SemanticModelAdapter model, ConditionalExpressionSyntax conditionalExpression1, ConditionalExpressionSyntax conditionalExpression2, NodesComparrisonOptions options = NodesComparrisonOptions.CompareByValueAlways)
        {
            var whenTrue1 = conditionalExpression1.WhenTrue;
            var whenTrue2 = conditionalExpression2.WhenTrue;
            var whenFalse1 = conditionalExpression1.WhenFalse;
            var whenFalse2 = conditionalExpression2.WhenFalse;

            var condition1 = conditionalExpression1.Condition.SkipParenthesize();
            var condition2 = conditionalExpression2.Condition.SkipParenthesize();

            var binaryCondition1 = condition1 as BinaryExpressionSyntax;
            var binaryCondition2 = condition2 as BinaryExpressionSyntax;

            if (binaryCondition1 != null && binaryCondition2 != null)
            {
                var conditionsAreEqual = false;

                if (IsAntiOperations(binaryCondition1.OperatorToken, binaryCondition2.OperatorToken))
                {
                    conditionsAreEqual = CompareExpressions(model, binaryCondition1.Left, binaryCondition2.Left, options) && CompareExpressions(model, binaryCondition1.Right, binaryCondition2.Right, options);
                    // The crossed operand check applies only to the `==` and `!=` pair, where
                    // swapping operands keeps the meaning.
                    if (conditionsAreEqual == false && (binaryCondition1.IsKind(SyntaxKind.EqualsExpression) && binaryCondition2.IsKind(SyntaxKind.NotEqualsExpression) ||
                        binaryCondition1.IsKind(SyntaxKind.NotEqualsExpression) && binaryCondition2.IsKind(SyntaxKind.EqualsExpression)))
                    {
                        conditionsAreEqual = CompareExpressions(model, binaryCondition1.Left, binaryCondition2.Right, options) && CompareExpressions(model, binaryCondition1.Right, binaryCondition2.Left, options);
                    }
                    if (conditionsAreEqual)
                    {
                        // Only the first expression's branches are swapped, so the branch
                        // comparisons below line up under the negated condition.
                        Swap(ref whenTrue1, ref whenFalse1);
                    }
                }

                // When the negated match fails or does not apply, TranspositionBinaryExpression
                // decides whether the conditions are equal, and the branches are then compared
                // unswapped.
                if (conditionsAreEqual == false && TranspositionBinaryExpression(model, binaryCondition1, binaryCondition2, options) == false)
                {
                    return false;
                }
            }
            else if (binaryCondition1 != null || binaryCondition2 != null)
            {
                return false;
            }
            else if (CompareExpressions(model, condition1, condition2, options) == false)
            {
                return false;
            }
            // The branches are compared in order, after any swap made above.
            if (CompareExpressions(model, whenTrue1, whenTrue2, options) == false)
            {
                return false;
            }
            if (CompareExpressions(model, whenFalse1, whenFalse2, options) == false)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Compares two and/or pattern chains with the same operator without regard to operand
        /// order. ParseBinaryPatternExpression fills each list with the operands of the chain. For
        /// example, `&gt; 0 and &lt; 10 and not 5` matches `not 5 and &gt; 0 and &lt; 10`.
        /// </summary>
        private static bool CompareMultiTranspositionBinaryPatterns(SemanticModelAdapter model, BinaryPatternSyntax left, BinaryPatternSyntax right, NodesComparrisonOptions options)
        {
            if (left.OperatorToken.IsOperatorEqual(right.OperatorToken) &&
                left.IsKindEqual(SyntaxKind.AndPattern, SyntaxKind.OrPattern))
            {
                var leftBinaryPatterns = new List<PatternSyntax>();
                var rightBinariPatterns = new List<PatternSyntax>();

                ParseBinaryPatternExpression(model, leftBinaryPatterns, left, left.OperatorToken);
                ParseBinaryPatternExpression(model, rightBinariPatterns, right, right.OperatorToken);

                // Single-entry lists fall back to comparing left with left and right with right.
                if (leftBinaryPatterns.Count == 1 && rightBinariPatterns.Count == 1)
                {
                    return ComparePatterns(model, left.Left, right.Left, options)
                           && ComparePatterns(model, left.Right, right.Right, options);
                }
                else if (leftBinaryPatterns.Count != rightBinariPatterns.Count)
                {
                    return false;
                }

                for (int i = 0; i < leftBinaryPatterns.Count; i++)
                {
                    for (int j = 0; j < rightBinariPatterns.Count; j++)
                    {
                        // Each left pattern is paired with the first right pattern that matches
                        // it, and both are removed. The `i--` rechecks the element that shifts
                        // into the freed index.
                        if (ComparePatterns(model, leftBinaryPatterns[i], rightBinariPatterns[j], options))
                        {
                            leftBinaryPatterns.RemoveAt(i);
                            i--;
                            rightBinariPatterns.RemoveAt(j);
                            break;
                        }
                    }
                }
                if (leftBinaryPatterns.Count == 0 && rightBinariPatterns.Count == 0)
                {
                    return true;
                }
            }

            // Different operators, other pattern kinds, or any unmatched leftovers give false.
            return false;
        }
    }
}
