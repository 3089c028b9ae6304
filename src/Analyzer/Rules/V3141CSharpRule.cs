/*
 * Reports expressions that may be null where they are thrown or passed on. Throw statements and
 * throw expressions go through ApplyRule3141Direct. It reads the reference virtual value of the
 * thrown expression and reports it when the value is set and null or possibly null. Invocations,
 * object creations and assignments to source-declared properties go through
 * ApplyRule3141Arguments. It asks the virtual-values finder for each argument's annotated values
 * and reports the first argument carrying a PotentialNullThrow annotation. On both paths, a value
 * marked as null-suppressed is not reported.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using EvbenorReportsLibrary.AnalyzerReport.Enums;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.CommonTypes;
using BelraVex.ObmeRix.Core.VirtualValues;
using UtilizationEventType = BelraVex.ObmeRix.Core.VirtualValues.UtilizationEventType;
using static BelraVex.ObmeRix.Core.VirtualValues.VirtualValueExtensions;
using Microsoft.CodeAnalysis;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
    public class V3141CSharpRule : ISingleErrorCodeRule,
                                   IVisitThrowExpressionRule,
                                   IVisitThrowStatementRule,
                                   IVisitInvocationExpressionRule,
                                   IVisitObjectCreationExpressionRule,
                                   IVisitAssignmentExpressionRule
    {
        #region IRuleInfo

        public string ErrorCode => "V3141";

        public uint Level => 2;

        public uint CWEId => 0;

        public AnalyzerType AnalyzerType => (AnalyzerType)4;

        #endregion

        #region Additional

        /// <summary>
        /// Selects the message wording in ApplyRule3141Arguments: argument messages that name the
        /// argument's position, or property-assignment messages.
        /// </summary>
        private enum MessageType
        {
            Method,
            Property
        };

        #endregion

        #region IVisitThrow

        /// <summary>
        /// Both throw forms hand their operand to the same direct check; a bare rethrow such as
        /// throw; has a null Expression and is dropped there.
        /// </summary>
        public void VisitThrowExpression(
            SemanticModelAdapter model,
            VisitInfo visitInfo,
            ThrowExpressionSyntax node,
            AnalysisResults results
        ) => ApplyRule3141Direct(model, visitInfo, node.Expression, results);

        public void VisitThrowStatement(
            SemanticModelAdapter model,
            VisitInfo visitInfo,
            ThrowStatementSyntax node,
            AnalysisResults results
        ) => ApplyRule3141Direct(model, visitInfo, node.Expression, results);

        #endregion

        #region IVisitInvocationExpression

        public void VisitInvocationExpression(
            SemanticModelAdapter model,
            VisitInfo visitInfo,
            InvocationExpressionSyntax node,
            AnalysisResults results
        )
        {
            if (node.ArgumentList == null)
                return;

            // Each argument expression is checked against the value container of the whole call
            // node, so annotations are read in the context of that call.
            ApplyRule3141Arguments(
                model,
                visitInfo,
                node.ArgumentList.Arguments.Select(x => x.Expression),
                results,
                node,
                MessageType.Method
            );
        }

        #endregion

        #region IVisitObjectCreationExpression

        public void VisitObjectCreationExpression(
            SemanticModelAdapter model,
            VisitInfo visitInfo,
            ObjectCreationExpressionSyntax node,
            AnalysisResults results
        )
        {
            if (node.ArgumentList == null)
                return;

            ApplyRule3141Arguments(
                model,
                visitInfo,
                node.ArgumentList.Arguments.Select(x => x.Expression),
                results,
                node,
                MessageType.Method
            );
        }

        #endregion

        #region IVisitAssignmentExpression

        public void VisitAssignmentExpression(
            SemanticModelAdapter model,
            VisitInfo visitInfo,
            AssignmentExpressionSyntax node,
            AnalysisResults results
        )
        {
            // Parentheses, casts and as-conversions are removed so a target such as (obj.Prop)
            // still resolves to the property symbol.
            var left = node.Left.SkipParenthesizeCastAndAs();

            var symbol = model.GetSymbol(left);
            // Only properties declared in source are checked, since metadata symbols have no
            // declaring syntax references; fields, locals and library properties are skipped. The
            // right-hand side is then treated as a single argument.
            if (symbol is not null &&
                symbol.Kind == SymbolKind.Property &&
                symbol.DeclaringSyntaxReferences.Any())
            {
                ApplyRule3141Arguments(
                    model,
                    visitInfo,
                    new List<ExpressionSyntax> { node.Right },
                    results,
                    node,
                    MessageType.Property
                );
            }
        }

        #endregion

        #region Added

        private void ApplyRule3141Direct(
            SemanticModelAdapter model,
            VisitInfo visitInfo,
            ExpressionSyntax node,
            AnalysisResults results
        )
        {
            // A null operand comes from a bare rethrow, which has nothing to check.
            if (node is null)
                return;

            // Wrappers are peeled in order, so (Exception)(e!) reduces to e for the literal and
            // constant checks; the unpeeled node is still used for the virtual value and the
            // report.
            var expr = node.SkipParenthesizeCastAndAs()
                           .SkipSuppressNullable()
                           .SkipParenthesize();

            // Throwing a literal null is not reported by this rule.
            if (expr is null ||
                expr.Kind() == SyntaxKind.NullLiteralExpression)
                return;

            // Constant fields are not reported.
            if (model.GetSymbol(expr) is IFieldSymbol { IsConst: true })
                return;

            var virtualValue = VirtualValuesUtils.GetReferenceVirtualValue(
                model,
                visitInfo.ParentContainer,
                node,
                true
            );

            // The report is dropped when the value's contract comes from something other than a
            // call and the throw sits inside some if statement that does not contain that contract
            // expression; contracts from invocations, including assignments of an invocation
            // result, never cause this skip.
            if (virtualValue.ContractExpression is not null &&
                !ContractExpressionIsInvocation(virtualValue.ContractExpression) &&
                node.Ancestors(true).Any(anc => anc is IfStatementSyntax ifstmt
                                             && !ifstmt.Contains(virtualValue.ContractExpression)))
                return;

            // All three conditions must hold: the value has been set, it is null or potentially
            // null, and it is not marked as null-suppressed.
            if (virtualValue.State == VirtualState.Set &&
                virtualValue.IsNullOrPotentialNull &&
                !virtualValue.IsNullSuppressedValue(true))
            {
                var msg = AnalysisResults.ChooseCorrectMessage(
                    AnalyzerResources.V3141Message,
                    string.Format(AnalyzerResources.V3141MessageVerbose, node.GetNormalizedText()),
                    AnalyzerResources.V3141MessageVerbose.Length
                );

                results.AppendError(this, node, msg);
            }
        }

        /// <summary>
        /// Returns true when the contract is a call, or an assignment whose right side, after
        /// unwrapping parentheses, casts, as and a ref expression, is a call; for example x = ref
        /// Get() yields true and x = y yields false.
        /// </summary>
        private bool ContractExpressionIsInvocation(SyntaxNode contractExpression)
        {
            if (contractExpression.IsKind(SyntaxKind.InvocationExpression))
                return true;

            if (contractExpression is AssignmentExpressionSyntax assignment)
            {
                var assignmentRight = assignment.Right.SkipParenthesizeCastAndAs();

                if (assignmentRight is RefExpressionSyntax refExpr)
                    assignmentRight = refExpr.Expression;

                if (assignmentRight.IsKind(SyntaxKind.InvocationExpression))
                    return true;
            }

            return false;
        }

        private void ApplyRule3141Arguments(
            SemanticModelAdapter model,
            VisitInfo visitInfo,
            IEnumerable<ExpressionSyntax> nodes,
            AnalysisResults results,
            ExpressionSyntax expression,
            MessageType message
        )
        {
            // The finder and its container are built once for the whole call and shared by every
            // argument lookup below.
            var virtualModel = VirtualValuesFinder.Create(model, visitInfo, expression);
            var valuesContainer = virtualModel.GetVirtualValuesContainer(expression);

            foreach (var node in nodes)
            {
                // Only the first reference value among the argument's annotated values is
                // examined; other kinds of values are ignored.
                var virtualValue = VirtualValuesUtils.GetAnnotatedValuesFromArgument(
                                                         model,
                                                         valuesContainer,
                                                         expression,
                                                         node,
                                                         visitInfo.ParentContainer.Walker.TimeoutAndGlobalCancellationToken
                                                     )
                                                     .OfType<ReferenceVirtualValue>()
                                                     .FirstOrDefault();
                // The annotation is looked up at this argument node; if there is no value or no
                // PotentialNullThrow annotation, utilization stays null and the argument is
                // skipped.
                var utilization = virtualValue?.FindAnnotation(UtilizationEventType.PotentialNullThrow, node);

                // Reports unless the value at the annotated site is a reference value marked as
                // null-suppressed; a non-reference value at the site is still reported.
                if (utilization is not null &&
                    (utilization.ValueAtSite is not ReferenceVirtualValue referenceAnnotation ||
                     !referenceAnnotation.IsNullSuppressedValue(true)))
                {
                    var annotatedValueName = $"'{utilization.Site.GetNormalizedText()}'";
                    // A trailing semicolon is trimmed from the argument text used in the message.
                    var nodeText = node.GetNormalizedText().TrimEnd(';');

                    string msg;

                    if (message == MessageType.Method)
                    {
                        // The enclosing ArgumentSyntax and then its ArgumentListSyntax are found
                        // by climbing from the expression; the casts hold because Method messages
                        // come only from nodes taken out of an argument list.
                        var arg = (ArgumentSyntax)node
                            .FirstAncestorOrSelf(
                                x => x.IsKind(SyntaxKind.Argument),
                                x => !x.IsKind(SyntaxKind.MethodDeclaration)
                            );

                        var argList = (ArgumentListSyntax)arg
                            .FirstAncestorOrSelf(
                                x => x.IsKind(SyntaxKind.ArgumentList),
                                x => !x.IsKind(SyntaxKind.MethodDeclaration)
                            );

                        // IndexOf is zero-based, so the argument at index 0 is passed as 1 and the
                        // one at index 2 as 3.
                        var argPositionAndName = EnvironmentUtils.GetOrdinal(
                            (ulong)(argList.Arguments.IndexOf(arg) + 1)
                        );

                        msg = AnalysisResults.ChooseCorrectMessage(
                            string.Format(AnalyzerResources.V3141MethodMessage, argPositionAndName, nodeText),
                            string.Format(
                                AnalyzerResources.V3141MethodMessageVerbose,
                                argPositionAndName,
                                annotatedValueName,
                                nodeText
                            ),
                            AnalyzerResources.V3141MethodMessageVerbose.Length
                        );
                    }
                    else if (message == MessageType.Property)
                    {
                        msg = AnalysisResults.ChooseCorrectMessage(
                            string.Format(AnalyzerResources.V3141PropertyMessage, nodeText),
                            string.Format(
                                AnalyzerResources.V3141PropertyMessageVerbose,
                                annotatedValueName,
                                nodeText
                            ),
                            AnalyzerResources.V3141PropertyMessageVerbose.Length
                        );
                    }
                    else
                    {
                        // Reached only for a MessageType value other than the two declared.
                        throw new ArgumentException();
                    }

                    // The report spans both the argument and the utilization site, and the return
                    // limits each call to one report even when several arguments qualify.
                    results.AppendError(this, AnalysisResults.GetPositionsOfNodes(node, utilization), msg);

                    return;
                }
            }
        }

        #endregion
    }
}
