/*
 * Checks an annotated call's index argument against the size of the collection it targets, and
 * records exception events on the virtual values involved when their ranges prove a violation. It
 * reads the method annotation, then collects three things: the index argument's integer virtual
 * value, an optional section-size argument, and the target collection's reference virtual value.
 * The target collection is an annotated argument or, if there is none, the invocation's caller.
 * The index's smallest possible value is compared with the collection's largest possible count.
 * Each event is appended to the offending virtual value together with a clone of that value.
 */
using System.Collections.Generic;
using System.Threading;
using System;
using System.Linq;
using System.Numerics;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Annotations;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Core.VirtualValues {
    public partial class VirtualValuesProcessor {
        /// <summary>
        /// Works only on calls whose annotation bounds some argument by collection count. It exits
        /// quietly whenever an argument, a value or a range set needed for a comparison is missing.
        /// </summary>
        private void SetInterproceduralCountSpecificAnnotations(
            ExpressionSyntax invocation,
            ArgumentListSyntax arguments,
            VirtualValuesContainer parentContainer)
        {
            var methodAnnotation = Model.GetMethodAnnotation(invocation as InvocationExpressionSyntax, true);
            if (methodAnnotation == null) return;
            if (!methodAnnotation.Arguments.Any(
                    arg =>
                        arg.ShouldBeLessThanOrEqualCollectionCount || arg.ShouldBeLessThanCollectionCount))
                return;
            var indexArgumentData =
                new ValueTuple<IntegerVirtualValue, SyntaxNode,
                    CSharpMethodArgumentAnnotation>(null, null, null);
            var workingSectionSizeArgumentData = new ValueTuple<IntegerVirtualValue, SyntaxNode>(null, null);
            var targetCollectionArgumentData = new ValueTuple<ReferenceVirtualValue, SyntaxNode>(null, null);
            foreach (var methodArgumentAnnotation in methodAnnotation.Arguments) {
                // If the call passes fewer arguments than an annotation's index needs, the whole
                // check is abandoned rather than just that annotation. For example, index 2 needs
                // a Count of at least 3.
                if (arguments.Arguments.Count < (methodArgumentAnnotation.ArgumentIndex + 1)) return;
                if (methodArgumentAnnotation.ShouldBeLessThanOrEqualCollectionCount ||
                    methodArgumentAnnotation.ShouldBeLessThanCollectionCount) {
                    var argExpression = arguments.Arguments[methodArgumentAnnotation.ArgumentIndex].Expression;
                    var indexVV = VirtualValuesUtils.GetIntegerVirtualValue(
                        Model,
                        parentContainer,
                        argExpression,
                        true, Walker.TimeoutAndGlobalCancellationToken);
                    // If several arguments carry a count bound, each one overwrites the previous
                    // one, so only the last is checked.
                    indexArgumentData =
                        new ValueTuple<IntegerVirtualValue, SyntaxNode,
                            CSharpMethodArgumentAnnotation>(indexVV, argExpression, methodArgumentAnnotation);
                    continue;
                }

                if (methodArgumentAnnotation.TargetCollection) {
                    // A second argument marked as target collection ends the check, so at most one
                    // collection is ever compared.
                    if (targetCollectionArgumentData != (null, null)) return;
                    var argExpression = arguments.Arguments[methodArgumentAnnotation.ArgumentIndex].Expression;
                    var targetCollectionVV = VirtualValuesUtils.GetReferenceVirtualValue(
                        Model,
                        parentContainer,
                        argExpression,
                        true, Walker.TimeoutAndGlobalCancellationToken);
                    targetCollectionArgumentData = (targetCollectionVV, argExpression);
                    continue;
                }

                if (methodArgumentAnnotation.WorkingSectionSize) {
                    var argExpression = arguments.Arguments[methodArgumentAnnotation.ArgumentIndex].Expression;
                    var sectionSizeVV = VirtualValuesUtils.GetIntegerVirtualValue(
                        Model,
                        parentContainer,
                        argExpression,
                        true, Walker.TimeoutAndGlobalCancellationToken);
                    // As with the index, a later section-size argument replaces an earlier one.
                    workingSectionSizeArgumentData = (sectionSizeVV, argExpression);
                }
            }

            // With no collection argument, the receiver is used instead, e.g. list in
            // list.Method(i).
            if (targetCollectionArgumentData == (null, null)) {
                var caller = (invocation as InvocationExpressionSyntax).GetCaller();
                var targetCollectionVV = VirtualValuesUtils.GetReferenceVirtualValue(
                    Model,
                    parentContainer,
                    caller,
                    true, Walker.TimeoutAndGlobalCancellationToken);
                targetCollectionArgumentData = (targetCollectionVV, caller);
            }

            // Without an index argument, or with a default index value, nothing can be compared
            // and no event is recorded.
            if (indexArgumentData == (null, null, null) || indexArgumentData.Item1.IsDefault) return;

            var argFromAnnotationRanges = indexArgumentData.Item1.GetRanges();
            var callerSizeRanges = targetCollectionArgumentData.Item1.Count.GetRanges();
            // Empty range lists on either side would make Min or Max throw, so the method returns
            // first.
            if (argFromAnnotationRanges.Count == 0 || callerSizeRanges.Count == 0) {
                return;
            }

            // These are the most favourable bounds: the smallest index the argument can take and
            // the largest count the collection can have. A violation is reported only when even
            // these clash. For example, index ranges [5,7] and count ranges [0,4] give 5 > 4.
            var argLow = argFromAnnotationRanges.Min(range => range.Low);
            var callerHigh = callerSizeRanges.Max(range => range.High);
            // The precise-high ranges give a second test: if even the lowest exact upper bound of
            // the index exceeds the largest count, the call is flagged even though argLow alone
            // would pass.
            var argHighPreciseRanges = argFromAnnotationRanges.Where(range => range.IsHighPrecise);

            // With the less-or-equal bound, an index equal to the count is allowed, so the
            // comparison is strict. Index 4 against a maximum count of 4 records nothing here.
            if (indexArgumentData.Item3.ShouldBeLessThanOrEqualCollectionCount &&
                (argLow > callerHigh ||
                 (argHighPreciseRanges.Any() && argHighPreciseRanges.Min(range => range.High) > callerHigh))) {
                targetCollectionArgumentData.Item1.AppendUtilizationEvent(
                    targetCollectionArgumentData.Item2,
                    UtilizationEventType.IndexGreaterThanCollectionCountException,
                    invocation,
                    targetCollectionArgumentData.Item1.Clone(false)
                );
                indexArgumentData.Item1.AppendUtilizationEvent(
                    indexArgumentData.Item2,
                    UtilizationEventType.IndexGreaterThanCollectionCountException,
                    invocation,
                    indexArgumentData.Item1.Clone(false)
                );
            } else if (indexArgumentData.Item3.ShouldBeLessThanCollectionCount) {
                // With the less-than bound, equality already fails. Index 4 against a maximum
                // count of 4 gives 4 >= 4, and both the collection and the index get an event.
                if (argLow >= callerHigh ||
                    (argHighPreciseRanges.Any() && argHighPreciseRanges.Min(range => range.High) >= callerHigh)) {
                    targetCollectionArgumentData.Item1.AppendUtilizationEvent(
                        targetCollectionArgumentData.Item2,
                        UtilizationEventType.IndexGreaterThanOrEqualCollectionCountException,
                        invocation,
                        targetCollectionArgumentData.Item1.Clone(false)
                    );
                    indexArgumentData.Item1.AppendUtilizationEvent(
                        indexArgumentData.Item2,
                        UtilizationEventType.IndexGreaterThanOrEqualCollectionCountException,
                        invocation,
                        indexArgumentData.Item1.Clone(false)
                    );
                }
            }

            // Section checks run whether or not a count event was just recorded, and they reuse
            // argLow and callerHigh from above.
            if (methodAnnotation.FormForwardSection || methodAnnotation.FormBackwardSection) {
                if (workingSectionSizeArgumentData == (null, null) ||
                    workingSectionSizeArgumentData.Item1.IsDefault) return;
                var sectionSizeRanges = workingSectionSizeArgumentData.Item1.GetRanges();
                if (sectionSizeRanges.Count == 0) return;
                // Only the smallest possible size is used, so the test fails only when every size
                // is too large.
                var sizeLow = sectionSizeRanges.Min(range => range.Low);
                if (methodAnnotation.FormForwardSection) {
                    // A forward section starts at the index and runs for the size. For example,
                    // argLow 3 plus sizeLow 2 gives 5, which exceeds callerHigh 4, so the
                    // collection, the size and the index each get an event.
                    if (argLow + sizeLow > callerHigh) {
                        targetCollectionArgumentData.Item1.AppendUtilizationEvent(
                            targetCollectionArgumentData.Item2,
                            UtilizationEventType.InvalidSectionExceptionArgument,
                            invocation,
                            targetCollectionArgumentData.Item1.Clone(false)
                        );
                        workingSectionSizeArgumentData.Item1.AppendUtilizationEvent(
                            workingSectionSizeArgumentData.Item2,
                            UtilizationEventType.InvalidSectionExceptionArgument,
                            invocation,
                            workingSectionSizeArgumentData.Item1.Clone(false)
                        );
                        indexArgumentData.Item1.AppendUtilizationEvent(
                            indexArgumentData.Item2,
                            UtilizationEventType.InvalidSectionExceptionArgument,
                            invocation,
                            indexArgumentData.Item1.Clone(false)
                        );
                    }
                } else if (methodAnnotation.FormBackwardSection) {
                    // A backward section ends at the index, so it can hold at most index + 1
                    // elements. The largest index is used to give the widest allowance.
                    var argHigh = argFromAnnotationRanges.Max(range => range.High);
                    // For example, argHigh 2 allows 3 elements, so sizeLow 4 is flagged. Only the
                    // index and the size receive events here; the collection's count is not
                    // involved.
                    if (sizeLow > (argHigh + 1)) {
                        indexArgumentData.Item1.AppendUtilizationEvent(
                            indexArgumentData.Item2,
                            UtilizationEventType.InvalidSectionExceptionArgument,
                            invocation,
                            indexArgumentData.Item1.Clone(false)
                        );
                        workingSectionSizeArgumentData.Item1.AppendUtilizationEvent(
                            workingSectionSizeArgumentData.Item2,
                            UtilizationEventType.InvalidSectionExceptionArgument,
                            invocation,
                            workingSectionSizeArgumentData.Item1.Clone(false)
                        );
                    }
                }
            }
        }
    }
}
