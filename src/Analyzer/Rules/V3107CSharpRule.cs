/*
 * Reports compound math assignments on value types, such as x += x + 1, where the assigned
 * expression appears again on the right. VisitAssignmentExpression filters the node by kind and
 * type and skips plain doubling and squaring. It then scans the right operand for an expression
 * equal to the left one. The private helpers decide whether a match is excluded and which level it
 * gets. At most one error is appended per assignment.
 */
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using EvbenorReportsLibrary.AnalyzerReport.Enums;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
    public class V3107CSharpRule : ISingleErrorCodeRule, IVisitAssignmentExpressionRule
    {
        public const string errorCode = "V3107";

        /// <summary>
        /// Level for ordinary matches; highLevel replaces it when IsNodeCanReduce holds.
        /// </summary>
        public const uint defaultLevel = 2;

        public const uint highLevel = 1;

        public AnalyzerType AnalyzerType => AnalyzerType.PLSTinnerCS;

        public string ErrorCode => errorCode;

        /// <summary>
        /// Stays at defaultLevel; each error's level is passed to AppendError instead.
        /// </summary>
        public uint Level { get; private set; } = defaultLevel;

        public uint CWEId => 0;

        public void VisitAssignmentExpression(
            SemanticModelAdapter model,
            VisitInfo visitInfo,
            AssignmentExpressionSyntax node,
            AnalysisResults results)
        {
            if (node.Kind() == SyntaxKind.SimpleAssignmentExpression)
                return;

            var supportedOperations = node.Kind().IsMathAssignmentOperation();
            if (!supportedOperations)
                return;

            var leftType = model.GetTypeSymbol(node.Left);
            // A null type or a reference type ends the check.
            if (leftType is not { IsValueType: true })
                return;

            // x += x is accepted when the type declares an op_Addition member but no op_Multiply
            // member.
            if (IsNodeAsAddAssignment(model, node) && leftType.GetMembers().Any(x => x.Name == "op_Addition") &&
                !leftType.GetMembers().Any(x => x.Name == "op_Multiply"))
                return;

            // x *= x is squaring, so it is not reported.
            if (IsNodeAsPow(model, node))
                return;

            // The predicate stops descent into argument lists, member accesses and element
            // accesses, so the inner x in Foo(x) or a[x] is never reached, while a whole member
            // access such as s.f is still yielded and compared.
            var nodesForCheck = node.Right.DescendantNodesAndSelf(
                child => !child.IsKind(SyntaxKind.ArgumentList) &&
                    !child.IsKind(SyntaxKind.SimpleMemberAccessExpression) &&
                    !child.IsKind(SyntaxKind.ElementAccessExpression)).OfType<ExpressionSyntax>();

            foreach (var nodeForCheck in nodesForCheck)
            {
                // A bitwise or shift node met before any match ends the check without an error.
                if (nodeForCheck.Kind().IsBitwiseOrBitshiftOperations())
                    return;

                // A match inside a conditional whose condition also mentions the left side, as in
                // x += x > 0 ? x : 1, is passed over; IsNodeAsConditional returns only true or
                // null.
                if (SyntaxNodeUtils.CompareExpressions(
                    model,
                    node.Left,
                    nodeForCheck,
                    SyntaxNodeUtils.NodesComparrisonOptions.CompareStructConditionalAccessAndMemberAccess) &&
                    IsNodeAsConditional(model, node, nodeForCheck) != true)
                {
                    // Mixed operators on the path, like x += x * 2, end the whole check rather
                    // than moving on to later nodes.
                    if (IsNodeAsDiffAssignment(node, nodeForCheck))
                        return;

                    var lvl = defaultLevel;
                    // For x += a - x the subtraction flips the sign of x, so it cancels the
                    // add-assignment and highLevel 1 is used.
                    if (IsNodeCanReduce(node, nodeForCheck))
                        lvl = highLevel;

                    results.AppendError(
                        this,
                        node,
                        AnalyzerResources.V3107Message,
                        string.Format(AnalyzerResources.V3107VerboseMessage, node.Left.GetNormalizedText()), lvl);

                    // Stops after the first match so each assignment yields one error.
                    break;
                }
            }
        }

        private bool IsNodeAsAddAssignment(SemanticModelAdapter model, AssignmentExpressionSyntax mainNode)
        {
            if (mainNode.Kind() == SyntaxKind.AddAssignmentExpression &&
                SyntaxNodeUtils.CompareExpressions(
                    model,
                    mainNode.Left.SkipParenthesize(),
                    mainNode.Right.SkipParenthesize(),
                    SyntaxNodeUtils.NodesComparrisonOptions.CompareStructConditionalAccessAndMemberAccess))
            {
                return true;
            }

            return false;
        }

        private bool IsNodeAsPow(SemanticModelAdapter model, AssignmentExpressionSyntax mainNode)
        {
            if (mainNode.Kind() == SyntaxKind.MultiplyAssignmentExpression &&
                SyntaxNodeUtils.CompareExpressions(
                    model,
                    mainNode.Left.SkipParenthesize(),
                    mainNode.Right.SkipParenthesize(),
                    SyntaxNodeUtils.NodesComparrisonOptions.CompareStructConditionalAccessAndMemberAccess))
            {
                return true;
            }

            return false;
        }

        private bool IsNodeCanReduce(AssignmentExpressionSyntax mainNode, SyntaxNode checkNode)
        {
            bool? mainNodeAddType = null;
            if (mainNode.Kind() == SyntaxKind.AddAssignmentExpression)
            {
                mainNodeAddType = true;
            }
            else if (mainNode.Kind() == SyntaxKind.SubtractAssignmentExpression)
            {
                mainNodeAddType = false;
            }

            if (mainNodeAddType == null)
                return false;

            // Climbs from a node to mainNode, giving true for a positive path, false when an odd
            // number of subtract or unary-minus nodes lie on it, and null once a multiply or
            // divide node is passed.
            bool? checker(SyntaxNode x)
            {
                if (x == mainNode)
                    return true;
                if (x.Kind().IsDivideOrMultiplyOperation())
                    return null;
                var parentResult = checker(x.Parent);
                if ((x.IsKind(SyntaxKind.SubtractExpression) || x.IsKind(SyntaxKind.UnaryMinusExpression)) &&
                    parentResult.HasValue)
                    return !parentResult.Value;
                return parentResult;
            }

            var checkNodeSignResult = checker(checkNode);
            if (checkNodeSignResult == null)
                return false;

            // For x -= -x, mainNodeAddType is false and the unary minus makes checker return
            // false; the values are equal, so there is no reduction.
            return mainNodeAddType != checkNodeSignResult;
        }

        /// <summary>
        /// Returns true when an add or subtract assignment meets a multiply or divide node on the
        /// way up, or a multiply or divide assignment meets an add or subtract node.
        /// </summary>
        private bool IsNodeAsDiffAssignment(AssignmentExpressionSyntax mainNode, SyntaxNode checkNode)
        {
            while (checkNode != mainNode)
            {
                if (mainNode.Kind().IsAddOrSubtractAssignmentOperation() && checkNode.Kind().IsDivideOrMultiplyOperation())
                    return true;
                if (mainNode.Kind().IsDivideOrMultiplyAssignmentOperation() && checkNode.Kind().IsAddOrSubtractOperation())
                    return true;
                checkNode = checkNode.Parent;
            }

            return false;
        }

        /// <summary>
        /// Only the nearest conditional between the match and mainNode is examined; its condition
        /// is searched for an expression equal to the left side.
        /// </summary>
        private bool? IsNodeAsConditional(
            SemanticModelAdapter model,
            AssignmentExpressionSyntax mainNode,
            SyntaxNode checkNode)
        {
            ConditionalExpressionSyntax? node = null;
            while (checkNode != mainNode)
            {
                if (checkNode is ConditionalExpressionSyntax condition)
                {
                    node = condition;
                    break;
                }

                checkNode = checkNode.Parent;
            }

            if (node != null)
            {
                var condNodes = node.Condition.DescendantNodesAndSelf();
                foreach (var condNode in condNodes.OfType<ExpressionSyntax>())
                {
                    if (SyntaxNodeUtils.CompareExpressions(
                        model,
                        mainNode.Left,
                        condNode,
                        SyntaxNodeUtils.NodesComparrisonOptions.CompareStructConditionalAccessAndMemberAccess))
                        return true;
                }
            }

            return null;
        }
    }
}
