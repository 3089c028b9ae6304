/*
 * Reports possible null dereferences under code V3080 by two routes that share the TargetNodes
 * list of already reported nodes. The virtual-value route asks the data-flow layer whether a
 * receiver, an indexed expression, a foreach collection, a callee, or an argument that the callee
 * dereferences may hold null, and reports it when the value is set and null or possibly null. The
 * boolean route takes each condition built from &&, ||, & and |, enumerates every true/false
 * combination of their operands, replays each combination with V3080Walker in evaluation order,
 * and reports an expression accessed after that same combination established it as null. Each
 * visitor method sends its node to one or both routes, and a method declaration visit clears
 * TargetNodes, so duplicate suppression reaches only the nodes visited since then.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.CommonTypes;
using BelraVex.ObmeRix.Core.VirtualValues;
using BelraVex.ObmeRix.Rules.Base;
using EvbenorReportsLibrary.AnalyzerReport.Enums;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
    /// <summary>
    /// One instance keeps TargetNodes across visitor calls, so findings from different visit
    /// methods within one method declaration are deduplicated against each other.
    /// </summary>
    public class V3080CSharpRule :
        ISingleErrorCodeRule,
        IVisitMemberAccessExpressionRule,
        IVisitElementAccessExpressionRule,
        IVisitInvocationExpressionRule,
        IVisitReturnStatementRule,
        IVisitLocalDeclarationStatementRule,
        IVisitAssignmentExpressionRule,
        IVisitConditionalAccessExpressionRule,
        IVisitConditionalExpressionRule,
        IVisitIfStatementRule,
        IVisitForStatementRule,
        IVisitForEachStatementRule,
        IVisitWhileStatementRule,
        IVisitDoStatementRule,
        IVisitSimpleLambdaExpressionRule,
        IVisitParenthesizedLambdaExpressionRule,
        IVisitWhereClauseRule,
        IVisitForEachVariableStatementRule,
        IVisitMethodDeclarationRule,
        IVisitObjectCreationExpressionRule,
        IVisitImplicitObjectCreationExpressionRule
    {
        /// <summary>
        /// Exposed through ErrorCode and used as the code of every finding this rule appends.
        /// </summary>
        public const string errorCode = "V3080";

        /// <inheritdoc />
        public AnalyzerType AnalyzerType => AnalyzerType.CSharpStandard;

        /// <inheritdoc />
        public string ErrorCode => errorCode;

        /// <inheritdoc />
        public uint Level => defaultLevel;

        /// <inheritdoc />
        public uint CWEId => 476;

        /// <summary>
        /// Base severity, used for a value known to be null; a value that is only possibly null
        /// gets Level + 1 = 2, and a null literal passed to a parameter the callee dereferences
        /// gets 3.
        /// </summary>
        private const uint defaultLevel = 1;

        /// <summary>
        /// Nodes already reported, checked by reference and by same-variable matching before each
        /// new finding; VisitMethodDeclaration empties it.
        /// </summary>
        private List<SyntaxNode> TargetNodes { get; } = new();

        #region class ExpressionIndexPair

        /// <summary>
        /// One operand of a logical or bitwise operator paired with a 0/1 digit; the list of pairs
        /// forms a binary counter whose digits give the true/false assumption for each operand.
        /// </summary>
        private class ExpressionIndexPair
        {
            /// <summary>
            /// Kept only so Equals can compare expressions by value through the semantic model.
            /// </summary>
            private SemanticModelAdapter Model { get; set; }
            public ExpressionSyntax Expression { get; private set; }
            /// <summary>
            /// 0 means the operand is assumed false and 1 that it is assumed true; IncrementIndexes
            /// keeps it within 0..1.
            /// </summary>
            public int Index { get; private set; }

            public ExpressionIndexPair(SemanticModelAdapter model,
                ExpressionSyntax expression, int index)
            {
                Model = model;
                Expression = expression;
                Index = index;
            }

            #region Equals, GetHashCode, ==, !=

            /// <summary>
            /// Two pairs are equal when their expressions compare equal by value; Index takes no
            /// part in equality.
            /// </summary>
            public override bool Equals(object obj)
            {
                ExpressionIndexPair o = obj as ExpressionIndexPair;
                // Reached for null or an object of another type, where ReferenceEquals with a
                // non-null this yields false.
                if (o is null)
                    return ReferenceEquals(this, obj);

                return SyntaxNodeUtils.CompareExpressions(
                    Model, Expression, o.Expression,
                    SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways);
            }

            /// <summary>
            /// Every instance hashes alike, so any hashed lookup of pairs falls through to Equals.
            /// </summary>
            public override int GetHashCode()
            {
                // just mocking, don't use hashes
                return 0;
            }

            /// <summary>
            /// Routes through Equals so comparison is by expression value rather than by reference.
            /// </summary>
            public static bool operator ==(ExpressionIndexPair a, ExpressionIndexPair b)
            {
                // With a null left side the result is true only when the right side is null too,
                // avoiding a call on null.
                if (a is null)
                    return a is null == b is null;

                return a.Equals(b);
            }

            public static bool operator !=(ExpressionIndexPair a, ExpressionIndexPair b)
            {
                if (a is null)
                    return !(a is null == b is null);

                return !a.Equals(b);
            }

            #endregion

            /// <summary>
            /// Adds one to the counter with the first pair as the lowest digit and returns false
            /// once every digit has wrapped to 0. For two pairs the digits run [0,0] → [1,0] →
            /// [0,1] → [1,1] → [0,0], so the caller's loop body runs 4 times, that is 2^n times for
            /// n pairs.
            /// </summary>
            public static bool IncrementIndexes(List<ExpressionIndexPair> indexes)
            {
                for (int i = 0; i < indexes.Count; ++i)
                {
                    indexes[i].Index++;

                    // No carry needed: the digit went from 0 to 1, so a new combination exists.
                    if (indexes[i].Index < 2)
                        return true;

                    // The digit overflowed from 1 to 2; reset it and carry into the next pair.
                    indexes[i].Index = 0;
                }

                // Every digit carried out, so all combinations have been produced; an empty list
                // also ends here at once.
                return false;
            }
        }

        #endregion

        #region class V3080Walker

        /// <summary>
        /// Replays one boolean expression under one fixed set of operand values, recording which
        /// expressions the assumptions make null or not null and which null expressions are then
        /// accessed. A new walker is made for each combination, so its lists start empty each time.
        /// </summary>
        private class V3080Walker : CSharpSyntaxWalker
        {
            /// <summary>
            /// Greater than zero while walking an operand that short-circuit evaluation would skip
            /// under the current assumptions.
            /// </summary>
            private int ShortCircuitExpressionNesting { get; set; }
            private SemanticModelAdapter Model { get; set; }
            private VisitInfoContainer Container { get; set; }
            /// <summary>
            /// Owned by the caller and mutated here: contradictory assumptions are flipped and
            /// operator results recomputed, so the caller builds a fresh dictionary for each
            /// combination.
            /// </summary>
            private Dictionary<ExpressionSyntax, bool> Values { get; set; }
            /// <summary>
            /// Links an outer expression to the inner one its assumption was pushed into; Item3 is
            /// true for a logical not, meaning the inner value is the negation.
            /// </summary>
            private List<Tuple<ExpressionSyntax, ExpressionSyntax, bool>> PromotedExpressions { get; set; } = new(4);
            /// <summary>
            /// Expressions the current assumptions make null, such as x when x == null is assumed
            /// true.
            /// </summary>
            public List<ExpressionSyntax> NullExpressions { get; private set; } = new(4);
            /// <summary>
            /// Expressions the current assumptions make not null; used to detect contradictory
            /// assumptions.
            /// </summary>
            public List<ExpressionSyntax> NotNullExpressions { get; private set; } = new(4);
            /// <summary>
            /// Expressions dereferenced after being recorded in NullExpressions and outside any
            /// skipped short-circuit operand.
            /// </summary>
            public List<ExpressionSyntax> AccessExpressions { get; private set; } = new(4);

            public V3080Walker(SemanticModelAdapter model, VisitInfoContainer container,
                Dictionary<ExpressionSyntax, bool> values)
                : base(SyntaxWalkerDepth.Node)
            {
                Model = model;
                Container = container;
                Values = values;
            }

            /// <summary>
            /// Records an access only when the expression was already recorded as null at this
            /// point of the walk; because the walk follows evaluation order, x.Length == 0 || x ==
            /// null does not pair the access with the later check.
            /// </summary>
            private void AddAccessExpression(ExpressionSyntax expression)
            {
                // An operand skipped by short-circuiting is never evaluated, so its accesses
                // cannot fail under these assumptions.
                if (ShortCircuitExpressionNesting > 0)
                    return;

                bool found = false;
                foreach (var node in NullExpressions)
                    if (SyntaxNodeUtils.CompareExpressions(
                        Model, node, expression,
                        SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways))
                    {
                        found = true;
                    }

                if (!found)
                    return;

                AccessExpressions.Add(expression);
            }

            private void ProcessReferenceEquals(InvocationExpressionSyntax node)
            {
                // Only calls that are themselves enumerated operands carry an assumed value; any
                // other call is left alone.
                if (!Values.ContainsKey(node))
                    return;

                // ReferenceEquals(a, b) has an identifier as its callee and
                // object.ReferenceEquals(a, b) a member access; both reduce to the simple name,
                // which is matched by text.
                SimpleNameSyntax methodName = node.Expression as IdentifierNameSyntax;
                if (methodName == null)
                {
                    MemberAccessExpressionSyntax memberAccess = node.Expression as MemberAccessExpressionSyntax;
                    if (memberAccess != null)
                    {
                        methodName = memberAccess.Name;
                    }
                }

                if (methodName is not null)
                {
                    if (methodName.Identifier.Text == "ReferenceEquals")
                    {
                        // Exactly two arguments are needed so that one side can be a null literal
                        // and the other the tested expression.
                        if (node.ArgumentList.Arguments.Count == 2)
                        {
                            var arg1expression = node.ArgumentList.Arguments[0].Expression;
                            var arg2expression = node.ArgumentList.Arguments[1].Expression;

                            // Assumed true means the argument compared with null is null, unless
                            // it is already known not null, in which case the assumption is
                            // contradictory and the call's value is flipped to false.
                            if (Values[node])
                            {
                                if (arg1expression.IsKind(SyntaxKind.NullLiteralExpression))
                                {
                                    if (CheckInNotNullExpressions(arg2expression))
                                    {
                                        Values[node] = !Values[node];
                                    }
                                    else
                                    {
                                        NullExpressions.Add(arg2expression);
                                    }
                                }

                                if (arg2expression.IsKind(SyntaxKind.NullLiteralExpression))
                                {
                                    if (CheckInNotNullExpressions(arg1expression))
                                    {
                                        Values[node] = !Values[node];
                                    }
                                    else
                                    {
                                        NullExpressions.Add(arg1expression);
                                    }
                                }
                            }

                            // This reads the value as possibly flipped above, so a corrected
                            // contradiction is then handled as the false case.
                            if (!Values[node])
                            {
                                if (arg1expression.IsKind(SyntaxKind.NullLiteralExpression))
                                {
                                    if (CheckInNullExpressions(arg2expression))
                                    {
                                        Values[node] = !Values[node];
                                    }
                                    else
                                    {
                                        NotNullExpressions.Add(arg2expression);
                                    }
                                }

                                if (arg2expression.IsKind(SyntaxKind.NullLiteralExpression))
                                {
                                    if (CheckInNullExpressions(arg1expression))
                                    {
                                        Values[node] = !Values[node];
                                    }
                                    else
                                    {
                                        NotNullExpressions.Add(arg1expression);
                                    }
                                }
                            }

                            // Propagates the call's possibly flipped value back to enclosing
                            // parentheses and logical nots.
                            UnrollPromotedExpressions();
                        }
                    }
                }
            }

            private void ProcessIsNullOrEmpty(InvocationExpressionSyntax node)
            {
                if (!Values.ContainsKey(node))
                    return;

                if (node.Expression is MemberAccessExpressionSyntax memberAccessExpression)
                {
                    // Both the instance form s.IsNullOrEmpty() and the static form
                    // string.IsNullOrEmpty(s) are matched by the member name alone.
                    if (memberAccessExpression.Name.Identifier.Text is
                        "IsNullOrEmpty" or "IsNullOrWhiteSpace")
                    {
                        ExpressionSyntax valueExpression = null;
                        // No arguments means the receiver is the tested value, as in
                        // s.IsNullOrEmpty(); one argument means the argument is, as in
                        // string.IsNullOrEmpty(s). Other counts leave the value null and nothing
                        // is recorded.
                        if (node.ArgumentList.Arguments.Count == 0)
                            valueExpression = memberAccessExpression.Expression;
                        if (node.ArgumentList.Arguments.Count == 1)
                            valueExpression = node.ArgumentList.Arguments.First().Expression;

                        if (valueExpression != null)
                        {
                            // A true result treats the value as null even though an empty or blank
                            // string also satisfies the test.
                            if (Values[node])
                            {
                                if (CheckInNotNullExpressions(valueExpression))
                                {
                                    Values[node] = !Values[node];
                                }
                                else
                                {
                                    NullExpressions.Add(valueExpression);
                                }
                            }

                            if (!Values[node])
                            {
                                if (CheckInNullExpressions(valueExpression))
                                {
                                    Values[node] = !Values[node];
                                }
                                else
                                {
                                    NotNullExpressions.Add(valueExpression);
                                }
                            }

                            UnrollPromotedExpressions();
                        }
                    }
                }
            }

            /// <summary>
            /// A member access dereferences its receiver, so the receiver is offered to
            /// AddAccessExpression, except when the receiver's symbol is static, as with a type
            /// name, or TypeUtils.IsNullableMemberOrExtensionMethod holds.
            /// </summary>
            public override void VisitMemberAccessExpression(MemberAccessExpressionSyntax node)
            {
                var symbol = Model.GetSymbol(node.Expression);
                bool isStatic = symbol is not null && symbol.IsStatic;

                var isNullableMemberOrExtensionMethod = TypeUtils.IsNullableMemberOrExtensionMethod(Model, node);

                if (!isStatic && !isNullableMemberOrExtensionMethod)
                {
                    // IsNullOrEmpty and IsNullOrWhiteSpace on a receiver are handled as null tests
                    // by ProcessIsNullOrEmpty, so they are not counted as dereferencing it.
                    if (node.Name.Identifier.Text != "IsNullOrEmpty")
                    {
                        if (node.Name.Identifier.Text != "IsNullOrWhiteSpace")
                        {
                            AddAccessExpression(node.Expression);
                        }
                    }
                }

                base.VisitMemberAccessExpression(node);
            }

            /// <summary>
            /// Indexing dereferences the indexed expression, so arr in arr[i] is a candidate
            /// access.
            /// </summary>
            public override void VisitElementAccessExpression(ElementAccessExpressionSyntax node)
            {
                AddAccessExpression(node.Expression);
                base.VisitElementAccessExpression(node);
            }

            public override void VisitInvocationExpression(InvocationExpressionSyntax node)
            {
                // Null facts established by the call itself are recorded before its callee and
                // children are visited.
                ProcessReferenceEquals(node);
                ProcessIsNullOrEmpty(node);

                // For x.M() this is the member access x.M, whose receiver x is also recorded later
                // by VisitMemberAccessExpression; the whole callee matches only when it was itself
                // established null, as with a delegate field invoked after a null check.
                AddAccessExpression(node.Expression);

                base.VisitInvocationExpression(node);
            }

            /// <summary>
            /// The base method is not called, so nothing inside an argument is walked and accesses
            /// there are never recorded.
            /// </summary>
            public override void VisitArgument(ArgumentSyntax node)
            {
                // A ref or out argument may be reassigned by the callee, so its expression stops
                // counting as null: in x == null && TryGet(out x) && x.Length > 0 nothing is
                // reported.
                if (node.RefOrOutKeyword.IsKindEqual(SyntaxKind.RefKeyword, SyntaxKind.OutKeyword))
                {
                    List<ExpressionSyntax> toRemove = new();
                    foreach (var item in NullExpressions)
                    {
                        if (SyntaxNodeUtils.CompareExpressions(
                            Model, item, node.Expression,
                            SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways))
                        {
                            toRemove.Add(item);
                        }
                    }

                    foreach (var item in toRemove)
                        NullExpressions.Remove(item);
                }
            }

            public override void VisitParenthesizedExpression(ParenthesizedExpressionSyntax node)
            {
                // The assumption for (x == null) is pushed down to x == null so that the
                // comparison sees it, and the link is recorded so that a later flip can be pulled
                // back out.
                if (Values.ContainsKey(node))
                {
                    Values[node.Expression] = Values[node];
                    PromotedExpressions.Add(Tuple.Create<ExpressionSyntax, ExpressionSyntax, bool>(node, node.Expression, false));
                }

                base.VisitParenthesizedExpression(node);
            }

            public override void VisitPrefixUnaryExpression(PrefixUnaryExpressionSyntax node)
            {
                // For !(expr) the operand gets the inverted assumption, and the link is marked as
                // negating.
                if (node.IsKind(SyntaxKind.LogicalNotExpression) && Values.ContainsKey(node))
                {
                    Values[node.Operand] = !Values[node];
                    PromotedExpressions.Add(Tuple.Create<ExpressionSyntax, ExpressionSyntax, bool>(node, node.Operand, true));
                }

                base.VisitPrefixUnaryExpression(node);
            }

            /// <summary>
            /// Membership test by value, so two separate occurrences of x count as the same
            /// expression.
            /// </summary>
            private bool CheckInNullExpressions(ExpressionSyntax expression)
            {
                foreach (var node in NullExpressions)
                    if (SyntaxNodeUtils.CompareExpressions(
                        Model, node, expression,
                        SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways))
                    {
                        return true;
                    }
                return false;
            }

            /// <summary>
            /// Same value-based test against NotNullExpressions.
            /// </summary>
            private bool CheckInNotNullExpressions(ExpressionSyntax expression)
            {
                foreach (var node in NotNullExpressions)
                    if (SyntaxNodeUtils.CompareExpressions(
                        Model, node, expression,
                        SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways))
                    {
                        return true;
                    }
                return false;
            }

            /// <summary>
            /// Turns an assumed result of a comparison with null into a fact about the compared
            /// expression; a comparison with no null literal on either side leaves both facts
            /// unchanged.
            /// </summary>
            private void AddOrRemoveNullExpressions(BinaryExpressionSyntax node)
            {
                if (!Values.ContainsKey(node))
                    return;

                // x == null assumed true and x != null assumed false both mean x is null.
                if ((node.IsKind(SyntaxKind.EqualsExpression) && Values[node]) ||
                    (node.IsKind(SyntaxKind.NotEqualsExpression)) && !Values[node])
                {
                    ExpressionSyntax nullExpression = null;
                    if (node.Left.IsKind(SyntaxKind.NullLiteralExpression))
                        nullExpression = node.Right;
                    if (node.Right.IsKind(SyntaxKind.NullLiteralExpression))
                        nullExpression = node.Left;

                    if (nullExpression != null)
                    {
                        if (CheckInNotNullExpressions(nullExpression))
                        {
                            // x is already known not null, so the assumption cannot hold together
                            // with earlier ones; the comparison's value is flipped to the one
                            // consistent with the earlier facts.
                            Values[node] = !Values[node];
                        }
                        else
                        {
                            NullExpressions.Add(nullExpression);
                        }
                    }
                }

                // x == null assumed false and x != null assumed true both mean x is not null; this
                // test reads the value possibly flipped by the block above.
                if ((node.IsKind(SyntaxKind.EqualsExpression) && !Values[node]) ||
                    (node.IsKind(SyntaxKind.NotEqualsExpression)) && Values[node])
                {
                    ExpressionSyntax notNullExpression = null;
                    if (node.Left.IsKind(SyntaxKind.NullLiteralExpression))
                        notNullExpression = node.Right;
                    if (node.Right.IsKind(SyntaxKind.NullLiteralExpression))
                        notNullExpression = node.Left;

                    if (notNullExpression != null)
                    {
                        if (CheckInNullExpressions(notNullExpression))
                        {
                            Values[node] = !Values[node];
                            return;
                        }
                        else
                        {
                            NotNullExpressions.Add(notNullExpression);
                        }
                    }
                }
            }

            /// <summary>
            /// Recomputes each outer expression from the inner one it was pushed into. For !(x ==
            /// null) the links are recorded outer first, so walking the list backwards sets the
            /// parentheses from the comparison and then the not from the parentheses.
            /// </summary>
            private void UnrollPromotedExpressions()
            {
                for (int i = PromotedExpressions.Count - 1; i >= 0; --i)
                {
                    var outsideExpression = PromotedExpressions[i].Item1;
                    var insideExpression = PromotedExpressions[i].Item2;
                    var isEquals = PromotedExpressions[i].Item3;
                    Values[outsideExpression] = isEquals ? !Values[insideExpression] : Values[insideExpression];
                }
            }

            /// <summary>
            /// Visits the comparison itself, then the left operand, then the right, matching C#
            /// evaluation order so that null facts from the left side are in place before accesses
            /// on the right are recorded. For x == null &amp;&amp; x.Length &gt; 0 with the
            /// comparison assumed true, x becomes null, the right side is evaluated, and x is
            /// recorded as an access.
            /// </summary>
            public override void VisitBinaryExpression(BinaryExpressionSyntax node)
            {
                AddOrRemoveNullExpressions(node);

                node.Left.Accept(this);

                // The right side is skipped when a || has a true left side or a && has a false
                // left side; bitwise & and | never set this, since they always evaluate both
                // sides.
                bool check = false;
                if (node.IsKind(SyntaxKind.LogicalOrExpression) && Values[node.Left])
                {
                    check = true;
                }
                else if (node.IsKind(SyntaxKind.LogicalAndExpression) && !Values[node.Left])
                {
                    check = true;
                }

                if (check)
                    ShortCircuitExpressionNesting++;

                node.Right.Accept(this);

                if (check)
                    ShortCircuitExpressionNesting--;

                // The left or right value may have been flipped by a contradiction, so logical
                // operators take their result from the operands; bitwise operators keep their
                // assumed value.
                if (node.IsKind(SyntaxKind.LogicalOrExpression))
                {
                    Values[node] = Values[node.Left] | Values[node.Right];
                }
                else if (node.IsKind(SyntaxKind.LogicalAndExpression))
                {
                    Values[node] = Values[node.Left] & Values[node.Right];
                }

                // Carries the recomputed result out through any parentheses or logical nots around
                // this operator.
                UnrollPromotedExpressions();
            }

            public override void VisitConditionalExpression(ConditionalExpressionSyntax node)
            {
                // don't know which branch is executed, just skip
            }

        }

        #endregion

        /// <summary>
        /// Reports expression when the data-flow layer gives it a set value that is null or
        /// possibly null at this point. It stays silent for code marked as unit-test code,
        /// annotation cases CheckSpecificPotentialNullAnnotations accepts, null-suppressed values,
        /// nodes already reported, expressions inside expression trees, and cases vetoed by
        /// NullDerefRuleBase.
        /// </summary>
        private void ApplyRuleV3080ByVirtualValues(
            SemanticModelAdapter model, VisitInfoContainer container,
            ExpressionSyntax expression, AnalysisResults results)
        {
            if (expression.IsInsideUnitTestMarked(model))
                return;

            // True when the dereferenced expression is a call, such as GetUser(id) in
            // GetUser(id).Name, which selects the message naming the call instead of the message
            // with the expression text.
            var targetIsLocalMethod = model.GetSymbol(expression)?.Kind == SymbolKind.Method &&
                expression is InvocationExpressionSyntax;

            var virtualValue = VirtualValuesUtils.GetReferenceVirtualValue(
                model,
                container,
                expression,
                considerConditionals: true);

            if (CheckSpecificPotentialNullAnnotations(virtualValue))
                return;

            // TargetNodes.Contains matches only this exact node; the same variable at another site
            // is handled by the match just below.
            if (virtualValue.State == VirtualState.Set &&
                virtualValue.IsNullOrPotentialNull &&
                !virtualValue.IsNullSuppressedValue() && !TargetNodes.Contains(expression) &&
                !IsLinqExpression(model, expression))
            {
                // Finds an earlier finding on the same variable, comparing by value and ignoring
                // casts.
                bool hasMatchingTargetSyntaxNode =
                    TargetNodes.Any(target =>
                        SyntaxNodeUtils.AreNodesTheSameVariable(model,
                            target, expression,
                            SyntaxNodeUtils.NodesComparrisonOptions.CompareByExpressionValue |
                            SyntaxNodeUtils.NodesComparrisonOptions.CompareEnumsByValue |
                            SyntaxNodeUtils.NodesComparrisonOptions.CompareConstByValue |
                            SyntaxNodeUtils.NodesComparrisonOptions.CompareLiteralByValue |
                            SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueRest |
                            SyntaxNodeUtils.NodesComparrisonOptions.IgnoreCast));

                // A value only possibly null (IsNull unknown) is reported once per variable; a
                // value known to be null is reported at every site.
                if (virtualValue.IsNull is null && hasMatchingTargetSyntaxNode)
                {
                    return;
                }

                if (NullDerefRuleBase.CheckConnectedVariablesException(virtualValue, expression, true))
                    return;

                string message;
                string verboseMessage;
                if (targetIsLocalMethod)
                {
                    var invocation = (InvocationExpressionSyntax)expression;
                    var invocationExpressionName =
                        (invocation.Expression as MemberAccessExpressionSyntax)?.Name.GetNormalizedText()
                        ?? invocation.Expression.GetNormalizedText();
                    // Renders the call with "(...)" when it has any argument and "()" otherwise,
                    // so repo.Find(id) becomes Find(...) and Load() stays Load().
                    var invocationFormatter =
                        $"({(invocation.ArgumentList?.Arguments.Any() ?? false ? "..." : string.Empty)})";
                    var invocationText = $"{invocationExpressionName}{invocationFormatter}";

                    verboseMessage = message = string.Format(AnalyzerResources.V3080MessageInvocation, invocationText);
                }
                else
                {
                    message = AnalyzerResources.V3080Message;
                    verboseMessage = string.Format(AnalyzerResources.V3080VerboseMessage,
                        expression.GetNormalizedText());
                }

                // A value known to be null gets Level (1); a value only possibly null gets Level +
                // 1 (2).
                uint level = virtualValue.IsNull == true ? Level : (Level + 1);
                results.AppendError(this, expression, message, verboseMessage, level, default, "",
                    new[] { "SEC-NULL" });

                // Recorded so later checks on this node or the same variable can be suppressed.
                TargetNodes.Add(expression);
            }
        }

        /// <summary>
        /// Finds expressions that a boolean condition itself both establishes as null and then
        /// dereferences, by trying every true/false combination of the operator operands. Example:
        /// x == null &amp;&amp; x.Length &gt; 0 has operands x == null and x.Length &gt; 0, giving
        /// 4 combinations; in the one where x == null is true, the right side is evaluated and x is
        /// reported.
        /// </summary>
        private void ApplyRuleV3080ByAnalyzingExpression(SemanticModelAdapter model, VisitInfoContainer container,
            ExpressionSyntax expression, AnalysisResults results)
        {
            // A return without a value and similar empty positions arrive here as null.
            if (expression is null)
                return;

            // Only expressions whose type is bool can carry the null tests this analysis reads.
            var typeSymbol = model.GetTypeSymbol(expression);
            if (typeSymbol is null || typeSymbol.SpecialType != SpecialType.System_Boolean)
                return;

            // Cheap prefilter: the expression needs a null literal or an identifier whose text
            // contains "Null", such as IsNullOrEmpty, before any combination is tried.
            if (!expression.DescendantNodes().Where(item => item.IsKind(SyntaxKind.NullLiteralExpression)).Any() &&
                !expression.DescendantNodes().OfType<IdentifierNameSyntax>().Where(item => item.Identifier.Text.Contains("Null")).Any())
            {
                return;
            }

            // Without a member access, element access or invocation nothing could be dereferenced,
            // so no combination can produce a finding.
            if (!expression.DescendantNodes().Where(item =>
                                item.IsKind(SyntaxKind.SimpleMemberAccessExpression) ||
                                item.IsKind(SyntaxKind.ElementAccessExpression) ||
                                item.IsKind(SyntaxKind.InvocationExpression))
                                .Any())
            {
                return;
            }

            // Includes the expression itself, so a top-level && is enumerated as well as nested
            // ones.
            List<BinaryExpressionSyntax> binaryExpressions =
                expression.DescendantNodesAndSelf().Where(item =>
                                item.IsKind(SyntaxKind.LogicalAndExpression) ||
                                item.IsKind(SyntaxKind.LogicalOrExpression) ||
                                item.IsKind(SyntaxKind.BitwiseAndExpression) ||
                                item.IsKind(SyntaxKind.BitwiseOrExpression))
                                .OfType<BinaryExpressionSyntax>()
                                .ToList();

            // Zero operators leave nothing to enumerate; more than 8 would mean over 16 operands
            // and more than 2^16 = 65536 walker runs.
            if (binaryExpressions.Count == 0 || binaryExpressions.Count > 8)
                return;

            // Each operator contributes its two operands; a nested operator is also the operand of
            // its parent, so it receives an assumed value that the walker later recomputes from
            // its own operands.
            List<ExpressionSyntax> uniqueExpressions = new List<ExpressionSyntax>(binaryExpressions.Count * 2);
            foreach (var expr in binaryExpressions)
            {
                uniqueExpressions.Add(expr.Left);
                uniqueExpressions.Add(expr.Right);
            }

            List<ExpressionSyntax> notNullExpressions = new();

            // All digits start at 0, so the first combination assumes every operand false.
            List<ExpressionIndexPair> indexes = new(uniqueExpressions.Count);
            foreach (var expr in uniqueExpressions)
            {
                indexes.Add(new ExpressionIndexPair(model, expr, 0));
            }

            do
            {
                // A fresh dictionary per combination, since the walker flips and overwrites
                // entries in it.
                Dictionary<ExpressionSyntax, bool> newValues = new(uniqueExpressions.Count);
                foreach (var pair in indexes)
                {
                    // Digit 1 means the operand is assumed true for this run.
                    newValues.Add(pair.Expression, pair.Index != 0);
                }

                // Visiting the whole expression lets the walker follow evaluation order across
                // every operand.
                V3080Walker walker = new(model, container, newValues);
                walker.Visit(expression);
                // An access is collected when it matches, by value, an expression the same run
                // established as null; one combination is enough, and notNullExpressions keeps
                // each matching expression only once.
                foreach (var nullExpression in walker.NullExpressions)
                    foreach (var accessExpression in walker.AccessExpressions)
                        if (SyntaxNodeUtils.CompareExpressions(
                            model, nullExpression, accessExpression,
                            SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways))
                        {
                            bool found = false;
                            foreach (var item in notNullExpressions)
                            {
                                if (SyntaxNodeUtils.CompareExpressions(
                                    model, accessExpression, item,
                                    SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways))
                                {
                                    found = true;
                                }
                            }

                            if (!found)
                            {
                                notNullExpressions.Add(accessExpression);
                            }
                        }
            }
            while (ExpressionIndexPair.IncrementIndexes(indexes));

            // The collected expressions are the ones to report, at the default level, skipping
            // nodes already reported and those inside expression trees.
            foreach (ExpressionSyntax expr in notNullExpressions)
            {
                if (TargetNodes.Contains(expr))
                    continue;

                if (IsLinqExpression(model, expr))
                    continue;

                results.AppendError(this, expr,
                    AnalyzerResources.V3080Message,
                    string.Format(AnalyzerResources.V3080VerboseMessage, expr.GetNormalizedText()),
                    default,
                    default,
                    "",
                    new[] { "SEC-NULL" });

                TargetNodes.Add(expr);
            }
        }

        /// <summary>
        /// Decides whether expression sits in code that is compiled to an expression tree rather
        /// than executed. The first assignment, variable declarator or argument met while climbing
        /// the parents decides the answer, as in Expression&lt;Func&lt;User, bool&gt;&gt; e = u
        /// =&gt; u.Name == null.
        /// </summary>
        private static bool IsLinqExpression(
            SemanticModelAdapter model,
            ExpressionSyntax expression)
        {
            for (var currentNode = (SyntaxNode)expression; currentNode is not null; currentNode = currentNode.Parent)
            {
                // The assigned-to type, such as Expression<T>, has System.Linq.Expressions as its
                // containing namespace when the lambda becomes an expression tree.
                if (currentNode is AssignmentExpressionSyntax assignment)
                    return model.GetTypeSymbol(assignment.Left)
                               ?.ContainingNamespace?.GetCachedSymbolString() == "System.Linq.Expressions";
                // Same test on the declared variable's type.
                if (currentNode is VariableDeclaratorSyntax variableDeclarator)
                    return model.GetTypeSymbol(variableDeclarator)?.ContainingNamespace?.GetCachedSymbolString() == "System.Linq.Expressions";

                // The inner loop starts at the argument and climbs to the nearest invocation;
                // object creations and other call forms are passed over.
                if (currentNode is ArgumentSyntax)
                {
                    // in case it is a Lambda argument, loop to passed method, check method argument type
                    while (currentNode is not null)
                    {
                        if (currentNode is InvocationExpressionSyntax method)
                        {
                            // When the call does not resolve to a symbol, climbing continues to
                            // the next enclosing invocation.
                            var methodSymbol = model.GetSymbol(method);

                            if (methodSymbol is not null)
                            {
                                var isLinqExpression = false;
                                // Only source declarations are read; a method from a referenced
                                // assembly has no declaring syntax references, so it yields false.
                                foreach (var reference in methodSymbol.DeclaringSyntaxReferences)
                                    if (reference.GetSyntax() is BaseMethodDeclarationSyntax methodDeclaration &&
                                        methodDeclaration.ParameterList is not null)
                                    {
                                        foreach (var parameter in methodDeclaration.ParameterList.Parameters)
                                        {
                                            isLinqExpression = model.GetTypeSymbol(parameter)?.ContainingNamespace?.GetCachedSymbolString() == "System.Linq.Expressions";
                                        }
                                    }

                                return isLinqExpression;
                            }
                        }

                        currentNode = currentNode.Parent;
                    }

                    // No enclosing invocation resolved, so the argument is not treated as part of
                    // an expression tree.
                    return false;
                }
            }

            return false;
        }

        /// <summary>
        /// Reports a receiver that may be null when one of its members is accessed, after filtering
        /// out accesses that do not dereference the receiver at this site.
        /// </summary>
        public void VisitMemberAccessExpression(
            SemanticModelAdapter model, VisitInfo visitInfo,
            MemberAccessExpressionSyntax node, AnalysisResults results)
        {
            var symbol = model.GetSymbol(node.Expression);
            bool isStatic = symbol is not null && symbol.IsStatic;

            // A static receiver, such as a type name in Console.WriteLine, is never null.
            if (isStatic)
                return;

            // Members for which TypeUtils.IsNullableMember holds are skipped.
            if (TypeUtils.IsNullableMember(model, node))
                return;

            // An extension call on a possibly null receiver passes it as an argument rather than
            // dereferencing it here.
            if (NullDerefRuleBase.IsExtension(model, visitInfo, node, out ReferenceVirtualValue extensionValue))
                return;

            // When the access is not taken as an extension, the value produced by IsExtension can
            // still carry an annotation that suppresses the finding.
            if (CheckSpecificPotentialNullAnnotations(extensionValue))
                return;

            ApplyRuleV3080ByVirtualValues(model, visitInfo.ParentContainer, node.Expression, results);
        }

        /// <summary>
        /// Returns true when the value's origin means it should not be reported; a null value
        /// returns false, leaving the decision to the caller.
        /// </summary>
        private bool CheckSpecificPotentialNullAnnotations(ReferenceVirtualValue virtualValue)
        {
            if (virtualValue == null)
                return false;

            // Values whose origin is a default null value are not reported.
            if (virtualValue.ContainsAnnotation(OriginType.DefaultNullValue))
            {
                return true;
            }

            var asCast = virtualValue.FindAnnotation(OriginType.AsCast);
            if (asCast != null)
            {
                if (asCast.ValueAtSite is ReferenceVirtualValue referenceVirtualValue)
                {
                    // After an as cast, the finding stands only when the value at the cast site
                    // was itself null or possibly null with a state other than NullUnknown; a cast
                    // on a source that was not already possibly null is not reported.
                    if (!(referenceVirtualValue.IsNullOrPotentialNull &&
                        referenceVirtualValue.State != VirtualState.NullUnknown))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// The indexed expression, arr in arr[i], is checked through virtual values.
        /// </summary>
        public void VisitElementAccessExpression(SemanticModelAdapter model, VisitInfo visitInfo,
            ElementAccessExpressionSyntax node, AnalysisResults results)
        {
            ApplyRuleV3080ByVirtualValues(model, visitInfo.ParentContainer, node.Expression, results);
        }

        public void VisitObjectCreationExpression(
            SemanticModelAdapter model, VisitInfo visitInfo,
            ObjectCreationExpressionSyntax objectCreation, AnalysisResults results)
        {
            ProcessObjectCreationExpression(model, visitInfo, objectCreation, results);
        }

        /// <summary>
        /// Both explicit and target-typed object creations pass their arguments to the constructor,
        /// so they reuse the call-argument check.
        /// </summary>
        private void ProcessObjectCreationExpression(SemanticModelAdapter model, VisitInfo visitInfo, BaseObjectCreationExpressionSyntax objectCreation, AnalysisResults results)
        {
            if (objectCreation.IsInsideUnitTestMarked(model))
                return;

            // new T { ... } without parentheses has no argument list, and so has nothing to check.
            if (objectCreation.ArgumentList is not null)
            {
                CheckInvocationArguments(model, results, visitInfo,
                    objectCreation.ArgumentList.Arguments.Select(arg => arg.Expression).ToList(), objectCreation);
            }
        }

        public void VisitImplicitObjectCreationExpression(
            SemanticModelAdapter model, VisitInfo visitInfo,
            ImplicitObjectCreationExpressionSyntax node, AnalysisResults results)
        {
            ProcessObjectCreationExpression(model, visitInfo, node, results);
        }

        /// <summary>
        /// Checks the arguments against the callee's dereferences, the callee expression itself,
        /// and each argument as a boolean condition.
        /// </summary>
        public void VisitInvocationExpression(
            SemanticModelAdapter model, VisitInfo visitInfo,
            InvocationExpressionSyntax invocation, AnalysisResults results)
        {
            // Only the argument check is gated here; ApplyRuleV3080ByVirtualValues makes its own
            // unit-test check.
            if (!invocation.IsInsideUnitTestMarked(model))
            {
                if (invocation.ArgumentList is not null)
                {
                    CheckInvocationArguments(model, results, visitInfo,
                        invocation.ArgumentList.Arguments.Select(arg => arg.Expression).ToList(), invocation);
                }
            }

            // The callee expression is checked through virtual values, which covers invoking a
            // delegate variable such as handler().
            ApplyRuleV3080ByVirtualValues(model, visitInfo.ParentContainer, invocation.Expression, results);

            // An argument such as Check(x == null && x.Ok) is analyzed as a condition; non-boolean
            // arguments are dropped by the type check inside.
            foreach (var arg in invocation.ArgumentList.Arguments)
            {
                ApplyRuleV3080ByAnalyzingExpression(model, visitInfo.ParentContainer, arg.Expression, results);
            }
        }

        /// <summary>
        /// Reports arguments that may be null where the target's body dereferences the matching
        /// parameter. isProperty is true when a property assignment's value is checked as if passed
        /// to the setter, which changes only the message text.
        /// </summary>
        private void CheckInvocationArguments(SemanticModelAdapter model, AnalysisResults results,
            VisitInfo visitInfo, List<ExpressionSyntax> arguments, ExpressionSyntax invocation,
            bool isProperty = false)
        {
            // Incremented before use, so the first argument is numbered 1 in the ordinal shown in
            // messages.
            int argumentIndex = 0;
            if (arguments.Count == 0)
                return;

            // One virtual-value container is built per call site and shared by all its arguments.
            var container = VirtualValuesFinder.Create(model, visitInfo, invocation)
                .GetVirtualValuesContainer(invocation);

            foreach (ExpressionSyntax argument in arguments)
            {
                argumentIndex++;

                // A cast is looked through, so (object)x is judged by the symbol of x.
                ExpressionSyntax checkedExpression = argument is CastExpressionSyntax castExpression
                    ? castExpression.Expression
                    : argument;

                var argumentSymbol = model.GetSymbol(checkedExpression);

                var isMethod = argumentSymbol != null && argumentSymbol.Kind == SymbolKind.Method;

                // A non-literal argument whose symbol is static and not a method, such as a static
                // field or a type name, is skipped.
                if (!argument.IsLiteral() && (!isMethod && argumentSymbol is { IsStatic: true }))
                    continue;

                // Only the first reference-typed value is used; with none, virtualValue stays null
                // and the state check below fails.
                var virtualValue = VirtualValuesUtils.GetAnnotatedValuesFromArgument(model, container, invocation,
                    argument, visitInfo.ParentContainer.Walker.TimeoutAndGlobalCancellationToken)
                    .OfType<ReferenceVirtualValue>().FirstOrDefault();

                if (NullDerefRuleBase.CheckConnectedVariablesException(virtualValue, argument, true))
                    continue;

                if (CheckSpecificPotentialNullAnnotations(virtualValue))
                    continue;

                if (virtualValue?.State == VirtualState.Set && virtualValue.IsNullOrPotentialNull)
                {
                    // A dereference event recorded for this argument means the target dereferences
                    // what was passed; without it nothing is reported, even for a null literal.
                    var derefAnnotation = virtualValue.FindAnnotation(UtilizationEventType.Dereference, argument);

                    if (derefAnnotation is not null)
                    {
                        // Reported unless the value at the dereference site is a reference value
                        // marked as null-suppressed.
                        if (derefAnnotation.ValueAtSite is not ReferenceVirtualValue referenceValue ||
                            !referenceValue.IsNullSuppressedValue())
                        {
                            // Skips arguments matching, as the same variable, a node already
                            // reported, ignoring casts.
                            bool hasMatchingTargetSyntaxNode =
                                TargetNodes.Any(target =>
                                    SyntaxNodeUtils.AreNodesTheSameVariable(model, target, argument,
                                        SyntaxNodeUtils.NodesComparrisonOptions.CompareByExpressionValue |
                                        SyntaxNodeUtils.NodesComparrisonOptions.CompareEnumsByValue |
                                        SyntaxNodeUtils.NodesComparrisonOptions.CompareConstByValue |
                                        SyntaxNodeUtils.NodesComparrisonOptions.CompareLiteralByValue |
                                        SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueRest |
                                        SyntaxNodeUtils.NodesComparrisonOptions.IgnoreCast));

                            if (!hasMatchingTargetSyntaxNode)
                            {
                                // A null literal gets 3; otherwise a value known to be null gets
                                // Level (1) and a value only possibly null gets Level + 1 (2).
                                uint level = (argument.Kind()) == SyntaxKind.NullLiteralExpression ? 3 :
                                    virtualValue.IsNull == true ? Level : (Level + 1);

                                // Null literals are kept out of TargetNodes, so a reported literal
                                // never suppresses a later finding through the match above.
                                if (argument.Kind() != SyntaxKind.NullLiteralExpression)
                                    TargetNodes.Add(argument);

                                // Three message forms: a property assignment, an argument that is
                                // itself a call whose return value is passed, and any other
                                // argument.
                                var message = isProperty
                                        ? string.Format(AnalyzerResources.V3080MessageInsideProp, argument.GetNormalizedText())
                                        : argument.Kind() == SyntaxKind.InvocationExpression
                                            ? string.Format(AnalyzerResources.V3080InsideMethodReturnValue,
                                                EnvironmentUtils.GetOrdinal((ulong)argumentIndex))
                                            : string.Format(AnalyzerResources.V3080MessageInsideMethod,
                                                EnvironmentUtils.GetOrdinal((ulong)argumentIndex));

                                var verboseMessage = isProperty
                                        ? string.Format(AnalyzerResources.V3080MessageInsidePropVerbose, argument.GetNormalizedText(),
                                            derefAnnotation.Site.GetNormalizedText())
                                        : argument.Kind() == SyntaxKind.InvocationExpression
                                            ? string.Format(AnalyzerResources.V3080InsideMethodReturnValueVerbose,
                                                EnvironmentUtils.GetOrdinal((ulong)argumentIndex),
                                                argument.GetNormalizedText(), derefAnnotation.Site.GetNormalizedText())
                                            : string.Format(AnalyzerResources.V3080MessageInsideMethodVerbose,
                                                EnvironmentUtils.GetOrdinal((ulong)argumentIndex),
                                                argument.GetNormalizedText(), derefAnnotation.Site.GetNormalizedText());

                                // The finding points at both the argument and the dereference site
                                // inside the target.
                                var locations = AnalysisResults.GetPositionsOfNodes(argument, derefAnnotation);

                                results.AppendError(
                                        this,
                                        locations,
                                        message,
                                        verboseMessage,
                                        level,
                                        securityTags: new[] { "SEC-NULL" });
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// return x == null &amp;&amp; x.Ok; is analyzed as a condition; a bare return passes null
        /// and is ignored.
        /// </summary>
        public void VisitReturnStatement(
            SemanticModelAdapter model, VisitInfo visitInfo,
            ReturnStatementSyntax node, AnalysisResults results)
        {
            ApplyRuleV3080ByAnalyzingExpression(model, visitInfo.ParentContainer, node.Expression, results);
        }

        /// <summary>
        /// Each declarator with an initializer is analyzed separately; in bool a = x == null ||
        /// x.Ok, b; only a is checked.
        /// </summary>
        public void VisitLocalDeclarationStatement(
            SemanticModelAdapter model, VisitInfo visitInfo,
            LocalDeclarationStatementSyntax node, AnalysisResults results)
        {
            foreach (var variable in node.Declaration.Variables)
            {
                var initializer = variable.Initializer;
                if (initializer is not null)
                {
                    ApplyRuleV3080ByAnalyzingExpression(model, visitInfo.ParentContainer, initializer.Value, results);
                }
            }
        }

        /// <summary>
        /// Analyzes the assigned value as a condition, and treats assignment to a property declared
        /// in source as a one-argument setter call, so obj.Name = null is reported when the setter
        /// dereferences value.
        /// </summary>
        public void VisitAssignmentExpression(
            SemanticModelAdapter model, VisitInfo visitInfo,
            AssignmentExpressionSyntax node, AnalysisResults results)
        {
            ApplyRuleV3080ByAnalyzingExpression(model, visitInfo.ParentContainer, node.Right, results);

            var assignment = node;

            var target = model.GetSymbol(assignment.Left);
            // A property without declaring syntax references, such as one from a referenced
            // assembly, is not checked as a setter.
            if (target is not null && target.Kind == SymbolKind.Property &&
                target.DeclaringSyntaxReferences.Any())
            {
                this.CheckInvocationArguments(
                    model, results, visitInfo,
                    new List<ExpressionSyntax>() { assignment.Right }, assignment, isProperty: true);
            }
        }

        /// <summary>
        /// Only the receiver to the left of ?. is analyzed as a condition.
        /// </summary>
        public void VisitConditionalAccessExpression(
            SemanticModelAdapter model, VisitInfo visitInfo,
            ConditionalAccessExpressionSyntax node, AnalysisResults results)
        {
            ApplyRuleV3080ByAnalyzingExpression(model, visitInfo.ParentContainer, node.Expression, results);
        }

        /// <summary>
        /// The condition and both branches may each be boolean expressions; non-boolean parts are
        /// dropped by the type check.
        /// </summary>
        public void VisitConditionalExpression(
            SemanticModelAdapter model, VisitInfo visitInfo,
            ConditionalExpressionSyntax node, AnalysisResults results)
        {
            ApplyRuleV3080ByAnalyzingExpression(model, visitInfo.ParentContainer, node.Condition, results);
            ApplyRuleV3080ByAnalyzingExpression(model, visitInfo.ParentContainer, node.WhenTrue, results);
            ApplyRuleV3080ByAnalyzingExpression(model, visitInfo.ParentContainer, node.WhenFalse, results);
        }

        /// <summary>
        /// Loop and if conditions are the usual place for tests like x == null &amp;&amp; x.Count
        /// &gt; 0.
        /// </summary>
        public void VisitIfStatement(
            SemanticModelAdapter model, VisitInfo visitInfo,
            IfStatementSyntax node, AnalysisResults results)
        {
            ApplyRuleV3080ByAnalyzingExpression(model, visitInfo.ParentContainer, node.Condition, results);
        }

        public void VisitForStatement(
            SemanticModelAdapter model, VisitInfo visitInfo,
            ForStatementSyntax node, AnalysisResults results)
        {
            ApplyRuleV3080ByAnalyzingExpression(model, visitInfo.ParentContainer, node.Condition, results);
        }

        /// <summary>
        /// Enumerating a null collection throws, so the foreach expression is checked through
        /// virtual values.
        /// </summary>
        public void VisitForEachStatement(
            SemanticModelAdapter model, VisitInfo visitInfo,
            ForEachStatementSyntax node, AnalysisResults results)
        {
            // For foreach (var i in a?.Items) the checked expression is the one
            // GetWhenNotNullSkippingConditionalAccess returns instead of the whole conditional
            // access.
            if (node.Expression is ConditionalAccessExpressionSyntax conditionalAccess)
            {
                var whenNotNull = conditionalAccess.GetWhenNotNullSkippingConditionalAccess();
                ApplyRuleV3080ByVirtualValues(model, visitInfo.ParentContainer, whenNotNull, results);
            }
            else
            {
                ApplyRuleV3080ByVirtualValues(model, visitInfo.ParentContainer, node.Expression, results);
            }
        }

        /// <summary>
        /// Deconstructing foreach, such as foreach (var (k, v) in pairs), enumerates its collection
        /// the same way.
        /// </summary>
        public void VisitForEachVariableStatement(
            SemanticModelAdapter model, VisitInfo visitInfo,
            ForEachVariableStatementSyntax node, AnalysisResults results)
        {
            ApplyRuleV3080ByVirtualValues(model, visitInfo.ParentContainer, node.Expression, results);
        }

        public void VisitWhileStatement(
            SemanticModelAdapter model, VisitInfo visitInfo,
            WhileStatementSyntax node, AnalysisResults results)
        {
            ApplyRuleV3080ByAnalyzingExpression(model, visitInfo.ParentContainer, node.Condition, results);
        }

        public void VisitDoStatement(
            SemanticModelAdapter model, VisitInfo visitInfo,
            DoStatementSyntax node, AnalysisResults results)
        {
            ApplyRuleV3080ByAnalyzingExpression(model, visitInfo.ParentContainer, node.Condition, results);
        }

        /// <summary>
        /// Only expression-bodied lambdas are analyzed; a block body fails the as cast and is
        /// skipped.
        /// </summary>
        public void VisitSimpleLambdaExpression(
            SemanticModelAdapter model, VisitInfo visitInfo,
            SimpleLambdaExpressionSyntax node, AnalysisResults results)
        {
            var expression = node.Body as ExpressionSyntax;
            if (expression is not null)
            {
                ApplyRuleV3080ByAnalyzingExpression(model, visitInfo.ParentContainer, expression, results);
            }
        }

        /// <summary>
        /// Same handling for lambdas with a parenthesized parameter list.
        /// </summary>
        public void VisitParenthesizedLambdaExpression(
            SemanticModelAdapter model, VisitInfo visitInfo,
            ParenthesizedLambdaExpressionSyntax node, AnalysisResults results)
        {
            var expression = node.Body as ExpressionSyntax;
            if (expression is not null)
            {
                ApplyRuleV3080ByAnalyzingExpression(model, visitInfo.ParentContainer, expression, results);
            }
        }

        /// <summary>
        /// The condition of a query where clause is analyzed like any other boolean condition.
        /// </summary>
        public void VisitWhereClause(
            SemanticModelAdapter model, VisitInfo visitInfo,
            WhereClauseSyntax node, AnalysisResults results)
        {
            ApplyRuleV3080ByAnalyzingExpression(model, visitInfo.ParentContainer, node.Condition, results);
        }

        /// <summary>
        /// Empties TargetNodes so findings in one method neither suppress nor are suppressed by
        /// those in another.
        /// </summary>
        public void VisitMethodDeclaration(
            SemanticModelAdapter model, VisitInfo visitInfo,
            MethodDeclarationSyntax node, AnalysisResults results)
        {
            TargetNodes.Clear();
        }
    }
}
