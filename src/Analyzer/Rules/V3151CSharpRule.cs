/*
 * Reports code where an integer value, or the Count value of a reference, was used in a division
 * at an earlier line while its possible range included zero, and is afterwards tested against
 * zero. The visitor callbacks feed three paths. Conditions of if statements, conditional
 * expressions and while/do loops go through CheckExpression, which evaluates the condition and
 * runs IsErrorOnValue on each variable of the true-branch state. Call and constructor arguments
 * and property assignments go through CheckArguments, which reads the annotations attached to the
 * argument's value. Switch statements are checked directly, and every path reports through
 * AppendError.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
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
using CoreNodeExtensions = BelraVex.ObmeRix.Analyzer.Core.Utils.SyntaxNodeExtensions;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
    /// <summary>
    /// Rule built on CompareWithZeroBaseRule; it implements one visitor interface per syntax kind
    /// it inspects, and every report goes through AppendError.
    /// </summary>
    public class V3151CSharpRule : CompareWithZeroBaseRule,
        ISingleErrorCodeRule,
        IRule,
        IRuleInfo,
        IVisitBinaryExpressionRule,
        IVisitIfStatementRule,
        IVisitSwitchStatementRule,
        IVisitConditionalExpressionRule,
        IVisitInvocationExpressionRule,
        IVisitObjectCreationExpressionRule,
        IVisitAssignmentExpressionRule
    {
        public const string errorCode = "V3151";

        public AnalyzerType AnalyzerType
        {
            get { return AnalyzerType.General; }
        }

        public string ErrorCode
        {
            get { return errorCode; }
        }

        public uint Level
        {
            // Base warning level; AppendError may raise it when the reported comparison uses a
            // literal zero.
            get { return 2u; }
        }

        public uint CWEId
        {
            get { return 369u; }
        }

        public void VisitIfStatement(SemanticModelAdapter model, VisitInfo visitInfo, IfStatementSyntax node, AnalysisResults results)
        {
            // CheckExpression returns true once it has reported, so the deferred check below runs
            // only when the condition itself produced nothing.
            if (!CheckExpression(model, visitInfo, node, node.Condition, results))
            {
                // The handler runs after the whole if node has been visited and receives
                // AppendError as its reporting callback.
                visitInfo.AfterNodeVisit += (sender, args) => AfterIfStatementCheckError(args, true, AppendError);
            }
        }

        public void VisitConditionalExpression(SemanticModelAdapter model, VisitInfo visitInfo, ConditionalExpressionSyntax node, AnalysisResults results)
        {
            CheckExpression(model, visitInfo, node, node.Condition, results);
        }

        public void VisitBinaryExpression(SemanticModelAdapter model, VisitInfo visitInfo, BinaryExpressionSyntax node, AnalysisResults results)
        {
            // Only the six relational and equality operators continue.
            if (!IsNeedToCheckBinary(node))
                return;

            // Any binary ancestor skips the node, so in "x == 0 && y > 1" neither comparison is
            // checked here and the && fails the operator test above; only standalone comparisons
            // reach the code below.
            if (node.Ancestors().Any(x => x is BinaryExpressionSyntax))
                return;

            SyntaxNode containingBody = node.GetContainingMemberBodyOrNull();
            if (containingBody == null)
                return;

            // Finds the nearest enclosing if, conditional, for, while or do construct, with the
            // containing member body passed to the second predicate.
            SyntaxNode construct = CoreNodeExtensions.FirstAncestorOrSelf(node,
                x => x is IfStatementSyntax
                     || x is ConditionalExpressionSyntax
                     || x is ForStatementSyntax
                     || x is WhileStatementSyntax
                     || x is DoStatementSyntax,
                x => containingBody != x);

            if (construct is ForStatementSyntax forStatement)
            {
                // Comparisons in a for condition or incrementor are skipped, because the loop
                // re-evaluates them on every pass.
                if ((forStatement.Condition?.Contains(node) ?? false)
                    || forStatement.Incrementors.Any(x => x.Contains(node)))
                {
                    return;
                }
            }

            if (construct is WhileStatementSyntax whileStatement && (whileStatement.Condition?.Contains(node) ?? false))
            {
                // A loop condition is checked only when no identifier in it can change inside the
                // body; otherwise the compared value may differ from the one that was divided.
                if (IsConditionIdensCanChangeInBlock(whileStatement.Condition, whileStatement.Statement))
                    return;
            }
            else if (construct is DoStatementSyntax doStatement && (doStatement.Condition?.Contains(node) ?? false))
            {
                if (IsConditionIdensCanChangeInBlock(doStatement.Condition, doStatement.Statement))
                    return;
            }
            else if (construct != node)
            {
                return;
            }

            // The parent is used as the location whose virtual-value state is evaluated, with the
            // comparison as the condition.
            CheckExpression(model, visitInfo, node.Parent, node, results);
        }

        public void VisitInvocationExpression(SemanticModelAdapter model, VisitInfo visitInfo, InvocationExpressionSyntax node, AnalysisResults results)
        {
            if (node.ArgumentList == null)
                return;

            for (int i = 0; i < node.ArgumentList.Arguments.Count; i++)
            {
                // Argument positions are passed 1-based because AppendError turns them into
                // ordinal words for the message.
                CheckArguments(model, visitInfo, node.ArgumentList.Arguments[i].Expression, node, i + 1);
            }
        }

        public void VisitObjectCreationExpression(SemanticModelAdapter model, VisitInfo visitInfo, ObjectCreationExpressionSyntax node, AnalysisResults results)
        {
            if (node.ArgumentList == null)
                return;

            for (int i = 0; i < node.ArgumentList.Arguments.Count; i++)
            {
                CheckArguments(model, visitInfo, node.ArgumentList.Arguments[i].Expression, node, i + 1);
            }
        }

        public void VisitAssignmentExpression(SemanticModelAdapter model, VisitInfo visitInfo, AssignmentExpressionSyntax node, AnalysisResults results)
        {
            // Only property assignments are checked; -1 as the argument number selects the
            // property message in CheckArguments.
            if (model.GetSymbol(node.Left)?.Kind == SymbolKind.Property)
            {
                CheckArguments(model, visitInfo, node.Right, node, -1);
            }
        }

        private void CheckArguments(SemanticModelAdapter model, VisitInfo visitInfo, ExpressionSyntax argument, ExpressionSyntax invocation, int argNum)
        {
            // Builds the virtual-value state at the call site so the argument's value carries the
            // annotations recorded for the callee.
            VirtualValuesContainer container = VirtualValuesFinder
                .Create(model, visitInfo.ParentContainer, invocation, visitInfo.ParentContainer.Walker.TimeoutAndGlobalCancellationToken)
                .GetVirtualValuesContainer(invocation);

            // Only the first integer value annotated from the argument is examined.
            IntegerVirtualValue argumentValue = VirtualValuesUtils
                .GetAnnotatedValuesFromArgument(model, container, invocation, argument, visitInfo.ParentContainer.Walker.TimeoutAndGlobalCancellationToken)
                .OfType<IntegerVirtualValue>()
                .FirstOrDefault();

            VariableAnnotation<UtilizationEventType> divisionAnnotation = argumentValue != null
                ? argumentValue.FindAnnotation(UtilizationEventType.Division, null)
                : null;
            VariableAnnotation<UtilizationEventType> zeroCompareAnnotation = argumentValue != null
                ? argumentValue.FindAnnotation(UtilizationEventType.ComparedToZero, null)
                : null;

            // Both annotations must exist: one where the value was used as a divisor, and one
            // where it was compared to zero.
            if (divisionAnnotation == null || zeroCompareAnnotation == null || argumentValue == null)
                return;

            IntegerVirtualValue valueAtDivision = divisionAnnotation.ValueAtSite as IntegerVirtualValue;
            if (valueAtDivision == null)
                return;

            // Comparisons located in a for condition are ignored here, just as
            // VisitBinaryExpression skips them.
            if (IsNodeInForCondition(zeroCompareAnnotation.Site))
                return;

            // The divisor's range at the division site must include zero.
            if (!valueAtDivision.IsInRange(BigInteger.Zero))
                return;

            // The zero comparison must originate inside this invocation, so comparisons made
            // elsewhere are not reported for this call.
            if (!invocation.Contains(zeroCompareAnnotation.OriginatingNode))
                return;

            SyntaxNode divOriginNode = GetCorrectOriginNode(divisionAnnotation, argument, argumentValue);
            IEnumerable<SourceFilePosition> positions = AnalysisResults.GetPositionsOfNodes(
                new SyntaxNode[] { divOriginNode, argument, divisionAnnotation.Site, zeroCompareAnnotation.Site });

            // The node order matters: AppendError takes its two line numbers from the first two
            // nodes and the verbose text from the third, the argument.
            AppendError(visitInfo.Results,
                argNum < 0 ? AnalyzeInfo.InterProcProp : AnalyzeInfo.InterProcMethod,
                argNum,
                positions,
                divOriginNode, zeroCompareAnnotation.OriginatingNode, argument);
        }

        /// <summary>
        /// Returns true when the block modifies any identifier of the condition. Identifiers are
        /// matched by syntax equivalence, so "x" does not match "this.x". Any prefix or postfix
        /// operator on it counts, including negation, as does being the left side of any assignment
        /// or an argument passed with ref, out or in.
        /// </summary>
        private bool IsConditionIdensCanChangeInBlock(SyntaxNode condition, SyntaxNode block)
        {
            foreach (IdentifierNameSyntax identifier in condition.DescendantNodesAndSelf().OfType<IdentifierNameSyntax>())
            {
                foreach (SyntaxNode descendant in block.DescendantNodes())
                {
                    switch (descendant)
                    {
                        case PrefixUnaryExpressionSyntax prefix when prefix.Operand.IsEquivalentTo(identifier):
                        case PostfixUnaryExpressionSyntax postfix when postfix.Operand.IsEquivalentTo(identifier):
                        case AssignmentExpressionSyntax assignment when assignment.Left.IsEquivalentTo(identifier):
                        case ArgumentSyntax argument when argument.Expression.IsEquivalentTo(identifier)
                                                          && !argument.RefKindKeyword.IsKind(SyntaxKind.None):
                            return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Returns true after the first report, so each condition yields at most one warning;
        /// integer variables are tried before reference variables.
        /// </summary>
        private bool CheckExpression(SemanticModelAdapter model, VisitInfo visitInfo, SyntaxNode expression, ExpressionSyntax condition, AnalysisResults results)
        {
            VirtualValuesContainer container = VirtualValuesFinder
                .Create(model, visitInfo.ParentContainer, expression, visitInfo.ParentContainer.Walker.TimeoutAndGlobalCancellationToken)
                .GetVirtualValuesContainer(expression)
                .Clone(false);

            VirtualValuesEvaluator evaluator = new VirtualValuesEvaluator(model, condition, container, visitInfo.ParentContainer.Walker.TimeoutAndGlobalCancellationToken);
            // The true container holds the variable values under which the condition holds.
            VirtualValuesContainer trueContainer = evaluator.GetTrueContainer(false);

            foreach (IntegerVariable variable in trueContainer.IntegerVariables)
            {
                AnalyzeInfo analyzeInfo = IsErrorOnValue(model, trueContainer.AllVariables, condition, out SyntaxNode divOriginNode, out SyntaxNode annotationSite, variable);
                // Reported positions are the division origin, the condition and the division site.
                IEnumerable<SourceFilePosition> positions = AnalysisResults.GetPositionsOfNodes(new SyntaxNode[] { divOriginNode, condition, annotationSite });
                if (AppendError(results, analyzeInfo, null, positions, divOriginNode, condition))
                    return true;
            }

            foreach (ReferenceVariable variable in trueContainer.ReferenceVariables)
            {
                AnalyzeInfo analyzeInfo = IsErrorOnValue(model, trueContainer.AllVariables, condition, out SyntaxNode divOriginNode, out SyntaxNode annotationSite, variable);
                IEnumerable<SourceFilePosition> positions = AnalysisResults.GetPositionsOfNodes(new SyntaxNode[] { divOriginNode, condition, annotationSite });
                if (AppendError(results, analyzeInfo, null, positions, divOriginNode, condition))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Classifies one variable of the true-branch state: NoError, GeneralCase when the checked
        /// value is a single value, or ZeroInRangeCase when it is a range.
        /// </summary>
        private AnalyzeInfo IsErrorOnValue(SemanticModelAdapter model,
                                           ListEnumerable<IVirtualVariable> virtualValues,
                                           ExpressionSyntax condition,
                                           out SyntaxNode divOriginNode,
                                           out SyntaxNode annotationSite,
                                           IVirtualVariable variableToCheck)
        {
            divOriginNode = null;
            annotationSite = null;

            ReferenceVariable referenceVariable = variableToCheck as ReferenceVariable;
            // A reference variable is judged by its Count value, and any other variable by its
            // integer value.
            IntegerVirtualValue integerValue = referenceVariable != null
                ? referenceVariable.Value.Count
                : variableToCheck.GetValue() as IntegerVirtualValue;

            if (integerValue == null)
                return AnalyzeInfo.NoError;

            VariableAnnotation<UtilizationEventType> divisionAnnotation = integerValue
                .FindAnnotations(UtilizationEventType.Division, null)
                .LastOrDefault(x =>
                {
                    SyntaxNode origin = GetCorrectOriginNode(x, condition, integerValue);
                    int? originLine = origin?.GetLineNumber();
                    // A null origin makes the lifted comparison false, so that annotation is
                    // skipped.
                    return originLine < condition.GetLineNumber();
                });

            if (divisionAnnotation == null)
                return AnalyzeInfo.NoError;

            divOriginNode = GetCorrectOriginNode(divisionAnnotation, condition, integerValue);

            // The value at the division site must have allowed zero; a divisor already known to be
            // nonzero is not reported.
            if ((divisionAnnotation.ValueAtSite as IntegerVirtualValue)?.IsInRange(BigInteger.Zero) != true)
                return AnalyzeInfo.NoError;

            // Continues only when the value's constraint comes from an expression inside this
            // condition.
            if (CheckContractsExclude(condition, integerValue))
                return AnalyzeInfo.NoError;

            if (VirtualValuesUtils.IsVariableComparedToZero(model, condition, virtualValues.ToList(), variableToCheck))
            {
                annotationSite = divisionAnnotation.Site;
                // For example, if the evaluator leaves exactly one value after "x == 0", the
                // general message is used; a range after "x <= 0" gets the range message.
                return integerValue.IsSingleValue ? AnalyzeInfo.GeneralCase : AnalyzeInfo.ZeroInRangeCase;
            }

            return AnalyzeInfo.NoError;
        }

        public void VisitSwitchStatement(SemanticModelAdapter model, VisitInfo visitInfo, SwitchStatementSyntax node, AnalysisResults results)
        {
            // The switch value must include zero and a case label must test for zero before any
            // division is considered.
            IntegerVirtualValue switchValue = VirtualValuesUtils.GetIntegerVirtualValue(model, visitInfo.ParentContainer, node.Expression, default, true, true);
            if (!switchValue.IsInRange(BigInteger.Zero))
                return;

            if (GetZeroLabelOrNull(model, visitInfo, node) == null)
                return;

            VariableAnnotation<UtilizationEventType> divisionAnnotation = switchValue
                .FindAnnotations(UtilizationEventType.Division, null)
                .LastOrDefault(x => x.OriginatingNode.GetLineNumber() < node.Expression.GetLineNumber());

            if (divisionAnnotation == null)
                return;

            if ((divisionAnnotation.ValueAtSite as IntegerVirtualValue)?.IsInRange(BigInteger.Zero) != true)
                return;

            IEnumerable<SourceFilePosition> positions = AnalysisResults.GetPositionsOfNodes(
                new SyntaxNode[] { divisionAnnotation.OriginatingNode, node.Expression, divisionAnnotation.Site });

            // Switch reports always use the general message, with the division origin and the
            // switch expression as the line sources.
            AppendError(results, AnalyzeInfo.GeneralCase, null, positions, divisionAnnotation.OriginatingNode, node.Expression);
        }

        private ExpressionSyntax GetZeroLabelOrNull(SemanticModelAdapter model, VisitInfo visitInfo, SwitchStatementSyntax node)
        {
            foreach (SwitchSectionSyntax section in node.Sections)
            {
                foreach (SwitchLabelSyntax label in section.Labels)
                {
                    // Labels other than a constant case label give a null value here.
                    ExpressionSyntax labelValue = (label as CaseSwitchLabelSyntax)?.Value;
                    if (labelValue.IsZeroLiteral() || VirtualValuesUtils.IsZeroCheckVirtualValue(model, visitInfo.ParentContainer, labelValue))
                        return labelValue;
                }
            }

            return null;
        }

        private bool IsNeedToCheckBinary(BinaryExpressionSyntax binary)
        {
            switch (binary.Kind())
            {
                case SyntaxKind.EqualsExpression:
                case SyntaxKind.NotEqualsExpression:
                case SyntaxKind.LessThanExpression:
                case SyntaxKind.LessThanOrEqualExpression:
                case SyntaxKind.GreaterThanExpression:
                case SyntaxKind.GreaterThanOrEqualExpression:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Returns false without reporting for NoError or when any node is null. Line numbers and
        /// texts are taken from the nodes after parentheses, casts and as are removed.
        /// </summary>
        private bool AppendError(AnalysisResults results,
                                 AnalyzeInfo analyzeInfo,
                                 int? argNum,
                                 IEnumerable<SourceFilePosition> positions,
                                 params SyntaxNode[] nodes)
        {
            if (analyzeInfo == AnalyzeInfo.NoError || nodes.Any(x => x == null))
                return false;

            List<SyntaxNode> skippedNodes = nodes.Select(x => x.SkipParenthesizeCastAndAs()).ToList();
            string message = null;
            string verboseMessage = null;
            uint level = Level;
            List<int> lines = skippedNodes.Select(node => node.GetLineNumber()).ToList();

            switch (analyzeInfo)
            {
                case AnalyzeInfo.GeneralCase:
                    message = string.Format(AnalyzerResources.V3151Message, lines[0], lines[1]);
                    verboseMessage = string.Format(AnalyzerResources.V3151MessageVerbose, skippedNodes[0].GetNormalizedText(), lines[0], lines[1]);
                    break;
                case AnalyzeInfo.ZeroInRangeCase:
                    message = string.Format(AnalyzerResources.V3151MessageRanges, lines[0], lines[1]);
                    verboseMessage = string.Format(AnalyzerResources.V3151MessageRangesVerbose, skippedNodes[0].GetNormalizedText(), lines[0], lines[1]);
                    break;
                case AnalyzeInfo.InterProcMethod:
                    // argNum is the 1-based argument position; for example, 2 is formatted as the
                    // ordinal word for the second argument.
                    string ordinal = EnvironmentUtils.GetOrdinal((ulong)argNum.Value);
                    message = string.Format(AnalyzerResources.V3151MessageMethod, ordinal, lines[0], lines[1]);
                    // Both inter-procedural cases read a third node, so their callers must pass
                    // the argument as the third node.
                    verboseMessage = string.Format(AnalyzerResources.V3151MessageMethodVerbose, ordinal, skippedNodes[2].GetNormalizedText(), lines[0], lines[1]);
                    break;
                case AnalyzeInfo.InterProcProp:
                    message = string.Format(AnalyzerResources.V3151MessageProp, lines[0], lines[1]);
                    verboseMessage = string.Format(AnalyzerResources.V3151MessagePropVerbose, skippedNodes[2].GetNormalizedText(), lines[0], lines[1]);
                    break;
                default:
                    throw new Exception("Rule 3151: not supported case in AnalyzeInfo");
            }

            // The original second node, the condition or the comparison's origin, raises the level
            // when it contains a comparison with a literal zero operand, such as "x == 0" but not
            // "x == limit".
            if (nodes[1].DescendantNodesAndSelf()
                        .OfType<BinaryExpressionSyntax>()
                        .Any(x => x.Left.IsZeroLiteral() || x.Right.IsZeroLiteral()))
            {
                SyntaxNodeUtils.IncreaseWarningLevel(ref level);
            }

            results.AppendError(this, positions, message, verboseMessage, level, null, "", null);
            return true;
        }

        /// <summary>
        /// Returns true, which excludes the value, unless its contract is an Expression or Explicit
        /// contract whose expression lies within the given condition.
        /// </summary>
        private static bool CheckContractsExclude(SyntaxNode condition, IntegerVirtualValue variableToCheck)
        {
            ContractType contractType = variableToCheck.ContractType;
            if (contractType == ContractType.Expression || contractType == ContractType.Explicit)
            {
                if (!condition.Contains(variableToCheck.ContractExpression))
                    return true;
            }
            else
            {
                return true;
            }

            return false;
        }
    }
}
