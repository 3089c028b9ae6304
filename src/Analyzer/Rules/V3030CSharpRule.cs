/*
 * Reports an `if` statement, or a block `else`, whose first or second nested statement is another
 * `if` that repeats part of the outer condition. Both visitor entry points go through
 * ApplyRuleV3030, which resets the shared `level` field, runs the check, and appends one error
 * holding the repeated expression and the outer `if`. The check finds the outer and nested `if`,
 * pairs equal subexpressions of their conditions, and then drops the case if anything between the
 * two checks could change those values. The `level` field is lowered when cross-thread-dependent
 * properties were skipped or the whole conditions differ.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Annotations;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Core.VirtualValues;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using EvbenorReportsLibrary.AnalyzerReport.Enums;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
    /// <inheritdoc cref="IVisitIfStatementRule"/>
    /// <inheritdoc cref="IVisitElseClauseRule"/>
    /// <inheritdoc cref="ISingleErrorCodeRule"/>
    public class V3030CSharpRule : ISingleErrorCodeRule, IVisitIfStatementRule, IVisitElseClauseRule
    {
        /// <summary>
        /// Read through Level by the reporting side. It is reset at the start of every check and
        /// may be lowered during it, so it reflects only the most recent analysis.
        /// </summary>
        private uint level = 1;
        public AnalyzerType AnalyzerType => AnalyzerType.CSharp;

        public const string errorCode = "V3030";

        public string ErrorCode => errorCode;
        public uint Level => level;

        private const uint defaultLevel = 1;

        public uint CWEId => 571;

        /// <summary>
        /// Matched as lowercase substrings of the called method's name, so "TryEnter" (lowered to
        /// "tryenter") matches "enter". A call like this before the nested `if` counts as a
        /// possible state change, and no warning is raised.
        /// </summary>
        private static readonly string[] SpecialFlowControlMethodNames = new[]
        {
            "enter",
            "wait",
            "abort",
            "exit",
            "failfast",
        };

        /// <inheritdoc cref="IVisitIfStatementRule.VisitIfStatement"/>
        public void VisitIfStatement(
            SemanticModelAdapter model,
            VisitInfo visitInfo,
            IfStatementSyntax node,
            AnalysisResults results)
        {
            // The node kind is what later tells the shared implementation how to find the outer
            // `if`.
            ApplyRuleV3030(model, node, results);
        }

        /// <inheritdoc cref="IVisitElseClauseRule.VisitElseClause"/>
        public void VisitElseClause(
            SemanticModelAdapter model,
            VisitInfo visitInfo,
            ElseClauseSyntax node,
            AnalysisResults results)
        {
            ApplyRuleV3030(model, node, results);
        }

        private void ApplyRuleV3030(
            SemanticModelAdapter model,
            SyntaxNode node,
            AnalysisResults results)
        {
            // The level must be reset here because an earlier check may have lowered it through
            // DecreaseWarningLevel.
            level = defaultLevel;

            // On success, errNodes.Key is the repeated expression and errNodes.Value is the outer
            // `if`. The verbose message prints the Key's text.
            if (!ApplyRuleV3030Impl(model, node, out var errNodes)) return;

            results.AppendError(this, new List<SyntaxNode> { errNodes.Key, errNodes.Value },
                string.Format(AnalyzerResources.V3030Message, node.GetLineNumber()),
                string.Format(AnalyzerResources.V3030VerboseMessage, errNodes.Key.GetNormalizedText(),
                    node.GetLineNumber()));
        }

        /// <summary>
        /// Returns true only when every filter below passes and a repeated expression was found.
        /// Any early exit leaves errNodes as the default pair.
        /// </summary>
        private bool ApplyRuleV3030Impl(
            SemanticModelAdapter model,
            SyntaxNode node,
            out KeyValuePair<SyntaxNode, SyntaxNode> errNodes)
        {
            // The out parameter has to be assigned before the first early return.
            errNodes = new KeyValuePair<SyntaxNode, SyntaxNode>();

            IfStatementSyntax ifStmt = null;
            IfStatementSyntax nextIfStmt = null;
            StatementSyntax ifStmtEmbeddedStmt = null;

            if (node.IsKind(SyntaxKind.IfStatement))
            {
                ifStmt = (IfStatementSyntax)node;
                ifStmtEmbeddedStmt = ifStmt.Statement;
            }
            else
            {
                // For an `else` clause, the nested `if` is searched in the else body, while the
                // condition it is compared with comes from the `if` that owns the else.
                var elseStmt = (ElseClauseSyntax)node;
                ifStmtEmbeddedStmt = elseStmt.Statement;
                // An `else` whose statement is not a block, such as `else if`, is skipped here.
                if (!ifStmtEmbeddedStmt.IsKind(SyntaxKind.Block)) return false;

                // The loop below climbs through `else if` chains to the topmost `if`. In `if (a)
                // {} else if (b) {} else { if (a) ... }`, the outer condition becomes `a`.
                ifStmt = (IfStatementSyntax)elseStmt.Parent;
                while (ifStmt.Parent.IsKind(SyntaxKind.ElseClause)) ifStmt = (IfStatementSyntax)ifStmt.Parent.Parent;
            }

            // When the body is not a block, GetStatementAt returns the body itself, so `if (x) if
            // (x) ...` yields the nested `if` directly.
            var subStatement = GetStatementAt(ifStmtEmbeddedStmt, 0);

            // The nested `if` may be the first or the second statement. In the second case,
            // subStatement is the statement between them, which is checked for modifications
            // further down.
            nextIfStmt = subStatement as IfStatementSyntax 
                         ?? GetStatementAt(ifStmtEmbeddedStmt, 1) as IfStatementSyntax;

            if (nextIfStmt == null) return false;

            // If a call in either condition is not known to be reentrant, it may return a
            // different value each time, so repeating it is not reported.
            if (IsContainsNotReenterantMethods(model, ifStmt.Condition)
                || IsContainsNotReenterantMethods(model, nextIfStmt.Condition))
                return false;

            // True when the two conditions compare equal as whole expressions.
            // GetEqualsSubExprsLists may later clear the flag when it skips a
            // cross-thread-dependent property.
            var noExcludedExpressions =
                SyntaxNodeUtils.CompareExpressions(
                    model,
                    ifStmt.Condition,
                    nextIfStmt.Condition,
                    SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways);

            if (noExcludedExpressions &&
                ifStmt.Condition.IsKind(SyntaxKind.TrueLiteralExpression) ||
                ifStmt.Condition.IsKind(SyntaxKind.FalseLiteralExpression) ||
                nextIfStmt.Condition.IsKind(SyntaxKind.TrueLiteralExpression) ||
                nextIfStmt.Condition.IsKind(SyntaxKind.FalseLiteralExpression))
            {
                return false;
            }

            // Each list holds the variable, member and element accesses of a condition. See
            // GetIfConditionExprs.
            var firstSubExprs = GetIfConditionExprs(ifStmt);
            var secondSubExprs = GetIfConditionExprs(nextIfStmt);

            // An #if or #endif between the outer and the nested `if` means the code in between
            // depends on the build configuration, so no warning is given.
            if (AreContainsPreprocessingBlocks(ifStmt, nextIfStmt))
            {
                return false;
            }

            // The two out lists are index-aligned: entry i of each holds one equal pair.
            GetEqualsSubExprsLists(
                model,
                firstSubExprs,
                secondSubExprs,
                ref noExcludedExpressions,
                out var firstEqualsExprsList,
                out var secondEqualsExprsList);

            // With no shared subexpression there is nothing repeated to report.
            if (firstEqualsExprsList.Count == 0) return false;

            // A partial match gets a lower warning level than a repetition of the whole condition.
            if (!noExcludedExpressions) SyntaxNodeUtils.DecreaseWarningLevel(ref level);

            if (ifStmtEmbeddedStmt.Parent.IsKind(SyntaxKind.ElseClause))
            {
                // Inside an else block the outer condition is known to be false. The case is
                // dropped when the outer condition has more access parts than the nested one, or
                // when it has several parts while the nested condition is an `&&` that is not
                // wholly equal to it.
                if (firstSubExprs.Count > secondSubExprs.Count
                    || (firstSubExprs.Count > 1 && !noExcludedExpressions && nextIfStmt.Condition.IsKind(SyntaxKind.LogicalAndExpression))
                   )
                    return false;
            }

            // This only applies when a statement other than the nested `if` comes first, i.e. the
            // nested `if` is the second statement.
            if (subStatement != null
                && !subStatement.IsKind(SyntaxKind.IfStatement)
                && IsModifyingExpression(model, subStatement, firstEqualsExprsList, secondEqualsExprsList))
                {
                    return false;
                }

            IEnumerable<AssignmentExpressionSyntax> allCurrentAssignments;

            // Only assignments inside the branch that holds the nested `if` are collected: the
            // whole else clause, or the outer if's own body.
            if (ifStmtEmbeddedStmt.Parent.IsKind(SyntaxKind.ElseClause))
            {
                allCurrentAssignments = ifStmt.Else.DescendantNodes().OfType<AssignmentExpressionSyntax>();
            }
            else
            {
                allCurrentAssignments =
                    (ifStmt.Statement.DescendantNodes()).OfType<AssignmentExpressionSyntax>();
            }

            // Only assignments placed before the nested `if` are looked at, by span position.
            if (IsPropertyChangeObjectFromCondition(model, allCurrentAssignments,
                ifStmt.Condition, nextIfStmt.SpanStart))
            {
                return false;
            }

            // When the whole conditions are equal, the nested condition itself is reported.
            // Otherwise the first `&&` part of the nested condition that matches an `&&` part of
            // the outer one is used.
            var firstEqualsExpr = noExcludedExpressions
                ? nextIfStmt.Condition
                : GetFirstEqualsSubExpr(
                    model, GetLogicalAndSubExprsOrItself(model, ifStmt.Condition),
                    GetLogicalAndSubExprsOrItself(model, nextIfStmt.Condition));

            errNodes = new KeyValuePair<SyntaxNode, SyntaxNode>(firstEqualsExpr, ifStmt);

            // This can be null. For example, an outer `a || b` against an inner `a` shares `a`,
            // but GetLogicalAndSubExprsOrItself returns an empty list for a non-`&&` binary
            // expression, so no part matches and false is returned.
            return firstEqualsExpr != null;
        }

        /// <summary>
        /// Returns true when an assignment to a non-trivial property may change an object named in
        /// the outer condition before the nested `if` re-checks it.
        /// </summary>
        private bool IsPropertyChangeObjectFromCondition(
            SemanticModelAdapter model,
            IEnumerable<AssignmentExpressionSyntax> assignments,
            ExpressionSyntax ifCondition, int startSpanSecondIf)
        {
            // A trivial-property test result of false or null both keep the assignment, so an
            // unknown answer is treated as non-trivial.
            var nextAssignments = assignments.Where(currentAssignment =>
                currentAssignment.SpanStart < startSpanSecondIf
                && model.TryGetSymbol(currentAssignment.Left, out IPropertySymbol assignmentPropertySymbol)
                && TypeUtils.IsTrivialProperty(model, assignmentPropertySymbol, false) != true);

            foreach (var currentAssignment in nextAssignments)
            {
                // Only assignments whose left side splits into an access expression are used. The
                // leading expression it yields is then searched for in the condition.
                if (SyntaxNodeUtils.TryExplodeAccessExpression(
                    currentAssignment.Left,
                    out var firstExpressionOfAccessExpression,
                    out _,
                    true))
                {
                    foreach (var currentIfDescendantNode in ifCondition.DescendantNodes())
                    {
                        // A match that is an operand of a null comparison or an `is` expression is
                        // skipped. Setting a property on the object leaves such a test's result
                        // unchanged.
                        if (IsNullCheck(currentIfDescendantNode.Parent, model)
                            && VirtualValuesUtils.AreNodesEqual(
                                model, currentIfDescendantNode, firstExpressionOfAccessExpression))
                        {
                            continue;
                        }

                        if (VirtualValuesUtils.AreNodesEqual(model, currentIfDescendantNode, firstExpressionOfAccessExpression))
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// True only when the expression resolves to a property whose annotation is marked
        /// IsCrossThreadDependent. Any other expression returns false.
        /// </summary>
        private bool IsPropContainsCrossThreadDependentAnnotation(
            SemanticModelAdapter model,
            ExpressionSyntax expression)
        {
            if (model.TryGetSymbol(expression, out IPropertySymbol propertySymbol))
            {
                return model.CheckPropertyAnnotation(
                    propertySymbol,
                    (x) => x.IsCrossThreadDependent);
            }

            return false;
        }

        /// <summary>
        /// Returns the statement at the given index of a block. A non-block, or an index past the
        /// end, returns the node itself. For example, a block with one statement queried at index 1
        /// returns the block, which is not an `if`.
        /// </summary>
        private StatementSyntax GetStatementAt(StatementSyntax node, int index)
        {
            if (node == null)
            {
                return null;
            }

            var result = node;

            if (node.IsKind(SyntaxKind.Block))
            {
                var block = node as BlockSyntax;
                var statements = block.Statements;

                if (statements.Count > index)
                {
                    result = statements.ElementAt(index);
                }
            }

            return result;
        }

        /// <summary>
        /// Returns true when anything between the two checks could change a paired expression, in
        /// which case no warning is raised.
        /// </summary>
        private bool IsModifyingExpression(
            SemanticModelAdapter model,
            StatementSyntax firstStatement,
            List<ExpressionSyntax> firstEqualsExprsList,
            List<ExpressionSyntax> secondEqualsExprsList)
        {
            // A pair is treated as possibly written unless AnalyzeUsageBetween answers exactly
            // true, so false and null both count as possible writes.
            for (var i = 0; i < firstEqualsExprsList.Count; i++)
            {
                if (SyntaxNodeUtils.AnalyzeUsageBetween(
                        model, firstEqualsExprsList[i], secondEqualsExprsList[i],
                        SyntaxNodeUtils.UsageAnalysisOptions.WriteValue,
                        SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways, false) != true)
                {
                    return true;
                }
            }

            // A call on a condition variable that is not known to be immutable-state may change
            // that object.
            if (IsUnknownImmutableMethodFound(model, firstStatement, firstEqualsExprsList))
            {
                return true;
            }

            // A local declaration passes, since the usage and method checks above already covered
            // it.
            if (firstStatement.IsKind(SyntaxKind.LocalDeclarationStatement)) return false;

            var firstStmt = firstStatement as ExpressionStatementSyntax;

            if (firstStmt == null)
            {
                return true; // Unknown type of 1st statement
            }

            // An await lets other code run before the nested check, so the values may differ.
            if (firstStmt.Expression.IsKind(SyntaxKind.AwaitExpression))
            {
                return true;
            }

            if (firstStmt.Expression.IsKind(SyntaxKind.InvocationExpression))
            {
                // GetMethodName returns an empty string for unsupported call shapes. An empty name
                // matches none of the special names.
                var methodName = GetMethodName(firstStmt.Expression as InvocationExpressionSyntax).ToLower();

                if (SpecialFlowControlMethodNames.Any(p => methodName.Contains(p)))
                    return true;

                if (!(model.GetSymbol(firstStmt.Expression) is IMethodSymbol symbol))
                {
                    return true; // method with unknown implementation
                }

                // A static method can change only static state, so it matters only when a compared
                // expression is static. An instance method may change any field or property read
                // in the condition.
                if (symbol.IsStatic)
                {
                    if (firstEqualsExprsList.Any(p => model.GetSymbol(p)?.IsStatic ?? false))
                    {
                        return true;
                    }
                }
                else
                {
                    foreach (var e in firstEqualsExprsList)
                    {
                        var varSymbol = model.GetSymbol(e);

                        if (varSymbol == null)
                        {
                            return true; // symbol of e[i] not found
                        }

                        if (varSymbol.Kind == SymbolKind.Field || varSymbol.Kind == SymbolKind.Property)
                        {
                            return true; // field or property in the 'first' stmt can be changed by the method
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Collects descendants of the outer `if` in document order up to the nested `if`. If
        /// finishNode is not a descendant, IndexOf gives -1, Take(-1) is empty, and the result is
        /// false.
        /// </summary>
        private bool AreContainsPreprocessingBlocks(SyntaxNode startNode, SyntaxNode finishNode)
        {
            var allDescendantNodes = startNode.DescendantNodes().ToList();
            var firstListOfNodes = allDescendantNodes.Take(allDescendantNodes.IndexOf(finishNode));

            var IsValidatedNode = firstListOfNodes
                .Any(currNode => currNode.HasLeadingTrivia && currNode.GetLeadingTrivia().Any(
                    p => p.IsKind(SyntaxKind.IfDirectiveTrivia) || p.IsKind(SyntaxKind.EndIfDirectiveTrivia)));

            return IsValidatedNode;
        }

        /// <summary>
        /// Handles `Foo()` → "Foo", `a.Foo()` → "Foo" and `Foo&lt;T&gt;()` → "Foo". Other shapes,
        /// such as `a?.Foo()`, give an empty string.
        /// </summary>
        private string GetMethodName(InvocationExpressionSyntax invExpr)
        {
            switch (invExpr.Expression.Kind())
            {
                case SyntaxKind.IdentifierName:
                    return invExpr.Expression.ToString();

                case SyntaxKind.SimpleMemberAccessExpression:
                    return ((invExpr.Expression as MemberAccessExpressionSyntax).Name).ToString();

                case SyntaxKind.GenericName:
                    var g = invExpr.Expression as GenericNameSyntax;
                    return g.Identifier.ToString();

                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Scans the nested condition's parts in order and returns the first one equal to some
        /// outer part whose property is not cross-thread dependent. Returns null if there is none.
        /// </summary>
        private ExpressionSyntax GetFirstEqualsSubExpr(
            SemanticModelAdapter model,
            List<ExpressionSyntax> firstSubExprs,
            List<ExpressionSyntax> secondSubExprs)
        {
            foreach (var expr in secondSubExprs)
            {
                if (firstSubExprs.Any(p => SyntaxNodeUtils.CompareExpressions(
                                               model, expr, p, SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways)
                                           && !IsPropContainsCrossThreadDependentAnnotation(
                                               model, p.SkipParenthesizeAndPrefixUnary())))
                {
                    return expr;
                }
            }

            return null;
        }

        /// <summary>
        /// A non-binary node gives a list holding only itself. An `&amp;&amp;` expression is split
        /// by ParseBooleanBinaryExpression. Any other binary expression, such as `||` or `==`,
        /// gives an empty list.
        /// </summary>
        private List<ExpressionSyntax> GetLogicalAndSubExprsOrItself(
            SemanticModelAdapter model,
            SyntaxNode node)
        {
            var subExprs = new List<ExpressionSyntax>();

            var binExpr = node as BinaryExpressionSyntax;

            if (binExpr == null)
            {
                subExprs.Add(node as ExpressionSyntax);
            }
            else if (binExpr.IsKind(SyntaxKind.LogicalAndExpression))
            {
                var allComparisonTokens = new List<ExpressionSyntax>();

                SyntaxNodeUtils.ParseBooleanBinaryExpression(
                    model,
                    subExprs,
                    allComparisonTokens,
                    binExpr,
                    binExpr.OperatorToken);
            }

            return subExprs;
        }

        /// <summary>
        /// An identifier inside a member access is left out, but the member access itself is kept.
        /// For example, `a.b.c &gt; x` yields `a.b.c`, `a.b` and `x`.
        /// </summary>
        private List<ExpressionSyntax> GetIfConditionExprs(IfStatementSyntax ifStatement)
        {
            return
                ifStatement.Condition.DescendantNodesAndSelf().
                    Where(p => (p.IsKind(SyntaxKind.IdentifierName) &&
                                !p.Parent.IsKind(SyntaxKind.SimpleMemberAccessExpression)) ||
                               p.IsKind(SyntaxKind.SimpleMemberAccessExpression) ||
                               p.IsKind(SyntaxKind.ElementAccessExpression))
                    .Cast<ExpressionSyntax>().ToList();
        }

        private void GetEqualsSubExprsLists(
            SemanticModelAdapter model,
            IEnumerable<ExpressionSyntax> firstSubExprs,
            IEnumerable<ExpressionSyntax> secondSubExprs,
            ref bool noExcludedExpressions,
            out List<ExpressionSyntax> firstEqualsExprsList,
            out List<ExpressionSyntax> secondEqualsExprsList)
        {
            firstEqualsExprsList = new List<ExpressionSyntax>();
            secondEqualsExprsList = new List<ExpressionSyntax>();

            // Every equal pair is added, so one outer part can appear several times, keeping both
            // lists index-aligned for IsModifyingExpression.
            foreach (var currentexpr in firstSubExprs)
            {
                // Cross-thread-dependent properties are never paired. Skipping one marks the match
                // as partial through the ref flag.
                if (IsPropContainsCrossThreadDependentAnnotation(model, currentexpr))
                {
                    noExcludedExpressions = false;
                    continue;
                }

                foreach (var currentexpr1 in secondSubExprs)
                {
                    if (SyntaxNodeUtils.CompareExpressions(
                            model, currentexpr, currentexpr1, SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways))
                    {
                        firstEqualsExprsList.Add(currentexpr);
                        secondEqualsExprsList.Add(currentexpr1);
                    }
                }
            }
        }

        /// <summary>
        /// A null answer from IsReentrantMethod counts as not reentrant, so unresolved calls also
        /// block the warning.
        /// </summary>
        private bool IsContainsNotReenterantMethods(SemanticModelAdapter model, SyntaxNode node)
        {
            return node.DescendantNodesAndSelf().OfType<InvocationExpressionSyntax>().Any(
                p => SyntaxNodeUtils.IsReentrantMethod(model, p) != true);
        }

        private static bool IsUnknownImmutableMethodFound(
            SemanticModelAdapter model,
            StatementSyntax analyzedStatement,
            List<ExpressionSyntax> analyzedExprs)
        {
            // Every identifier name inside the paired condition expressions.
            var accesses = analyzedExprs.SelectMany(expr => expr.DescendantNodesAndSelf()).
                OfType<IdentifierNameSyntax>(); // all variables from left expression of condition
            
            var analyzedObjects =
                analyzedStatement.DescendantNodes().OfType<InvocationExpressionSyntax>()
                    .Where(invExpr => SyntaxNodeUtils.IsImmutableStateMethod(model, invExpr) != true)   // non-immutable method calls
                    .Select(invExpr => (invExpr.Expression as MemberAccessExpressionSyntax)?.Expression)   // left exprs of methods
                    .Where(expr => expr is IdentifierNameSyntax);                         // left exprs represented by var[method->]

            // True when any of those identifiers is the same variable as the receiver of a call
            // that is not known to keep state unchanged.
            return
                accesses.Any(
                    ei => analyzedObjects.Any(ao => SyntaxNodeUtils.AreNodesTheSameVariable(
                            model, ei, ao, SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways, null, null, true)));
        }

        /// <summary>
        /// True only for a binary expression that CheckForBinaryExpression accepts. Any other node,
        /// including null, gives false.
        /// </summary>
        private bool IsNullCheck(SyntaxNode node, SemanticModelAdapter model)
        {
            var binExpr = node as BinaryExpressionSyntax;
            return binExpr != null && CheckForBinaryExpression(binExpr, model);
        }

        private bool CheckForBinaryExpression(BinaryExpressionSyntax binaryExpression, SemanticModelAdapter model)
        {
            // `==` or `!=` counts only when one side is the literal `null`, e.g. `x != null`.
            if (binaryExpression.IsKind(SyntaxKind.EqualsExpression)
                || binaryExpression.IsKind(SyntaxKind.NotEqualsExpression))
            {
                return (binaryExpression.Left.IsKind(SyntaxKind.NullLiteralExpression)
                        || (binaryExpression.Right.IsKind(SyntaxKind.NullLiteralExpression)));
            }
            else if (binaryExpression.IsKind(SyntaxKind.IsExpression))
            {
                // Every `is` expression counts here, whatever type it tests.
                return true;
            }
            return false;
        }
    }
}
