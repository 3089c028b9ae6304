/*
 * Reports an object that is accessed first and only later checked for null, pointing at both
 * lines. Each visitor method finds one form of null check and asks the virtual-value tracker for
 * the last earlier access of the checked expression. The forms are ==/!= against null, ??, ?.,
 * Nullable HasValue, ReferenceEquals with a null argument, and IsNullOrEmpty/IsNullOrWhiteSpace.
 * AddError then filters by line order, distance and enclosing method, and drops a finding that
 * repeats an earlier one. If and switch handlers re-run the same checks on the else branch or the
 * whole switch after the node is visited. A stack of open try, catch and finally nodes decides
 * when a ?. dispose call is exempt.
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
    /// V3095 - The object was used before it was verified against null. Check lines: {0}, {1}.
    /// </summary>
    public class V3095CSharpRule : ISingleErrorCodeRule,
        IVisitBinaryExpressionRule,
        IVisitInvocationExpressionRule,
        IVisitMemberAccessExpressionRule,
        IVisitIfStatementRule,
        IVisitSwitchStatementRule,
        IVisitConditionalAccessExpressionRule,
        IVisitFinallyClauseRule,
        IVisitCatchClauseRule,
        IVisitTryStatementRule
    {
        public const string errorCode = "V3095";

        /// <summary>
        /// Default severity passed for direct findings. ReferenceEquals, IsNullOrEmpty and
        /// branch-derived findings pass 2 instead, and AddError also lowers to 2 when the checked
        /// and accessed nodes differ.
        /// </summary>
        private const uint defaultLevel = 1;

        public AnalyzerType AnalyzerType => AnalyzerType.CSharp;
        public string ErrorCode => errorCode;
        public uint Level => defaultLevel;
        /// <summary>
        /// Weakness-classification identifier attached to this rule's findings.
        /// </summary>
        public uint CWEId => 476;

        /// <summary>
        /// Returns the node where the tracked reference behind the expression was last accessed, or
        /// null when there is no expression. It also returns null when NullDerefRuleBase says the
        /// value is null-suppressed or tied to connected variables, which makes AddError report
        /// nothing.
        /// </summary>
        private SyntaxNode? GetLastAccessNode(SemanticModelAdapter model, VisitInfoContainer visitInfoContainer, ExpressionSyntax? expression)
        {
            if (expression is null)
                return null;

            var referenceVirtualValue = VirtualValuesUtils.GetReferenceVirtualValue(model, visitInfoContainer, expression, true);

            if (NullDerefRuleBase.CheckNullableSuppressedAndConnectedVariables(referenceVirtualValue, expression, referenceVirtualValue.LastAccessNode))
                return null;

            return referenceVirtualValue.LastAccessNode;
        }

        /// <summary>
        /// The walk starts at the parent, not at the node itself. It stops with false at the first
        /// node whose kind IsDeclaration accepts, so a catch or finally around the enclosing
        /// declaration does not count.
        /// </summary>
        private bool IsInsideCatchOrFinally(SyntaxNode node)
        {
            var parent = node.Parent;
            while (parent is not null)
            {
                var kind = parent.Kind();
                if (kind is SyntaxKind.CatchClause or SyntaxKind.FinallyClause)
                    return true;

                // Stop at declaration boundaries
                if (kind.IsDeclaration())
                    return false;

                parent = parent.Parent;
            }
            return false;
        }

        /// <summary>
        /// Unlike IsInsideCatchOrFinally, this walk includes the node itself. It returns the
        /// nearest anonymous method, lambda, local function or declaration-kind node. AddError
        /// compares the two results by reference.
        /// </summary>
        private SyntaxNode? GetContainingMethod(SyntaxNode node)
        {
            while (node is not null)
            {
                var kind = node.Kind();
                if (kind is SyntaxKind.AnonymousMethodExpression or SyntaxKind.SimpleLambdaExpression
                    or SyntaxKind.ParenthesizedLambdaExpression or SyntaxKind.LocalFunctionStatement
                    || kind.IsDeclaration())
                    return node;
                node = node.Parent;
            }
            return null;
        }

        /// <summary>
        /// Both nodes must be non-null; a null from either getter means there is nothing to report.
        /// Line numbers are taken after any trailing null-forgiving operator is stripped.
        /// </summary>
        private void AddError(SemanticModelAdapter model, SyntaxNode? expression, SyntaxNode? lastAccessNode, AnalysisResults results, uint level)
        {
            if (expression is null || lastAccessNode is null)
                return;

            expression = expression.SkipSuppressNullable();
            lastAccessNode = lastAccessNode.SkipSuppressNullable();

            var expressionLine = expression.GetLineNumber();
            var lastAccessLine = lastAccessNode.GetLineNumber();

            // An access on a later line than the check is not "used before verified". Equal lines
            // still pass, so x.Foo(x == null) can be reported.
            if (lastAccessLine > expressionLine)
                return;

            // Don't report accesses that are too far apart
            if (Math.Abs(expressionLine - lastAccessLine) > 100)
                return;

            // Don't cross method boundaries
            if (GetContainingMethod(expression) != GetContainingMethod(lastAccessNode))
                return;

            // An out-argument declaration creates the variable rather than dereferencing it, so no
            // finding is raised.
            if (lastAccessNode.IsVariableDeclaredAsOutArgument(model, out _))
                return;

            // When the check's expression and the access node are not judged equal by the tracker,
            // the pairing is less direct and the severity drops to 2.
            if (!VirtualValuesUtils.AreNodesEqual(model, expression, lastAccessNode))
                level = 2;

            // The locations are ordered access first, then check, and both lines go into the
            // messages.
            results.AppendError(
                this,
                [lastAccessNode, expression],
                string.Format(AnalyzerResources.V3095Message, lastAccessLine, expressionLine),
                string.Format(AnalyzerResources.V3095VerboseMessage, lastAccessNode.GetNormalizedText(), lastAccessLine, expressionLine),
                level
            );

            // The error just appended is the last entry. The loop compares it only with entries
            // added before it and stops when it reaches itself.
            var newError = results.ListErrorInfo.Last();
            bool isDuplicateError = false;

            // We remove the error if it already exists
            foreach (var item in results.ListErrorInfo)
            {
                if (item == newError)
                    break;

                if (item.FileName == newError.FileName &&
                    item.LineNumber == newError.LineNumber &&
                    item.ErrorCode == newError.ErrorCode)
                {
                    // Two entries count as duplicates when file, line and code match and their
                    // message text before "Check lines:" is equal. The differing line references
                    // after that marker are ignored.
                    var itemMessage = item.Message.Substring(0, item.Message.IndexOf("Check lines:"));
                    var lastItemMessage = newError.Message.Substring(0, newError.Message.IndexOf("Check lines:"));

                    if (itemMessage == lastItemMessage)
                        isDuplicateError = true;
                }
            }

            // Only the new entry is removed, so the first report for that line is the one kept.
            if (isDuplicateError)
                results.ListErrorInfo.RemoveAt(results.ListErrorInfo.Count - 1);
        }

        /// <summary>
        /// Handles ==, != and ??; other binary kinds are ignored. The getter decides which access
        /// node is paired with the checked operand, so callers can swap tracker lookup for
        /// branch-specific matching and choose the level.
        /// </summary>
        private void ProcessBinaryExpression(SemanticModelAdapter model, BinaryExpressionSyntax node, AnalysisResults results, Func<ExpressionSyntax, SyntaxNode?> lastAccessNodeGetter, uint level)
        {
            switch (node.Kind())
            {
                case SyntaxKind.NotEqualsExpression:
                case SyntaxKind.EqualsExpression:
                case SyntaxKind.CoalesceExpression:
                    // Checks inside catch or finally, and in for declarations or while / do-while
                    // conditions, are skipped entirely.
                    if (IsInsideCatchOrFinally(node))
                        return;

                    if (node.IsInsideForDeclaration() || node.IsInsideWhileCondition() || node.IsInsideDoWhileCondition())
                        return;

                    ExpressionSyntax? expression = null;
                    SyntaxNode? lastAccessNode = null;

                    // A null literal on the left means the right operand is the checked one. For
                    // example, null != obj checks obj.
                    if (node.Left.SkipSuppressNullable().IsKind(SyntaxKind.NullLiteralExpression))
                    {
                        expression = node.Right;
                        lastAccessNode = lastAccessNodeGetter(node.Right);
                    }
                    else if (node.Right.SkipSuppressNullable().IsKind(SyntaxKind.NullLiteralExpression))
                    {
                        expression = node.Left;
                        lastAccessNode = lastAccessNodeGetter(node.Left);
                    }
                    else if (node.IsKind(SyntaxKind.CoalesceExpression))
                    {
                        expression = node.Left;
                        lastAccessNode = lastAccessNodeGetter(node.Left);
                    }

                    AddError(model, expression, lastAccessNode, results, level);

                    break;
                default:
                    break;
            }
        }

        public void VisitBinaryExpression(SemanticModelAdapter model, VisitInfo visitInfo, BinaryExpressionSyntax node, AnalysisResults results)
        {
            ProcessBinaryExpression(model, node, results, nodeParam => GetLastAccessNode(model, visitInfo.ParentContainer, nodeParam), level: 1);
        }

        /// <summary>
        /// The local helpers decide whether the call after ?. is a zero-parameter method named
        /// Close or Dispose on a type that is, or implements, IDisposable. DisposeAsync on
        /// IAsyncDisposable also qualifies.
        /// </summary>
        public void VisitConditionalAccessExpression(SemanticModelAdapter model, VisitInfo visitInfo, ConditionalAccessExpressionSyntax node, AnalysisResults results)
        {
            bool IsDisposingCall()
            {
                if (!model.TryGetSymbol(node.WhenNotNull, out IMethodSymbol? currentMethodType))
                    return false;

                if (MethodsIsContainedInInterface(currentMethodType, typeof(IDisposable), 0, DisposeMethodNames))
                    return true;

                if (MethodsIsContainedInInterface(currentMethodType, typeof(IAsyncDisposable), 0, DisposeAsyncMethodNames))
                    return true;

                return false;
            }

            // All three conditions must hold. For example, Close() on a class implementing
            // IDisposable matches, but Dispose(bool) fails the parameter count.
            bool MethodsIsContainedInInterface(IMethodSymbol currentMethodType, Type interfaceType, uint argsCount, List<string> methodNames)
            {
                if (currentMethodType.Parameters.Length == argsCount &&
                    CorrespondsInterfaceType(currentMethodType.ContainingType, interfaceType) &&
                    methodNames.Contains(currentMethodType.Name))
                {
                    return true;
                }

                return false;
            }

            // A type equal to the interface matches, and so does any type that lists it among
            // AllInterfaces.
            bool CorrespondsInterfaceType(ITypeSymbol currentType, Type interfaceType)
            {
                if (currentType is null)
                    return false;

                if (currentType.AreTypesEqual(interfaceType))
                    return true;

                if (currentType.AllInterfaces.Any(@interface => @interface.AreTypesEqual(interfaceType)))
                    return true;

                return false;
            }

            var lastAccessNode = GetLastAccessNode(model, visitInfo.ParentContainer, node.Expression);

            // Inside an open try, catch or finally, a dispose call is exempt when the last access
            // lies outside the innermost such node. Contains tests whether that node is a
            // descendant.
            if (_jumpTargetNodes.Count > 0 && !_jumpTargetNodes.Peek().Contains(lastAccessNode) && IsDisposingCall())
                return;

            // Outside any open try, catch or finally, a dispose call is exempt when the last
            // access sits under a try statement. For example, obj.Write() in a try followed by
            // obj?.Dispose() after it is not reported.
            if (_jumpTargetNodes.Count == 0 && lastAccessNode.UpToKind(SyntaxKind.TryStatement) is not null && IsDisposingCall())
                return;

            AddError(model, node.Expression, lastAccessNode, results, level: 1);
        }

        /// <summary>
        /// Only a HasValue member on a Nullable is treated as a null check; the receiver expression
        /// is the checked value.
        /// </summary>
        private void ProcessMemberAccessExpression(SemanticModelAdapter model, MemberAccessExpressionSyntax node, AnalysisResults results, Func<ExpressionSyntax, SyntaxNode?> lastAccessNodeGetter, uint level)
        {
            if (model.IsNullableMember(node, "HasValue"))
            {
                AddError(model, node.Expression, lastAccessNodeGetter(node.Expression), results, level);
            }
        }

        public void VisitMemberAccessExpression(SemanticModelAdapter model, VisitInfo visitInfo, MemberAccessExpressionSyntax node, AnalysisResults results)
        {
            ProcessMemberAccessExpression(model, node, results, nodeParam => GetLastAccessNode(model, visitInfo.ParentContainer, nodeParam), level: 1);
        }

        /// <summary>
        /// Matches the call by name only, either ReferenceEquals(a, b) or x.ReferenceEquals(a, b),
        /// with exactly two arguments.
        /// </summary>
        private void ProcessReferenceEquals(SemanticModelAdapter model, InvocationExpressionSyntax node, AnalysisResults results, Func<ExpressionSyntax, SyntaxNode?> lastAccessNodeGetter)
        {
            if (IsInsideCatchOrFinally(node))
                return;

            if (node.IsInsideForDeclaration() || node.IsInsideWhileCondition() || node.IsInsideDoWhileCondition())
                return;

            // For a bare call the expression is the identifier itself. For a qualified call the
            // right-hand name of the member access is used instead.
            SimpleNameSyntax? identifierName = node.Expression as IdentifierNameSyntax;

            if (identifierName is null)
            {
                if (node.Expression is MemberAccessExpressionSyntax memberAccessExpression)
                    identifierName = memberAccessExpression.Name;
            }

            if (identifierName is not null)
            {
                if (identifierName.Identifier.Text == "ReferenceEquals")
                {
                    if (node.ArgumentList.Arguments.Count == 2)
                    {
                        ExpressionSyntax? expression = null;
                        SyntaxNode? lastAccessNode = null;

                        var firstArgExpr = node.ArgumentList.Arguments[0].Expression;
                        var secondArgExpr = node.ArgumentList.Arguments[1].Expression;

                        if (firstArgExpr.SkipSuppressNullable().IsKind(SyntaxKind.NullLiteralExpression))
                        {
                            expression = secondArgExpr;
                            lastAccessNode = lastAccessNodeGetter(secondArgExpr);
                        }

                        // Both ifs are tested in order. When both arguments are null literals, the
                        // first argument wins, though its getter result is just the last access of
                        // a null literal.
                        if (secondArgExpr.SkipSuppressNullable().IsKind(SyntaxKind.NullLiteralExpression))
                        {
                            expression = firstArgExpr;
                            lastAccessNode = lastAccessNodeGetter(firstArgExpr);
                        }

                        AddError(model, expression, lastAccessNode, results, level: 2);
                    }
                }
            }
        }

        /// <summary>
        /// Matches by method name only, so any IsNullOrEmpty or IsNullOrWhiteSpace reached through
        /// member access is treated as a null check.
        /// </summary>
        private void ProcessIsNullOrEmptyOrWhiteSpace(SemanticModelAdapter model, InvocationExpressionSyntax node, AnalysisResults results, Func<ExpressionSyntax, SyntaxNode?> lastAccessNodeGetter)
        {
            if (IsInsideCatchOrFinally(node))
                return;

            if (node.IsInsideForDeclaration() || node.IsInsideWhileCondition() || node.IsInsideDoWhileCondition())
                return;

            if (node.Expression is MemberAccessExpressionSyntax memberAccessExpression)
            {
                if (memberAccessExpression.Name.Identifier.Text == "IsNullOrEmpty"
                    || memberAccessExpression.Name.Identifier.Text == "IsNullOrWhiteSpace")
                {
                    ExpressionSyntax? expression = null;

                    // With no arguments the receiver is checked, as in s.IsNullOrEmpty(). With one
                    // argument that argument is checked, as in string.IsNullOrEmpty(s). With more
                    // arguments expression stays null.
                    if (node.ArgumentList.Arguments.Count == 0)
                        expression = memberAccessExpression.Expression;

                    if (node.ArgumentList.Arguments.Count == 1)
                        expression = node.ArgumentList.Arguments.First().Expression;

                    var lastAccessNode = lastAccessNodeGetter(expression);

                    AddError(model, expression, lastAccessNode, results, level: 2);
                }
            }
        }

        /// <summary>
        /// Both matchers run on every invocation; each returns without effect when the call is not
        /// its kind.
        /// </summary>
        public void VisitInvocationExpression(SemanticModelAdapter model, VisitInfo visitInfo, InvocationExpressionSyntax node, AnalysisResults results)
        {
            ProcessReferenceEquals(model, node, results, nodeParam => GetLastAccessNode(model, visitInfo.ParentContainer, nodeParam));

            ProcessIsNullOrEmptyOrWhiteSpace(model, node, results, nodeParam => GetLastAccessNode(model, visitInfo.ParentContainer, nodeParam));
        }

        /// <summary>
        /// Open try statements, catch clauses and finally clauses, innermost on top. Each Visit
        /// method pushes one, and AfterVisitJumpTarget pops one when that node's visit ends.
        /// </summary>
        private Stack<SyntaxNode> _jumpTargetNodes = new Stack<SyntaxNode>();

        private List<string> DisposeMethodNames = new List<string> { "Close", "Dispose" };
        private List<string> DisposeAsyncMethodNames = new List<string> { "DisposeAsync" };

        /// <summary>
        /// Collects tracked reference variables for the whole node. For each variable whose last
        /// access satisfies the branch predicate, it re-runs every null-check matcher over
        /// branchNode at level 2. Its getter accepts only expressions equal to that variable's last
        /// access node.
        /// </summary>
        private void ProcessBranches(
            SemanticModelAdapter model,
            VisitInfo visitInfo,
            SyntaxNode node,
            AnalysisResults results,
            SyntaxNode branchNode,
            Func<SyntaxNode, bool> getIsLastAccessNodeInsideBranch)
        {
            var virtualValuesFinder = new VirtualValuesFinder(model, visitInfo.ParentContainer);
            var virtualValuesContainer = virtualValuesFinder.GetVirtualValuesContainer(node);

            foreach (var referenceVariable in virtualValuesContainer.ReferenceVariables)
            {
                if (referenceVariable.Value.LastAccessNode != null && getIsLastAccessNodeInsideBranch(referenceVariable.Value.LastAccessNode))
                {
                    // This getter replaces the tracker lookup. An operand in branchNode yields the
                    // variable's last access only if the two are judged equal, so checks on other
                    // variables in the branch report nothing.
                    Func<ExpressionSyntax, SyntaxNode?> lastAccessNodeGetter = (nodeParam) =>
                    {
                        if (!VirtualValuesUtils.AreNodesEqual(model, nodeParam, referenceVariable.Value.LastAccessNode))
                            return null;

                        return referenceVariable.Value.LastAccessNode;
                    };

                    // Each variable triggers a full scan of branchNode. Two variables matching the
                    // same check can append the same error twice, which AddError's duplicate
                    // filter then removes.
                    foreach (var binOperator in branchNode.DescendantNodesAndSelf().OfType<BinaryExpressionSyntax>())
                    {
                        ProcessBinaryExpression(model, binOperator, results, lastAccessNodeGetter, level: 2);
                    }

                    foreach (var memberAccess in branchNode.DescendantNodesAndSelf().OfType<MemberAccessExpressionSyntax>())
                    {
                        ProcessMemberAccessExpression(model, memberAccess, results, lastAccessNodeGetter, level: 2);
                    }

                    foreach (var invocationOperator in branchNode.DescendantNodesAndSelf().OfType<InvocationExpressionSyntax>())
                    {
                        ProcessReferenceEquals(model, invocationOperator, results, lastAccessNodeGetter);
                        ProcessIsNullOrEmptyOrWhiteSpace(model, invocationOperator, results, lastAccessNodeGetter);
                    }

                    foreach (var conditionalAccess in branchNode.DescendantNodesAndSelf().OfType<ConditionalAccessExpressionSyntax>())
                    {
                        // A ?. on the variable inside the branch counts as a check, with no
                        // dispose exemption here.
                        var lastAccessNode = lastAccessNodeGetter(conditionalAccess.Expression);
                        if (lastAccessNode != null)
                            AddError(model, conditionalAccess.Expression, lastAccessNode, results, level: 2);
                    }
                }
            }
        }

        public void VisitIfStatement(SemanticModelAdapter model, VisitInfo visitInfo, IfStatementSyntax node, AnalysisResults results)
        {
            // Work is deferred to after the if statement is visited, when the tracked values for
            // the whole statement are available.
            visitInfo.AfterNodeVisit += IfStatement_AfterBlockVisit;
        }

        private void IfStatement_AfterBlockVisit(object? sender, AfterBlockVisitEventArgs e)
        {
            var model = e.Model;
            var node = (IfStatementSyntax)e.Node;
            var visitInfo = e.VisitInfo;
            var results = e.Results;

            // Without an else branch there is no second branch to compare against the then branch.
            if (node.Else == null || node.Else.Statement == null)
                return;

            // True when the access node is, or lies under, the then statement. Checks are then
            // searched only in the else statement, so an access in the then branch pairs with a
            // later check in the else.
            Func<SyntaxNode, bool> getIsLastAccessNodeInsideBranch = (lastAccessNode) =>
            {
                for (var lastAccessNodeParent = lastAccessNode; lastAccessNodeParent != null; lastAccessNodeParent = lastAccessNodeParent.Parent)
                {
                    if (lastAccessNodeParent == node.Statement)
                        return true;
                }

                return false;
            };

            ProcessBranches(model, visitInfo, node, results, node.Else.Statement, getIsLastAccessNodeInsideBranch);
        }

        public void VisitSwitchStatement(SemanticModelAdapter model, VisitInfo visitInfo, SwitchStatementSyntax node, AnalysisResults results)
        {
            // As with if statements, the work runs once the switch has been visited.
            visitInfo.AfterNodeVisit += SwitchStatement_AfterBlockVisit;
        }

        private void SwitchStatement_AfterBlockVisit(object? sender, AfterBlockVisitEventArgs e)
        {
            var model = e.Model;
            var node = (SwitchStatementSyntax)e.Node;
            var visitInfo = e.VisitInfo;
            var results = e.Results;

            // Any access anywhere inside the switch qualifies, and the whole switch is scanned for
            // checks. Accesses and checks in different sections, or in the same one, can therefore
            // be paired.
            Func<SyntaxNode, bool> getIsLastAccessNodeInsideBranch = (lastAccessNode) =>
            {
                for (var lastAccessNodeParent = lastAccessNode; lastAccessNodeParent != null; lastAccessNodeParent = lastAccessNodeParent.Parent)
                {
                    if (lastAccessNodeParent == node)
                        return true;
                }

                return false;
            };

            ProcessBranches(model, visitInfo, node, results, node, getIsLastAccessNodeInsideBranch);
        }

        public void VisitTryStatement(SemanticModelAdapter model, VisitInfo visitInfo, TryStatementSyntax node, AnalysisResults results)
        {
            // A try statement becomes the innermost jump target until its visit ends.
            _jumpTargetNodes.Push(node);
            visitInfo.AfterNodeVisit += AfterVisitJumpTarget;
        }

        public void VisitFinallyClause(SemanticModelAdapter model, VisitInfo visitInfo, FinallyClauseSyntax node, AnalysisResults results)
        {
            // Finally and catch clauses are pushed separately, so inside a catch the top of the
            // stack is the catch, not its try.
            _jumpTargetNodes.Push(node);
            visitInfo.AfterNodeVisit += AfterVisitJumpTarget;
        }

        public void VisitCatchClause(SemanticModelAdapter model, VisitInfo visitInfo, CatchClauseSyntax node, AnalysisResults results)
        {
            _jumpTargetNodes.Push(node);
            visitInfo.AfterNodeVisit += AfterVisitJumpTarget;
        }

        private void AfterVisitJumpTarget(object? sender, AfterBlockVisitEventArgs e)
        {
            // Pops without checking which node is on top. It relies on each push above subscribing
            // exactly one matching handler.
            _jumpTargetNodes.Pop();
        }
    }
}
