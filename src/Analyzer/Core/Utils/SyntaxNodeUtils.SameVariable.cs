/*
 * Decides whether two syntax nodes denote the same variable, trying cheap syntactic rejections
 * before any semantic lookup. AreNodesTheSameVariable first accepts identical or this/base pairs,
 * unwraps the wrappers the options select, and rejects pairs whose shapes or names cannot match.
 * It then consults the adapter's cache, peels unary operators and recurses, and finally hands the
 * remaining pair to AreNodesTheSameVariable_Internal. Slow-path results are written back to that
 * cache through the model, keyed by both nodes and the options. IsOriginalDefinitionsEquals
 * matches a declarator to an identifier by symbol, and CheckNodesSimilarity adds a constant-value
 * check in front of the same comparison.
 */
using System.Threading;
using System.Collections.Immutable;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace BelraVex.ObmeRix.Analyzer.Core.Utils
{
    public static partial class SyntaxNodeUtils
    {
        /// <summary>
        /// Returns true when both nodes resolve to the same variable. fastCalculation reports
        /// whether the answer came from the quick checks or the cache rather than the semantic
        /// path. Non-empty annotation maps disable the name shortcut and the cache lookup.
        /// appendResultToCache controls whether this call stores its own slow-path result.
        /// </summary>
        public static bool AreNodesTheSameVariable(SemanticModelAdapter model, SyntaxNode? val1, SyntaxNode? val2, out bool fastCalculation, SyntaxNodeUtils.NodesComparrisonOptions options = SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways, Dictionary<SyntaxNode, SyntaxNodeUtils.NodeComparisonAnnotation>? val1Annotations = null, Dictionary<SyntaxNode, SyntaxNodeUtils.NodeComparisonAnnotation>? val2Annotations = null, bool appendResultToCache = true)
        {
            // The method recurses on peeled operands, so deeply nested input throws
            // InsufficientExecutionStackException here instead of overflowing the stack.
            RuntimeHelpers.EnsureSufficientExecutionStack();
            // Stays true for every return before the semantic stage; it is cleared further down,
            // and recursive calls overwrite it through their own out argument.
            fastCalculation = true;
            if (val1 is ThisExpressionSyntax && val2 is ThisExpressionSyntax)
            {
                return true;
            }
            if (val1 is BaseExpressionSyntax && val2 is BaseExpressionSyntax)
            {
                return true;
            }
            // A statement is never treated as a variable, so a statement on either side ends the
            // comparison at once.
            if (val1 is StatementSyntax || val2 is StatementSyntax)
            {
                return false;
            }
            // The same node instance counts as the same variable, unless either annotation map
            // marks a node SkipNodeInConditionalAccessComparrison; in that case the pair falls
            // through to the full comparison.
            if (val1 == val2 && (val1Annotations == null || !val1Annotations.Any(annotation => annotation.Value == NodeComparisonAnnotation.SkipNodeInConditionalAccessComparrison))
                && (val2Annotations == null || !val2Annotations.Any(annotation => annotation.Value == NodeComparisonAnnotation.SkipNodeInConditionalAccessComparrison)))
            {
                return true;
            }

            // Stores a computed answer under the current val1, val2 and options, so it must run
            // after those locals hold their final unwrapped values.
            bool AppendCache(bool calculatedValue) {
                if (appendResultToCache)
                {
                    model.SetCachedAreNodesTheSameVariable(val1, val2, options, calculatedValue);
                }
                return calculatedValue;
            }

            // Returns true only when both sides yield an identifier token and the two texts
            // differ. Any shape it cannot reduce to an identifier yields false, meaning "not
            // proven different", and the caller keeps comparing.
            bool AreNamesOfVarsDifferent(SyntaxNode lhs, SyntaxNode rhs)
            {
                if (lhs is AssignmentExpressionSyntax assignment)
                {
                    lhs = assignment.Left;
                }

                if (rhs is AssignmentExpressionSyntax assignment2)
                {
                    rhs = assignment2.Left;
                }

                if (lhs is PrefixUnaryExpressionSyntax prefixOperator)
                {
                    lhs = prefixOperator.Operand;
                }

                if (rhs is PrefixUnaryExpressionSyntax prefixOperator2)
                {
                    rhs = prefixOperator2.Operand;
                }

                if (lhs is PostfixUnaryExpressionSyntax postfixOperator)
                {
                    lhs = postfixOperator.Operand;
                }

                if (rhs is PostfixUnaryExpressionSyntax postfixOperator2)
                {
                    rhs = postfixOperator2.Operand;
                }

                // Invocations are reduced to their callee only when both sides are calls, so a
                // call is never matched against a plain name here.
                if (lhs is InvocationExpressionSyntax leftInvocation && rhs is InvocationExpressionSyntax rightInvocation)
                {
                    lhs = leftInvocation.Expression;
                    rhs = rightInvocation.Expression;
                }

                // Only the rightmost member name is kept, so a.Count and b.Count both reduce to
                // Count and are not reported as different; the receivers are compared later.
                if (lhs is MemberAccessExpressionSyntax leftMemberAccess)
                {
                    lhs = leftMemberAccess.Name;
                }

                if (rhs is MemberAccessExpressionSyntax rightMemberAccess)
                {
                    rhs = rightMemberAccess.Name;
                }

                // arr[i] and arr[j] both reduce to arr, so indices never make names differ here.
                // For a.b[0], the element access is peeled first, leaving a member access that
                // yields no identifier.
                if (lhs is ElementAccessExpressionSyntax leftElementAccess)
                {
                    lhs = leftElementAccess.Expression;
                }

                if (rhs is ElementAccessExpressionSyntax rightElementAccess)
                {
                    rhs = rightElementAccess.Expression;
                }

                var leftIdentifier = default(SyntaxToken);
                var rightIdentifier = default(SyntaxToken);

                if (lhs is IdentifierNameSyntax leftIdent)
                {
                    leftIdentifier = leftIdent.Identifier;
                }
                else if (lhs is ParameterSyntax leftParam)
                {
                    leftIdentifier = leftParam.Identifier;
                }
                else if (lhs is VariableDeclaratorSyntax leftVarDecl)
                {
                    leftIdentifier = leftVarDecl.Identifier;
                }
                else if (lhs is SingleVariableDesignationSyntax lhs2)
                {
                    leftIdentifier = lhs2.Identifier;
                }

                if (rhs is IdentifierNameSyntax rightIdent)
                {
                    rightIdentifier = rightIdent.Identifier;
                }
                else if (rhs is ParameterSyntax rightParam)
                {
                    rightIdentifier = rightParam.Identifier;
                }
                else if (rhs is VariableDeclaratorSyntax rightVarDecl)
                {
                    rightIdentifier = rightVarDecl.Identifier;
                }
                else if (rhs is SingleVariableDesignationSyntax rhs2)
                {
                    rightIdentifier = rhs2.Identifier;
                }

                // If either side lacks an identifier, for example a literal or a lambda, nothing
                // is concluded and the result is false.
                if (leftIdentifier != default && rightIdentifier != default)
                {
                    // Ordinal comparison of the unescaped text: x++ against y reduces to x and y
                    // and returns true, so the caller answers false.
                    return !string.Equals(leftIdentifier.ValueText, rightIdentifier.ValueText);
                }

                return false;
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            static bool IsSenselessComparison(SyntaxNode lhs, SyntaxNode rhs) {
                var lhsSyntaxKind = lhs.Kind();
                var rhsSyntaxKind = rhs.Kind();

                // If either side has one of these kinds, the quick rejection is skipped entirely
                // and false is returned, so the pair goes on to the full comparison.
                if (
                    AreEq(SyntaxKind.ArrowExpressionClause)
                    || AreEq(SyntaxKind.ThrowExpression)
                    || AreEq(SyntaxKind.QueryExpression)
                    || AreEq(SyntaxKind.CaseSwitchLabel)
                    || AreEq(SyntaxKind.CasePatternSwitchLabel)
                    || AreEq(SyntaxKind.SwitchExpression)
                    || AreEq(SyntaxKind.CheckedExpression)
                    || AreEq(SyntaxKind.EqualsValueClause)
                    || AreEq(SyntaxKind.Argument)
                    || AreEq(SyntaxKind.ArgumentList)
                    || AreEq(SyntaxKind.IsPatternExpression)
                    || AreEq(SyntaxKind.ExplicitInterfaceSpecifier)
                    || AreEq(SyntaxKind.AnonymousMethodExpression)
                    || AreEq(SyntaxKind.ElseClause)
                    || AreEq(SyntaxKind.ParameterList)
                    || AreEq(SyntaxKind.VariableDeclaration)
                    || AreEq(SyntaxKind.ObjectCreationExpression)
                    || AreEq(SyntaxKind.DefaultExpression)
                    || AreEq(SyntaxKind.SimpleLambdaExpression)
                    || AreEq(SyntaxKind.ParenthesizedLambdaExpression)
                    || AreEq(SyntaxKind.ConditionalExpression)
                    || AreEq(SyntaxKind.ArrayType)
                    || AreEq(SyntaxKind.ArrayRankSpecifier)
                    || AreEq(SyntaxKind.OmittedArraySizeExpression)
                    || AreEq(SyntaxKind.RefType)
                    || AreEq(SyntaxKind.RefTypeExpression)
                    || AreEq(SyntaxKind.ArrayCreationExpression)
                    || AreEq(SyntaxKind.ImplicitArrayCreationExpression)
                    || AreEq(SyntaxKind.AwaitExpression)
                    || AreEq(SyntaxKind.CatchClause)
                    || AreEq(SyntaxKind.CatchFilterClause)
                    || AreEq(SyntaxKind.SwitchSection)
                    || AreEq(SyntaxKind.FinallyClause)
                    || AreEq(SyntaxKind.DefaultSwitchLabel)
                    || AreEq(SyntaxKind.RecursivePattern)
                    || AreEq(SyntaxKind.InterpolatedStringExpression)
                    || AreEq(SyntaxKind.WhenClause)
                    || AreEq(SyntaxKind.DiscardDesignation)
                    || AreEq(SyntaxKind.DiscardPattern)
                    || AreEq(SyntaxKind.ParenthesizedVariableDesignation)
                ) 
                {
                    return false;
                }

                var lhsIsThisOrBase = lhsSyntaxKind == SyntaxKind.ThisExpression || lhsSyntaxKind == SyntaxKind.BaseExpression;
                var rhsIsThisOrBase = rhsSyntaxKind == SyntaxKind.ThisExpression || rhsSyntaxKind == SyntaxKind.BaseExpression;
                // A this/base node paired with anything else, for example this against x, is
                // rejected.
                if (lhsIsThisOrBase != rhsIsThisOrBase)
                {
                    return true;
                }

                // An element access is rejected against any other kind except a conditional
                // access, so a[0] against a?[0] is still compared.
                if (OnlyOneIsExcept(SyntaxKind.ElementAccessExpression, SyntaxKind.ConditionalAccessExpression))
                {
                    return true;
                }

                if (OnlyOneIsExcept(SyntaxKind.InvocationExpression, SyntaxKind.ConditionalAccessExpression))
                {
                    return true;
                }

                // These checks reject a pair when exactly one side has the given kind; if both
                // sides have it, the comparison continues.
                if (OnlyOneIs(SyntaxKind.PredefinedType))
                {
                    return true;
                }

                if (OnlyOneIs(SyntaxKind.GenericName))
                {
                    return true;
                }
                
                if (OnlyOneIs(SyntaxKind.TypeOfExpression))
                {
                    return true;
                }

                // The type tests cover every derived kind, so a literal 1 against x, or a + b
                // against a, is rejected.
                if (ExactlyOne<InitializerExpressionSyntax>(lhs, rhs))
                {
                    return true;
                }

                if (ExactlyOne<BinaryExpressionSyntax>(lhs, rhs))
                {
                    return true;
                }

                if (ExactlyOne<LiteralExpressionSyntax>(lhs, rhs))
                {
                    return true;
                }

                if (ExactlyOne<AssignmentExpressionSyntax>(lhs, rhs))
                {
                    return true;
                }

                // A var keyword in a declaration parses as an identifier named var. It is rejected
                // so that it never matches a variable that happens to be named var.
                if ((lhs is IdentifierNameSyntax lhs2 && lhs2.Parent.IsKind(SyntaxKind.VariableDeclaration) &&
                        lhs2.Identifier.ValueText.Equals("var")) || rhs is IdentifierNameSyntax rhs2
                        && rhs2.Parent.IsKind(SyntaxKind.VariableDeclaration) && rhs2.Identifier.ValueText.Equals("var"))
                {
                    return true;
                }

                return false;
                #region Helpers

                [MethodImpl(MethodImplOptions.AggressiveInlining)]
                bool ExactlyOne<T>(SyntaxNode lhs, SyntaxNode rhs) 
                    where T : SyntaxNode
                {
                    return (lhs is T) != (rhs is T);
                }

                [MethodImpl(MethodImplOptions.AggressiveInlining)]
                bool AreEq(SyntaxKind target) 
                {
                    return lhsSyntaxKind == target || rhsSyntaxKind == target;
                }

                [MethodImpl(MethodImplOptions.AggressiveInlining)]
                bool OnlyOneIs(SyntaxKind target)
                {
                    return (lhsSyntaxKind == target) != (rhsSyntaxKind == target);
                }

                [MethodImpl(MethodImplOptions.AggressiveInlining)]
                bool OnlyOneIsExcept(SyntaxKind target, SyntaxKind tolerated)
                {
                    // Example: an invocation f() against x is rejected, but f() against x?.f() is
                    // tolerated.
                    return (lhsSyntaxKind == target && rhsSyntaxKind != target && rhsSyntaxKind != tolerated)
                        || (rhsSyntaxKind == target && lhsSyntaxKind != target && lhsSyntaxKind != tolerated);
                }

                #endregion
            }

            // Null is checked only after the identity shortcut above, so a single null side ends
            // here with false.
            if (val1 == null || val2 == null)
            {
                return false;
            }

            // Parentheses and the null-forgiving operator are always removed; cast, as and
            // element-access unwrapping are added only when the matching option is set.
            var unwrapOptions = WrappingExpressions.Parenthesize | WrappingExpressions.SuppressNullable;

            if (AreEqual(options, NodesComparrisonOptions.IgnoreCast))
            {
                unwrapOptions |= WrappingExpressions.Cast;
            }

            if (AreEqual(options, NodesComparrisonOptions.IgnoreCastAs))
            {
                unwrapOptions |= WrappingExpressions.CastAs;
            }

            if (AreEqual(options, NodesComparrisonOptions.IgnoreElementAccess))
            {
                unwrapOptions |= WrappingExpressions.ElementAccess;
            }

            // Nodes that are not expressions, such as declarators or parameters, are kept
            // unchanged.
            val1 = (val1 as ExpressionSyntax)?.RetrieveExpression(unwrapOptions) ?? val1;
            val2 = (val2 as ExpressionSyntax)?.RetrieveExpression(unwrapOptions) ?? val2;

            // thisVal1 and thisVal2 feed only the quick rejection checks; the cache key and every
            // later step keep using val1 and val2.
            var thisVal1 = val1.SkipParenthesizeCastAndAs();
            var thisVal2 = val2.SkipParenthesizeCastAndAs();

            if (IsSenselessComparison(thisVal1, thisVal2))
            {
                return false;
            }

            // Annotations change how nodes are matched, so with any annotation present the name
            // shortcut and the shared cache are both bypassed.
            if (!((val1Annotations != null && val1Annotations.Any()) 
                || (val2Annotations != null && val2Annotations.Any())))
            {
                if (AreNamesOfVarsDifferent(thisVal1, thisVal2))
                {
                    return false;
                }

                // A hit returns with fastCalculation still true. Early rejections above are never
                // written to the cache.
                var cachedValue = model.GetCachedAreNodesTheSameVariable(val1, val2, options);
                if (cachedValue != null)
                {
                    return cachedValue.Value;
                }
            }

            // From here on the answer needs peeling, recursion or symbol lookups.
            fastCalculation = false;
            var prevVal1 = val1;
            var prevVal2 = val2;

            // Logical-not is peeled before prefix and postfix operators, and each side is peeled
            // independently, so !flag can match flag.
            if (val1.IsKind(SyntaxKind.LogicalNotExpression) && AreEqual(options, NodesComparrisonOptions.IgnoreLogicalNot))
            {
                val1 = (val1 as PrefixUnaryExpressionSyntax).Operand;
            }

            if (val2.IsKind(SyntaxKind.LogicalNotExpression) && AreEqual(options, NodesComparrisonOptions.IgnoreLogicalNot))
            {
                val2 = (val2 as PrefixUnaryExpressionSyntax).Operand;
            }

            if (val1.IsPrefixOperation() && AreEqual(options, NodesComparrisonOptions.IgnorePrefix))
            {
                val1 = (val1 as PrefixUnaryExpressionSyntax).Operand;
            }

            if (val2.IsPrefixOperation() && AreEqual(options, NodesComparrisonOptions.IgnorePrefix))
            {
                val2 = (val2 as PrefixUnaryExpressionSyntax).Operand;
            }

            if (val1.IsPostfixOperation() && AreEqual(options, NodesComparrisonOptions.IgnorePostfix))
            {
                val1 = (val1 as PostfixUnaryExpressionSyntax).Operand;
            }

            if (val2.IsPostfixOperation() && AreEqual(options, NodesComparrisonOptions.IgnorePostfix))
            {
                val2 = (val2 as PostfixUnaryExpressionSyntax).Operand;
            }

            // If any wrapper was removed, the whole comparison restarts on the inner nodes, which
            // reruns the quick checks and the cache lookup on them.
            if (val1 != prevVal1 || val2 != prevVal2)
            {
                return AreNodesTheSameVariable(model, val1, val2, out fastCalculation, options, val1Annotations,
                    val2Annotations, appendResultToCache);
            }

            // A local on one side and a non-local on the other can never be the same variable.
            if (val1.IsLocal(model) != val2.IsLocal(model))
            {
                return AppendCache(false);
            }

            // Matches a declaration such as int x = 0 against a later use of x by symbol, in
            // either argument order.
            if (AreEqual(options, NodesComparrisonOptions.CompareIdentifierForVarDeclarator))
            {
                if (val1 is VariableDeclaratorSyntax && val2 is IdentifierNameSyntax)
                {
                    return AppendCache(IsOriginalDefinitionsEquals(model, val1 as VariableDeclaratorSyntax,
                        val2 as IdentifierNameSyntax));
                }

                if (val2 is VariableDeclaratorSyntax && val1 is IdentifierNameSyntax)
                {
                    return AppendCache(IsOriginalDefinitionsEquals(model, val2 as VariableDeclaratorSyntax,
                        val1 as IdentifierNameSyntax));
                }
            }

            var prefLeft = val1 as PrefixUnaryExpressionSyntax;
            var prefRight = val2 as PrefixUnaryExpressionSyntax;
            // Covers prefix operators that IsPrefixOperation does not report, such as a minus
            // sign. Both operators must match and the operands must be the same variable.
            if (prefLeft != null && prefRight != null && !(val1.IsPrefixOperation()) && !(val2.IsPrefixOperation()))
            {
                var operatorsEqual = prefLeft.OperatorToken.IsOperatorEqual(prefRight.OperatorToken);
                // The nested call uses default options for annotations and caching, so it caches
                // its own result, and this call's fastCalculation is not updated by it.
                return operatorsEqual && AreNodesTheSameVariable(model, prefLeft.Operand.SkipParenthesize(), prefRight.Operand.SkipParenthesize(), out var _, options);
            }
            else if (prefLeft != null || prefRight != null)
            {
                // Only one side is prefix unary, or a prefix operation was left unpeeled, so the
                // pair is treated as different.
                return AppendCache(false);
            }

            // Everything that survived the checks above is settled by the internal comparison, and
            // the result is cached unless appendResultToCache is false.
            return AppendCache(AreNodesTheSameVariable_Internal(model, val1, val2, options, val1Annotations, val2Annotations));
        }

        /// <summary>
        /// True when the identifier refers to the variable the declarator introduces, judged by the
        /// text of both symbols' original definitions.
        /// </summary>
        private static bool IsOriginalDefinitionsEquals(SemanticModelAdapter model,
            VariableDeclaratorSyntax? declarator, IdentifierNameSyntax? identifier)
        {
            if (declarator == null || identifier == null)
            {
                return false;
            }

            var identifierSymbol = model.GetSymbol(identifier);
            var symbol = model.GetSymbol(declarator);
            // A kind mismatch only decides the result when both symbols resolved; an unresolved
            // side falls through to the string comparison.
            if (identifierSymbol != null && symbol != null)
            {
                if (identifierSymbol.Kind != symbol.Kind)
                {
                    return false;
                }
            }

            // A use that appears before the declarator's position cannot refer to that local
            // unless IsCaptured reports it as captured.
            if (identifierSymbol != null && identifierSymbol.Kind == SymbolKind.Local
                && declarator.SpanStart > identifier.SpanStart
                && !IsCaptured(model, identifier, identifierSymbol))
            {
                return false;
            }

            // OriginalDefinition maps constructed generic symbols back to their definitions, so
            // different instantiations of the same member produce the same key.
            var leftVariable = SymbolNameCache.GetCachedSymbolString(symbol?.OriginalDefinition);
            var rightVariable = SymbolNameCache.GetCachedSymbolString(identifierSymbol?.OriginalDefinition);

            if (string.IsNullOrEmpty(leftVariable) || string.IsNullOrEmpty(rightVariable))
            {
                return false;
            }

            // An exact match of the two cached symbol strings decides the result.
            return leftVariable.Equals(rightVariable, StringComparison.InvariantCulture);
        }

        /// <summary>
        /// More permissive comparison function that intended to verify if given nodes are something similar
        /// </summary>
        public static bool CheckNodesSimilarity(SemanticModelAdapter model, SyntaxNode? val1, SyntaxNode? val2,
            NodesComparrisonOptions options = NodesComparrisonOptions.CompareByValueAlways)
        {
            // Null on either side is never similar, while the same instance always is.
            if (val1 == null || val2 == null)
            {
                return false;
            }
            if (ReferenceEquals(val1, val2))
            {
                return true;
            }
            // Nodes with equal constant values count as similar even when they name different
            // variables; otherwise the variable comparison decides.
            if (AreConstantNodesEqual(model, val1, val2, options))
            {
                return true;
            }
            return AreNodesTheSameVariable(model, val1, val2, options);
        }
    }
}
