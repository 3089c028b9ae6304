/*
 * Applies library method annotations to the virtual values that the syntax-walking evaluator
 * records per invocation, and helps decide how interprocedural results reach properties. Annotated
 * calls tag their result values with origins: must-be-used, file path, or concatenation without a
 * separator. When no reference result exists for that last case, one is created. State is shared
 * through the Results map, which is keyed by syntax node.
 */
using System.Threading;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Annotations;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Core.Utils;
using Newtonsoft.Json;

namespace BelraVex.ObmeRix.Core.VirtualValues
{
    public partial class VirtualValuesEvaluator : CSharpSyntaxWalker
    {
        private void SetLibAnnotationsToVirtual(InvocationExpressionSyntax node)
        {
            var methodAnnotation = Model.GetMethodAnnotation(node);
            // Both conditions must hold, because every later step indexes Results[node] directly.
            if (methodAnnotation == null || !Results.ContainsKey(node)) return;
            if (methodAnnotation.IsGetValueBeSureToUse)
            {
                // The must-be-used origin goes on every result of the call, whatever its kind.
                foreach (var virtualVariable in Results[node])
                {
                    virtualVariable.GetValue().AppendOrigin(node, OriginType.HasToBeUsed);
                }
            }

            if (methodAnnotation.ReturnValue?.FilePath == true)
            {
                // Every reference result receives the file path origin; other results are
                // left untouched.
                foreach (var referenceVar in Results[node].Where(v => v is ReferenceVariable))
                {
                    referenceVar.GetValue().AppendOrigin(node, OriginType.FilePath);
                }
            }

            // The concatenation step runs only when the formatting check reports a problem. The
            // origins added above stay either way.
            if (!IncorrectConcatenationUtils.IsIncorrectFormatting(node, Model, GetValueFromResults<StringVirtualValue>,
                    out var annotation)) return;

            var referenceVariables = Results[node].OfType<ReferenceVariable>();
            if (referenceVariables.Count() > 0)
            {
                foreach (var referenceVariable in referenceVariables)
                {
                    referenceVariable.Value.AppendOrigin(node, OriginType.ConcatenationWithoutSeparator, annotation);
                }
            }
            else
            {
                // With no reference result to tag, a fresh reference value carries the origin. It
                // points at the node named in the annotation if one is found, otherwise at the
                // invocation, and is then added to Results.
                var referenceVariable = new ReferenceVirtualValue();
                var originatingNode = annotation?.FindAnnotation<OriginType>(OriginType.ConcatenationWithoutSeparator)
                    ?.OriginatingNode;
                if (originatingNode != null)
                {
                    referenceVariable.AppendOrigin(originatingNode, OriginType.ConcatenationWithoutSeparator, annotation);
                }
                else
                {
                    referenceVariable.AppendOrigin(node, OriginType.ConcatenationWithoutSeparator, annotation);
                }

                Results[node].Add(new ReferenceVariable(node, null, referenceVariable));
            }
        }

        private bool NeedToAppendInterprocResultsForProperty(ExpressionSyntax propertyExpression, VirtualValuesContainer container)
        {
            // Returns false when no container variable is set or carries a taint or utilization
            // annotation.
            if (!container.AllVariables.Any(var => var.GetValue().State == VirtualState.Set || 
                var.GetValue().Annotations.Any(a => a is TaintAnnotation || a is VariableAnnotation<UtilizationEventType>))) return false;
            
            // Also returns false when the property already has a set value and the container holds
            // an imprecise one. That covers a reference of unknown nullness, several string
            // candidates, or several integer ranges. It also covers a single integer range wider
            // than one point, so 1..5 counts but 3..3 does not.
            if (GetVirtualVariables(propertyExpression, true, true).Any(@var => var.GetValue().State == VirtualState.Set)
                && container.AllVariables.Any(@var =>
                    {
                        if (@var.GetValue() is ReferenceVirtualValue { IsNull: null }) return true;
                        if (@var.GetValue() is StringVirtualValue { Values.Count: > 1 }) return true;
                        return @var.GetValue() is IntegerVirtualValue integerValue
                               && (integerValue.GetRanges().Count > 1
                                   || integerValue.GetRanges().Any(range => range.High != range.Low));
                    }
                ))
            {
                return false;
            }

            return true;
        }

        private HashSet<IEvent> CloneInterprocEventsAndUpdateOriginatingNode(HashSet<IEvent> interproceduralEvents, SyntaxNode interprocNode)
        {
            var newEvents = new HashSet<IEvent>(interproceduralEvents.Count);

            foreach (var rootEvent in interproceduralEvents)
            {
                // Only the clone has its OriginatingNode set; the input set itself is not changed.
                var newEvent = rootEvent.Clone();
                newEvent.OriginatingNode = interprocNode;
                newEvents.Add(newEvent);
            }
            
            return newEvents;
        }
    }
}
