/*
 * Reports explicit casts to a non-nullable value type whose operand may be null, plus call
 * arguments and property values that flow analysis shows will later reach such a cast. Direct
 * casts are handled by VisitCastExpression. Invocations, object creations and property assignments
 * pass each value to CheckArguments, which looks for an explicit-cast annotation on the value's
 * reference virtual value and reports at both the argument and the cast site. Both paths filter
 * casts through IsRuleException, and every report carries the "SEC-NULL" tag.
 */
using System;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.CommonTypes;
using BelraVex.ObmeRix.Core.VirtualValues;
using EvbenorReportsLibrary.AnalyzerReport.Enums;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
    public class V3148CSharpRule :
        ISingleErrorCodeRule,
        IVisitCastExpressionRule,
        IVisitInvocationExpressionRule,
        IVisitObjectCreationExpressionRule,
        IVisitAssignmentExpressionRule
    {
        public string ErrorCode => "V3148";

        public uint Level => 2;

        /// <summary>
        /// Classifies findings under CWE-476, the NULL pointer dereference category.
        /// </summary>
        public uint CWEId => 476;

        public AnalyzerType AnalyzerType => AnalyzerType.Security;

        public void VisitCastExpression(
            SemanticModelAdapter model,
            VisitInfo visitInfo,
            CastExpressionSyntax node,
            AnalysisResults results
        )
        {
            if (IsRuleException(model, visitInfo, node))
            {
                return;
            }

            var castValue = model.GetReferenceVirtualValue(visitInfo.ParentContainer, node.Expression, true);

            // Reports only a value whose state is Set, that is null or potentially null, and that
            // is not marked as null-suppressed.
            if (
                castValue.State != VirtualState.Set
                || !castValue.IsNullOrPotentialNull
                || castValue.IsNullSuppressedValue(true)
            )
            {
                return;
            }

            // The verbose message embeds the text of the cast operand.
            var fullMessage = string.Format
            (
                AnalyzerResources.V3148MessageVerbose,
                node.Expression
            );

            results.AppendError(
                this,
                node,
                AnalyzerResources.V3148Message,
                fullMessage,
                Level,
                null,
                "",
                new[] { "SEC-NULL" });
        }

        /// <summary>
        /// Returns true for casts this rule skips. Both the direct path and the argument path use
        /// it, so a change here affects both kinds of report.
        /// </summary>
        private bool IsRuleException
        (
            SemanticModelAdapter model,
            VisitInfo visitInfo,
            CastExpressionSyntax node
        )
        {
            // A target written with `?`, such as `(int?)x`, accepts null, so there is nothing to
            // report.
            if (node.Type is NullableTypeSyntax)
            {
                return true;
            }

            // A cast bound to a Conversion method is a call to a user-defined operator, not an
            // unboxing.
            if (model.GetSymbol(node) is IMethodSymbol method
                && method.MethodKind == MethodKind.Conversion)
            {
                return true;
            }

            if (node.IsInsideUnitTestMarked(model))
            {
                return true;
            }

            var typeSymbol = model.GetTypeSymbol(node.Type);

            // Only non-nullable value types remain past this check; unboxing null into one of
            // these throws at run time. Unresolved types are skipped rather than guessed.
            if (
                    typeSymbol is null
                || !typeSymbol.IsValueType
                ||  typeSymbol.IsNullable()
            )
            {
                return true;
            }

            // The predicate descends into every child node, so a typeof anywhere in the operand,
            // even inside a lambda, exempts the cast.
            if (node.Expression.DescendantNodes(_ => true).Any(x => x is TypeOfExpressionSyntax))
            {
                return true;
            }

            return false;
        }

        public void VisitAssignmentExpression
        (
            SemanticModelAdapter model,
            VisitInfo visitInfo,
            AssignmentExpressionSyntax node,
            AnalysisResults results
        )
        {
            // Only property assignments are checked. The right side is treated as the setter's
            // argument, and -1 selects the property wording of the message.
            if (model.GetSymbol(node.Left)?.Kind == SymbolKind.Property)
            {
                CheckArguments(model, visitInfo, node.Right, node.Left, -1);
            }
        }

        public void VisitInvocationExpression
        (
            SemanticModelAdapter model,
            VisitInfo visitInfo,
            InvocationExpressionSyntax node,
            AnalysisResults results
        )
        {
            if (node.ArgumentList is null)
            {
                return;
            }

            // Positions passed on are 1-based so messages can name ordinals; the argument at index
            // 2 is reported as the 3rd.
            for (var i = 0; i < node.ArgumentList.Arguments.Count; ++i)
            {
                CheckArguments
                (
                    model,
                    visitInfo,
                    node.ArgumentList.Arguments[i].Expression,
                    node,
                    i + 1
                );
            }
        }

        public void VisitObjectCreationExpression
        (
            SemanticModelAdapter model,
            VisitInfo visitInfo,
            ObjectCreationExpressionSyntax node,
            AnalysisResults results
        )
        {
            // An object creation written with only an initializer has no argument list.
            if (node.ArgumentList is null)
            {
                return;
            }

            for (var i = 0; i < node.ArgumentList.Arguments.Count; ++i)
            {
                CheckArguments
                (
                    model,
                    visitInfo,
                    node.ArgumentList.Arguments[i].Expression,
                    node,
                    i + 1
                );
            }
        }

        private void CheckArguments
        (
            SemanticModelAdapter model,
            VisitInfo visitInfo,
            ExpressionSyntax argument,
            ExpressionSyntax invocation,
            int argNum
        )
        {
            if (invocation.IsInsideUnitTestMarked(model))
            {
                return;
            }

            // The finder is rebuilt for each argument, scoped to the call, and uses the walker's
            // timeout and cancellation token.
            var finder = VirtualValuesFinder.Create
            (
                model,
                visitInfo.ParentContainer,
                invocation,
                visitInfo.ParentContainer.Walker.TimeoutAndGlobalCancellationToken
            );

            // Only the first reference virtual value among the argument's annotated values is
            // examined; any others are ignored.
            var refValue = model.GetAnnotatedValuesFromArgument
                (
                    finder.GetVirtualValuesContainer(invocation),
                    invocation,
                    argument,
                    visitInfo.ParentContainer.Walker.TimeoutAndGlobalCancellationToken
                )
                .OfType<ReferenceVirtualValue>()
                .FirstOrDefault();

            // This looks up the recorded event where the argument's value was explicitly cast,
            // typically inside the callee or setter.
            var annotation = refValue
                ?.FindAnnotation<UtilizationEventType>
                    (UtilizationEventType.ExplisitCast, argument, null);

            // The pattern binds castNode. The method stops if there is no annotation, if the site
            // is not a cast, or if the value at the cast was null-suppressed.
            if
            (
                    annotation?.Site is not CastExpressionSyntax castNode
                || (annotation.ValueAtSite as ReferenceVirtualValue)?.IsNullSuppressedValue(true) is true
            )
            {
                return;
            }


            // The cast reached through the argument is filtered by the same exceptions as a direct
            // cast.
            if (IsRuleException(model, visitInfo, castNode))
            {
                return;
            }

            // The value must be possibly null both at the cast site and, in the next check, at the
            // call site; either alone is not reported.
            if ((annotation.ValueAtSite as ReferenceVirtualValue)?.IsNullOrPotentialNull is not true)
            {
                return;
            }

            var argValue = model.GetReferenceVirtualValue(visitInfo.ParentContainer, argument, true);

            if (argValue.State != VirtualState.Set || !argValue.IsNullOrPotentialNull)
            {
                return;
            }

            string shortMessage;
            string fullMessage;

            // A negative argNum comes only from VisitAssignmentExpression; both argument loops
            // pass values of 1 or more.
            if (argNum < 0)
            {
                shortMessage = string.Format
                (
                    AnalyzerResources.V3148MessageProp
                );

                fullMessage = string.Format
                (
                    AnalyzerResources.V3148MessagePropVerbose,
                    invocation.GetNormalizedText()
                );
            }
            else
            {
                var numOrdinal = EnvironmentUtils.GetOrdinal((ulong) argNum);

                shortMessage = string.Format
                (
                    AnalyzerResources.V3148MessageMethod,
                    numOrdinal
                );

                fullMessage = string.Format
                (
                    AnalyzerResources.V3148MessageMethodVerbose,
                    numOrdinal,
                    argument.GetNormalizedText()
                );
            }

            // Positions cover both the argument and the annotated cast site, and the level is
            // passed as null, unlike on the direct path.
            visitInfo.Results.AppendError
            (
                this,
                AnalysisResults.GetPositionsOfNodes(argument, annotation),
                shortMessage,
                fullMessage,
                null,
                null,
                "",
                new[] { "SEC-NULL" }
            );
        }
    }
}
