/*
 * Reports session-expiration timeouts that are negative or longer than 119 minutes. Assignments to
 * properties annotated as session expiration times are checked directly: the precise bounds of the
 * assigned integer's ranges are converted to minutes through a per-property factor table, and the
 * first offending bound gives one warning. Calls, object creations and assignments to other
 * source-declared properties go through an argument-based path. That path looks for an integer
 * value carrying a session-expiration annotation from an assignment elsewhere, applies the same
 * conversion and limits, and reports at the argument and that site. Negative values are reported
 * at level 1 and too-large ones at level 2.
 */
using EvbenorReportsLibrary.AnalyzerReport.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Annotations;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.CommonTypes;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.Core.VirtualValues;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
    public class V5617CSharpRule : ISingleErrorCodeRule, ISASTRuleInfo, IVisitAssignmentExpressionRule, IVisitInvocationExpressionRule, IVisitObjectCreationExpressionRule
    {
        public string ErrorCode => "V5617";

        public uint Level => 1;

        public uint CWEId => 613U;

        public IEnumerable<string> SASTIds { get; } =
            new[]
            {
                AnalysisResults.GetOWASPId(3,3,2)
            };

        /// <summary>
        /// Maps a property's full name (containing type name, a dot, then the property name) to the
        /// factor that turns its raw value into minutes. The factor is 1/60000 for a millisecond
        /// value and 1 for a value already in minutes, so 600,000 milliseconds becomes 10 minutes.
        /// </summary>
        private Dictionary<string, double> _propertyFullNameAndCoefOfMinutesConversion = new Dictionary<string, double>
        {
            { "System.Net.WebRequest.Timeout", 1.0f / 60000.0f },
            { "System.Web.SessionState.HttpSessionState.Timeout", 1 }
        };

        public AnalyzerType AnalyzerType => AnalyzerType.CSharp;

        /// <summary>
        /// Upper limit in minutes; a value of 119 passes and 120 is reported as too large.
        /// </summary>
        private const ushort MaxExpirationTimeBound = 119;

        /// <summary>
        /// Converts one range bound into minutes for the given property and returns false with null
        /// when no table entry matches, so callers skip that bound. A negative bound returns -1
        /// before any lookup, so the caller's negative check fires for every property, listed in
        /// the table or not.
        /// </summary>
        private bool TryGetTimeoutValueInMinutes(IPropertySymbol timeoutProp, BigInteger timeoutValue, out long? minutes)
        {
            if (timeoutValue < 0)
            {
                minutes = -1;
                return true;
            }

            // Clamps bounds above int.MaxValue because the explicit BigInteger-to-int conversion
            // would throw OverflowException on them. The negative case has already returned, so
            // the cast only sees 0 through int.MaxValue.
            long validTimeoutValue = timeoutValue > int.MaxValue ? int.MaxValue : (int)timeoutValue;

            var propName = timeoutProp.Name;
            var typeNames = timeoutProp.ContainingType
                .GetAllBaseTypesAndSelf();

            // Tries the property name under each type GetAllBaseTypesAndSelf yields; the first
            // full name found in the table supplies the factor and later types are not tried.
            foreach (var containingTypeSymbol in typeNames)
            {
                string propertyFullName = containingTypeSymbol.FullName() + "." + propName;
                if (_propertyFullNameAndCoefOfMinutesConversion.TryGetValue(propertyFullName, out double minutesPerMilisecond))
                {
                    // Rounds to the nearest minute: HttpSessionState.Timeout = 180 gives 180 * 1 =
                    // 180, above the limit, while WebRequest.Timeout = 600000 gives 10.
                    minutes = (long)Math.Round(validTimeoutValue * minutesPerMilisecond);
                    return true;
                }
            }

            minutes = null;
            return false;
        }

        /// <summary>
        /// Direct check of an assignment to a property. Only properties whose annotation sets
        /// UsedAsSessionExpirationTime get the range check. Other properties with a source
        /// declaration are handed to the argument-based path, and the rest are ignored.
        /// </summary>
        public void VisitAssignmentExpression(SemanticModelAdapter model, VisitInfo visitInfo, AssignmentExpressionSyntax node, AnalysisResults results)
        {
            if (!model.TryGetSymbol<IPropertySymbol>(node.Left, out var symbol))
                return;

            if (CheckForRequirements(model, node))
            {
                // The integer virtual value is taken for the whole assignment node, under the
                // walker's shared timeout and cancellation token.
                var integerValue = VirtualValuesUtils.GetIntegerVirtualValue(model,
                    visitInfo.ParentContainer, node,
                    visitInfo.ParentContainer.Walker.TimeoutAndGlobalCancellationToken);
                // A value still in a default range has no known bounds, so nothing is reported.
                if (integerValue.IsOneOfDefaultRanges())
                    return;

                foreach (var range in integerValue.GetRanges())
                {
                    // Both ends of each range are examined, but only precise ones are converted.
                    // For a precise range [60, 200] on HttpSessionState.Timeout, 60 passes and 200
                    // exceeds 119, which gives the level-2 warning.
                    var possibleBounds = new[] { (range.Low, range.IsLowPrecise), (range.High, range.IsHighPrecise) };
                    foreach ((var bound, var isBoundPrecise) in possibleBounds)
                    {
                        if (isBoundPrecise && TryGetTimeoutValueInMinutes(symbol, bound, out var minutes))
                        {
                            // The negative check runs first for each bound, and each report
                            // returns at once, so an assignment gets at most one warning.
                            if (minutes < 0)
                            {
                                string verbose = string.Format(AnalyzerResources.V5617MessageNegativeValueVerbose, node.Right.GetNormalizedText());
                                results.AppendError(
                                    this,
                                    node,
                                    AnalyzerResources.V5617MessageNegativeValue,
                                    verbose,
                                    level: 1,
                                    verbMsgFormatString: AnalyzerResources.V5617MessageNegativeValueVerbose,
                                    securityTags: new[] { "SEC-SECURITY" });
                                return;
                            }
                            if (minutes > MaxExpirationTimeBound)
                            {
                                string verbose = string.Format(AnalyzerResources.V5617MessageLargeValueVerbose, node.Right.GetNormalizedText());
                                results.AppendError(
                                    this,
                                    node,
                                    AnalyzerResources.V5617MessageLargeValue,
                                    verbose,
                                    level: 2,
                                    verbMsgFormatString: AnalyzerResources.V5617MessageLargeValueVerbose,
                                    securityTags: new[] { "SEC-SECURITY" });
                                return;
                            }
                        }
                    }
                }
            }
            else
            {
                // The assignment itself is passed to the argument-based check; its message then
                // uses the property wording because the node is neither a call nor an object
                // creation.
                if (symbol.DeclaringSyntaxReferences.Length > 0)
                    ApplyRuleInterprocedural(model, visitInfo, node, results);
            }
        }

        /// <summary>
        /// Calls and object creations get no direct range check, only the argument-based one.
        /// </summary>
        public void VisitInvocationExpression(SemanticModelAdapter model, VisitInfo visitInfo, InvocationExpressionSyntax node, AnalysisResults results)
        {
            ApplyRuleInterprocedural(model, visitInfo, node, results);
        }

        public void VisitObjectCreationExpression(SemanticModelAdapter model, VisitInfo visitInfo, ObjectCreationExpressionSyntax node, AnalysisResults results)
        {
            ApplyRuleInterprocedural(model, visitInfo, node, results);
        }

        /// <summary>
        /// Checks the arguments of a call, object creation or assignment for integer values whose
        /// annotation marks them as a session expiration time set by assigning a property. It
        /// reports the first bound that converts to a negative or over-limit number of minutes. The
        /// first report ends the method, so later arguments are not examined.
        /// </summary>
        private void ApplyRuleInterprocedural(
            SemanticModelAdapter model,
            VisitInfo visitInfo,
            ExpressionSyntax invocation,
            AnalysisResults results)
        {
            var args = invocation.GetArgumentExpressions(model);
            // With no arguments there is nothing to trace, and no container is built.
            if (args.Count == 0)
                return;
            // One virtual-values container is built for the whole expression and shared by every
            // argument lookup.
            var container = VirtualValuesFinder.Create(model, visitInfo.ParentContainer, invocation, visitInfo.ParentContainer.Walker.TimeoutAndGlobalCancellationToken)
                .GetVirtualValuesContainer(invocation);

            // Incremented before use, so the index passed to the message is 1-based: the first
            // argument is 1.
            int argCount = 0;
            foreach (var arg in args)
            {
                argCount++;
                // Only the first integer virtual value among the argument's annotated values is
                // examined.
                var annotatedValue = model
                    .GetAnnotatedValuesFromArgument(container, invocation, arg, visitInfo.ParentContainer.Walker.TimeoutAndGlobalCancellationToken)
                    .OfType<IntegerVirtualValue>()
                    .FirstOrDefault();
                // A missing integer value leaves the annotation null, which fails the pattern
                // below and skips the argument.
                var abstractAnn = annotatedValue?.FindAnnotation(UtilizationEventType.UsedAsSessionExpirationTime);
                // The annotation must carry the integer value it had at its site, and that site
                // must be an assignment to a property; the property selects the minutes factor.
                if (abstractAnn is VariableAnnotation<UtilizationEventType> ann &&
                    ann.ValueAtSite is IntegerVirtualValue val &&
                    ann.Site is AssignmentExpressionSyntax asAnn &&
                    model.TryGetSymbol<IPropertySymbol>(asAnn.Left, out var symbol))
                {
                    // Bounds from all ranges are flattened into one sequence. Unlike the direct
                    // path, default ranges are not skipped first; imprecise bounds are still
                    // skipped below.
                    var possibleBounds = val.GetRanges().SelectMany(r => new[] { (r.Low, r.IsLowPrecise), (r.High, r.IsHighPrecise) });
                    foreach ((var bound, var isBoundPrecise) in possibleBounds)
                    {
                        if (isBoundPrecise && TryGetTimeoutValueInMinutes(symbol, bound, out var minutes))
                        {
                            if (minutes < 0)
                            {
                                AppendInterproceduralMessage(invocation, arg, ann, MessageKind.NegativeValue, results, argCount);
                                return;
                            }
                            if (minutes > MaxExpirationTimeBound)
                            {
                                AppendInterproceduralMessage(invocation, arg, ann, MessageKind.LargeValue, results, argCount);
                                return;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// True only when the left side is a property whose annotation exists and sets
        /// UsedAsSessionExpirationTime; a missing annotation gives false.
        /// </summary>
        private bool CheckForRequirements(SemanticModelAdapter model, AssignmentExpressionSyntax node)
        {
            if (model.TryGetSymbol<IPropertySymbol>(node.Left, out var symbol))
            {
                var ann = model.GetPropertyAnnotation(symbol);
                if (ann != null)
                {
                    return ann.UsedAsSessionExpirationTime;
                }
            }
            return false;
        }

        private enum MessageKind { NegativeValue, LargeValue }

        /// <summary>
        /// Builds and appends an argument-based warning. For calls and object creations the verbose
        /// text gets the argument's ordinal, its text and the word "method" or "constructor". Any
        /// other node gets the property wording with only the argument text. Negative values are
        /// level 1 and large ones level 2, as on the direct path.
        /// </summary>
        private void AppendInterproceduralMessage(ExpressionSyntax invoc,
            ExpressionSyntax arg, VariableAnnotation<UtilizationEventType> annotation, MessageKind messageKind, AnalysisResults results, int i)
        {
            string message, verboseMessage, formattedVerboseMessage, kindStr;
            uint level;
            if (invoc.IsKindEqual(SyntaxKind.InvocationExpression, SyntaxKind.ObjectCreationExpression))
            {
                if (messageKind == MessageKind.NegativeValue)
                {
                    level = 1;
                    message = AnalyzerResources.V5617MessageNegativeValueInterprocedural;
                    verboseMessage = AnalyzerResources.V5617MessageNegativeValueInterproceduralVerbose;
                }
                else
                {
                    level = 2;
                    message = AnalyzerResources.V5617MessageLargeValueInterprocedural;
                    verboseMessage = AnalyzerResources.V5617MessageLargeValueInterproceduralVerbose;
                }
                // The same word fills both the short and the verbose message.
                kindStr = invoc.IsKind(SyntaxKind.ObjectCreationExpression) ? "constructor" : "method";
                message = string.Format(message, kindStr);
                formattedVerboseMessage = string.Format(verboseMessage, SyntaxNodeUtils.GetIndexNumberAsString(i), arg.GetNormalizedText(), kindStr);
            }
            else
            {
                if (messageKind == MessageKind.NegativeValue)
                {
                    level = 1;
                    message = AnalyzerResources.V5617MessageNegativeValueInterproceduralProperty;
                    verboseMessage = AnalyzerResources.V5617MessageNegativeValueInterproceduralPropertyVerbose;
                }
                else
                {
                    level = 2;
                    message = AnalyzerResources.V5617MessageLargeValueInterproceduralProperty;
                    verboseMessage = AnalyzerResources.V5617MessageLargeValueInterproceduralPropertyVerbose;
                }
                formattedVerboseMessage = string.Format(verboseMessage, arg.GetNormalizedText());
            }
            // The warning is placed at the argument together with the annotation's site, and the
            // unformatted verbose template is passed along with the formatted text.
            results.AppendError(
                this,
                AnalysisResults.GetPositionsOfNodes(arg, annotation),
                message,
                formattedVerboseMessage,
                level,
                verbMsgFormatString: verboseMessage,
                securityTags: new[] { "SEC-SECURITY" });
        }
    }
}
