/*
 * Flags a bitwise AND on enum values where one operand is known to be exactly zero, both for the
 * binary & operator and for the &= compound assignment. A binary expression is only screened when
 * visited; its check is deferred to an AfterNodeVisit handler. A nesting counter and a shared list
 * of reported expressions keep an enclosing & from reporting an operand that contains an
 * expression already reported. Operand values come from integer virtual values, and IsEqualToZero
 * accepts only one set range of exactly 0..0. Compound assignments are checked at once, without
 * the deferral or the list.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Core.VirtualValues;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using EvbenorReportsLibrary.AnalyzerReport.Enums;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
    public class V3181CSharpRule :
        ISingleErrorCodeRule,
        IVisitBinaryExpressionRule,
        IVisitAssignmentExpressionRule
    {
        public const string errorCode = "V3181";
        public string ErrorCode
        {
            get
            {
                return errorCode;
            }
        }

        public uint Level
        {
            get
            {
                return 1;
            }
        }

        public uint CWEId
        {
            get
            {
                return 682;
            }
        }

        public AnalyzerType AnalyzerType
        {
            get
            {
                return AnalyzerType.CSharp;
            }
        }

        /// <summary>
        /// Counts &amp; expressions on enums whose after-visit handler has not run yet;
        /// VisitBinaryExpression raises it and the handler lowers it.
        /// </summary>
        private int _immersionLevel = 0;

        public void VisitBinaryExpression(SemanticModelAdapter model,
            VisitInfo visitInfo,
            BinaryExpressionSyntax? node,
            AnalysisResults results)
        {
            if (node == null) return;

            if (!node.OperatorToken.IsKind(SyntaxKind.AmpersandToken))
                return;

            ITypeSymbol stype = visitInfo.Model.GetTypeSymbol(node);
            if (stype == null || stype.TypeKind != TypeKind.Enum)
                return;

            // The list is replaced only when no enclosing & is pending, so nested & expressions
            // inside one outermost expression share it until the outer handler runs.
            if (_immersionLevel == 0)
                _alreadyProcessedNodes = new();

            _immersionLevel++;
            // The zero check runs when the walker raises AfterNodeVisit, and the handler takes the
            // node from the event arguments rather than from this parameter.
            visitInfo.AfterNodeVisit += AfterVisitBinaryExpression;
        }

        /// <summary>
        /// Whole binary expressions already reported within the current outermost &amp;;
        /// ContainsProcessedNodes tests operands against them.
        /// </summary>
        private List<ExpressionSyntax> _alreadyProcessedNodes = new();
        private void AfterVisitBinaryExpression(object? sender, AfterBlockVisitEventArgs e)
        {
            // Decremented before any early return, so the counter stays balanced with the
            // increment even when sender or node has another type.
            _immersionLevel--;

            var visitInfo = sender as VisitInfo;
            if (visitInfo == null) return;

            var node = e.Node as BinaryExpressionSyntax;
            if (node == null) return;

            var leftValue = VirtualValuesUtils.GetIntegerVirtualValue(visitInfo.Model, visitInfo.ParentContainer, node.Left);
            var rightValue = VirtualValuesUtils.GetIntegerVirtualValue(visitInfo.Model, visitInfo.ParentContainer, node.Right);

            bool isLeftVirtualValueEqualToZero = IsEqualToZero(leftValue);
            bool isRightVirtualValueEqualToZero = IsEqualToZero(rightValue);

            // When both operands are known to be zero, nothing is reported.
            if (isLeftVirtualValueEqualToZero && isRightVirtualValueEqualToZero)
                return;

            // The left operand is reported only if it is zero, is not a binary expression once
            // parentheses are stripped, and contains no expression recorded earlier.
            if (isLeftVirtualValueEqualToZero && !ContainsProcessedNodes(node.Left) 
                && node.Left.SkipParenthesize() is not BinaryExpressionSyntax)
            {
                visitInfo.Results.AppendError(this, node.Left, string.Format(AnalyzerResources.V3181Message, "left"),
                    string.Format(AnalyzerResources.V3181MessageVerbose, node.Left.GetNormalizedText()), 
                    verbMsgFormatString: AnalyzerResources.V3181MessageVerbose);

                // The whole expression is recorded, not just the operand, so an enclosing operand
                // that contains it is skipped; the return gives at most one report per expression,
                // and the left side takes precedence.
                _alreadyProcessedNodes.Add(node);
                return;
            }

            // The right operand follows the same rules and is only reached when the left one was
            // not reported.
            if (isRightVirtualValueEqualToZero && !ContainsProcessedNodes(node.Right) 
                && node.Right.SkipParenthesize() is not BinaryExpressionSyntax)
            {
                visitInfo.Results.AppendError(this, node.Right, 
                    string.Format(AnalyzerResources.V3181Message, "right"),
                    string.Format(AnalyzerResources.V3181MessageVerbose, node.Right.GetNormalizedText()), 
                    verbMsgFormatString: AnalyzerResources.V3181MessageVerbose);

                _alreadyProcessedNodes.Add(node);
                return;
            }
        }

        public void VisitAssignmentExpression(
            SemanticModelAdapter model,
            VisitInfo visitInfo,
            AssignmentExpressionSyntax node,
            AnalysisResults results)
        {
            // Only &= whose target is an enum is checked, and it is reported during the visit
            // itself.
            if (!node.IsKind(SyntaxKind.AndAssignmentExpression))
                return;

            var typeSymbol = model.GetTypeSymbol(node.Left);
            if (typeSymbol?.TypeKind != TypeKind.Enum)
                return;

            var lefValue = VirtualValuesUtils.GetIntegerVirtualValue(visitInfo.Model, visitInfo.ParentContainer, node.Left);
            var rightValue = VirtualValuesUtils.GetIntegerVirtualValue(visitInfo.Model, visitInfo.ParentContainer, node.Right);

            bool isLeftVirtualValueEqualToZero = IsEqualToZero(lefValue);
            bool isRightVirtualValueEqualToZero = IsEqualToZero(rightValue);

            if (isLeftVirtualValueEqualToZero && isRightVirtualValueEqualToZero)
                return;

            // The both-zero case has already returned, so at most one of the two reports below
            // fires.
            if (isLeftVirtualValueEqualToZero)
            {
                visitInfo.Results.AppendError(this, node.Left,
                    AnalyzerResources.V3181MessageAssertionLeft,
                    string.Format(AnalyzerResources.V3181MessageVerboseAssertionLeft, node.Left.GetNormalizedText()), 
                    verbMsgFormatString: AnalyzerResources.V3181MessageVerboseAssertionLeft);
            }

            // A right side that is a binary expression after stripping parentheses is not
            // reported; the verbose text for this case names both the target and the value.
            if (isRightVirtualValueEqualToZero && node.Right.SkipParenthesize() is not BinaryExpressionSyntax)
            {
                if (node.Right.SkipParenthesize().IsKind(SyntaxKind.BitwiseAndExpression))
                    return;

                visitInfo.Results.AppendError(
                    currentRuleInfo: this,
                    node: node.Right,
                    message: AnalyzerResources.V3181MessageAssertionRight,
                    verboseMessage: string.Format(AnalyzerResources.V3181MessageVerboseAssertionRight, node.Left.GetNormalizedText(), node.Right.GetNormalizedText()),
                    verbMsgFormatString: AnalyzerResources.V3181MessageVerboseAssertionRight);
            }
        }

        /// <summary>
        /// True only for a Set value whose ranges come to exactly one, with Low and High both 0;
        /// e.g. one range 0..0 gives true, while 0..1, two ranges or a state other than Set give
        /// false.
        /// </summary>
        private bool IsEqualToZero(IntegerVirtualValue val)
        {
            if (val.State != VirtualState.Set)
                return false;

            var values = val.GetRanges();
            if (values.Count != 1)
                return false;

            return values[0].High == 0 && values[0].Low == 0;
        }

        /// <summary>
        /// Linear scan of the recorded expressions, true as soon as one of them lies in the subtree
        /// of node.
        /// </summary>
        private bool ContainsProcessedNodes(ExpressionSyntax node)
        {
            foreach (var n in _alreadyProcessedNodes)
            {
                if (node.Contains(n))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
