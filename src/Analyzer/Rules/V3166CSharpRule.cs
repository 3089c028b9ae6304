/*
 * Flags a parameterless SingleOrDefault call on an IEnumerable<T> whose element count, as tracked
 * by virtual values, is known to exceed one, a case where Enumerable.SingleOrDefault throws
 * InvalidOperationException. VisitInvocationExpression filters calls by argument count, name and
 * extension signature, then ApplyRule3166 inspects the count ranges of the receiver and reports at
 * most one error per call.
 */
using System.Collections.Generic;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using EvbenorReportsLibrary.AnalyzerReport.Enums;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.Core.VirtualValues;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
    public class V3166CSharpRule : ISingleErrorCodeRule, IVisitInvocationExpressionRule
    {
        public string ErrorCode => "V3166";
        public uint Level => 2;
        public uint CWEId => 628;
        public AnalyzerType AnalyzerType => AnalyzerType.SemanticCSharp;

        public void VisitInvocationExpression(SemanticModelAdapter model, VisitInfo visitInfo, InvocationExpressionSyntax node,
            AnalysisResults results)
        {
            // Calls that pass a predicate or any other argument are left alone; only the
            // zero-argument form is checked.
            if (node.ArgumentList is null || node.ArgumentList.Arguments.Count != 0)
                return;
            if (node.GetMethodName() != "SingleOrDefault")
                return;
            // The unbound type of the extension's first (this) parameter is compared, so only the
            // Enumerable extension on IEnumerable<T> matches.
            if ((model.GetSymbol(node) as IMethodSymbol)?.ReducedFrom?.OriginalDefinition.Parameters[0].Type.FullName() != "System.Collections.Generic.IEnumerable<TSource>")
                return;

            ApplyRule3166(model, visitInfo, results, node.Expression?.GetExpression(), node);
        }

        private void ApplyRule3166(SemanticModelAdapter model, VisitInfo visitInfo, AnalysisResults results,
            ExpressionSyntax? collection, InvocationExpressionSyntax invocation)
        {
            if (collection is null)
                return;

            // The receiver's reference virtual value supplies a Count, and its ranges are read; a
            // missing Count or an empty range list ends the check without an error.
            var ranges = VirtualValuesUtils.GetReferenceVirtualValue(model,
                visitInfo.ParentContainer,
                collection,
                true).Count?.GetRanges();

            if (ranges is null || ranges.Count == 0)
                return;

            foreach (var range in ranges)
            {
                // A lower bound above one means the collection holds at least two items, so a
                // range such as [2, 5] is reported at once.
                if (range.Low > 1)
                {
                    AppendError(results, collection, invocation);
                    return;
                }

                // A range such as [0, 3] is also reported when its upper bound is marked precise,
                // but an upper bound of long.MaxValue is never treated as evidence.
                if (range.High > 1 && range.High != long.MaxValue && range.IsHighPrecise)
                {
                    AppendError(results, collection, invocation);
                    return;
                }
            }
        }

        private void AppendError(AnalysisResults results, ExpressionSyntax collection, InvocationExpressionSyntax invocation)
        {
            var message = AnalyzerResources.V3166Message;
            var messageVerbose = string.Format(AnalyzerResources.V3166MessageVerbose, collection.GetNormalizedText());

            // The verbose format string is passed again as the last argument, alongside the
            // already formatted message.
            results.AppendError(this, invocation, message, messageVerbose, null, null, AnalyzerResources.V3166MessageVerbose);
        }
    }
}
