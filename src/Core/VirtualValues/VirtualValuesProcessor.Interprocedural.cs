/*
 * Records what annotated methods do with their receivers and arguments whenever the processor
 * meets a call. First it handles flags set on the method itself, which mark the receiver as an XML
 * parser, as possibly disposed, or as a collection that may be empty. Then, for a params parameter
 * that is given one argument of exactly its own type, it marks that argument as used as params.
 * Finally it turns each argument annotation's flags into utilization events through
 * SetAnnotatedArgumentAnnotation, which skips values that already meet the expectation. All
 * lookups share Model and the walker's timeout and cancellation token, and the XML parser value
 * found in the first step decides the XEE and XXE events in the last.
 */
using System.Linq;
using System.Threading;
using System;
using System.Collections.Generic;

using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;

using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Core.Utils;

using BelraVex.ObmeRix.Analyzer.Core.Annotations;

namespace BelraVex.ObmeRix.Core.VirtualValues
{
	public partial class VirtualValuesProcessor
	{
        /// <summary>
        /// Both receiver events and argument events are appended to virtual values in
        /// parentContainer. Only methodAnnotation may be null. When it is null, only the params
        /// handling and the argument annotations run.
        /// </summary>
        private void SetInterproceduralAnnotations(ExpressionSyntax invocation, ArgumentListSyntax arguments, VirtualValuesContainer parentContainer, IEnumerable<CSharpMethodArgumentAnnotation> argumentAnnotations, CSharpMethodAnnotation methodAnnotation = null)
        {
            // callerSyntax is set again by each receiver flag, and each flag uses only its own
            // result. referenceValue is kept past this block because the XMLSourceToParse handling
            // reads it later.
            ExpressionSyntax callerSyntax = null;
            ReferenceVirtualValue referenceValue = null;

            if (methodAnnotation != null)
            {
                if (methodAnnotation.CallerIsXMLParser)
                {
                    // GetCaller is only tried when the expression is an
                    // InvocationExpressionSyntax. For any other expression, such as an object
                    // creation, callerSyntax stays null and no receiver event is recorded.
                    callerSyntax = (invocation as InvocationExpressionSyntax)?.GetCaller();
                    if (callerSyntax != null)
                    {
                        // This value is kept in referenceValue. XmlParsersAnalysisUtils checks it
                        // later for XEE and XXE once an argument is flagged as the XML source.
                        referenceValue = VirtualValuesUtils.GetReferenceVirtualValue(Model, parentContainer, callerSyntax, true, Walker.TimeoutAndGlobalCancellationToken, true, true);
                        // The XMLParser event goes on the value of the variable that holds the
                        // receiver, if one is found. It carries a snapshot of the parser value
                        // taken at this call.
                        VirtualValuesUtils.FindVirtualVariable<ReferenceVariable>(Model, parentContainer.ReferenceVariables, callerSyntax, null)?.GetValue().AppendUtilizationEvent(new VariableAnnotation<UtilizationEventType>(UtilizationEventType.XMLParser, invocation, invocation, referenceValue.Clone(false)));                        
                    }
                }
                if (methodAnnotation.Disposing)
                {
                    callerSyntax = (invocation as InvocationExpressionSyntax)?.GetCaller();
                    if (callerSyntax != null)
                    {
                        var disposedVariable = VirtualValuesUtils.FindVirtualVariable<ReferenceVariable>(Model, parentContainer.ReferenceVariables, callerSyntax, null);
                        // Only a receiver that resolves to a known reference variable gets the
                        // PotentiallyDisposed event, together with a snapshot of its value at the
                        // point of the call.
                        disposedVariable?.Value.AppendUtilizationEvent(callerSyntax, UtilizationEventType.PotentiallyDisposed, invocation, disposedVariable.Value.Clone(false));
                    }
                }
                if (methodAnnotation.EmptyCollectionException)
                {
                    callerSyntax = (invocation as InvocationExpressionSyntax)?.GetCaller();
                    if (callerSyntax != null)
                    {
                        var value = VirtualValuesUtils.GetReferenceVirtualValue(Model, parentContainer, callerSyntax, true, Walker.TimeoutAndGlobalCancellationToken, true, true);
                        // If the receiver's value already holds this event, no second one is
                        // added.
                        if (!value.ContainsAnnotation(UtilizationEventType.EmptyCollectionException))
                        {
                            // The event is recorded only when the count may be zero and has a
                            // finite upper bound. A range of [0, 5] qualifies. A range of [1, 3]
                            // cannot be empty, and [0, long.MaxValue] has no known upper bound, so
                            // neither qualifies.
                            foreach (var range in value.Count.GetRanges())
                            {
                                if (range.Low == 0 && range.High != long.MaxValue)
                                {
                                    VirtualValuesUtils.FindVirtualVariable<ReferenceVariable>(Model, parentContainer.ReferenceVariables, callerSyntax, null)?.Value.AppendUtilizationEvent(callerSyntax, UtilizationEventType.EmptyCollectionException, invocation, value.Clone(false));
                                    // Leaving the loop at the first qualifying range means one
                                    // call appends at most one event.
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            // With no argument list, the receiver events above still stand, but there are no
            // arguments to mark.
            if (arguments == null)
                return;

            if (Model.TryGetSymbol<IMethodSymbol>(invocation, out var methodSymbol))
            {
                // Only params parameters are of interest here, and the loop stops at the first one
                // it cannot handle. Take M(params object[] a): the call M(arr), where arr is
                // object[], is marked. The call M(1, 2) is not, because int differs from object[].
                for (var argIndex = 0; argIndex < methodSymbol.Parameters.Length; argIndex++)
                {
                    if (methodSymbol.Parameters[argIndex].IsParams)
                    {
                        // A params parameter may receive no argument at all, so its index can
                        // equal the argument count.
                        if (argIndex >= arguments.Arguments.Count)
                            break;
                        var parameterType = methodSymbol.Parameters[argIndex].Type;
                        var argumentType = Model.GetTypeSymbol(arguments.Arguments[argIndex].Expression);
                        if (parameterType == null || argumentType == null || !SymbolEqualityComparer.Default.Equals(parameterType, argumentType))
                            break;
                        // it's not even a vararg, so no unpacking here
                        SetAnnotatedArgumentAnnotation<ReferenceVirtualValue, ReferenceVariable>(invocation, arguments, parentContainer, argIndex, UtilizationEventType.UsedAsParams, x => !x.ContainsValue(null));
                    }
                }
            }

            // Format, Regex, FilePath, Index and Positive form an else-if chain, so at most one of
            // them applies to each annotation. Every later flag is checked on its own, so one
            // argument can collect several events.
            foreach (var argumentAnnotation in argumentAnnotations)
            {
                if (argumentAnnotation.Format)
                {
                    // Both kinds are tried because GetVirtualValue returns null for a kind the
                    // argument lacks, and then that call records nothing. A string that is known
                    // exactly counts as already checked.
                    SetAnnotatedArgumentAnnotation<StringVirtualValue, StringVariable>(invocation, arguments, parentContainer, argumentAnnotation, UtilizationEventType.FormatPattern, x => !x.IsAbstractValue);
                    SetAnnotatedArgumentAnnotation<ReferenceVirtualValue, ReferenceVariable>(invocation, arguments, parentContainer, argumentAnnotation, UtilizationEventType.FormatPattern, x => !(x.ContainsValue(null)));
                }
                else if (argumentAnnotation.Regex)
                    SetAnnotatedArgumentAnnotation<StringVirtualValue, StringVariable>(invocation, arguments, parentContainer, argumentAnnotation, UtilizationEventType.RegexPattern, x => !x.IsAbstractValue);
                else if (argumentAnnotation.FilePath)
                {
                    // FilePath always records FilePathExpected. PathTraversalTarget is looked at
                    // only inside this branch, so it has no effect without FilePath.
                    SetAnnotatedArgumentAnnotation<StringVirtualValue, StringVariable>(invocation, arguments, parentContainer, argumentAnnotation, UtilizationEventType.FilePathExpected, x => !x.IsAbstractValue);
                    if (argumentAnnotation.PathTraversalTarget)
                        SetAnnotatedArgumentAnnotation<ReferenceVirtualValue, ReferenceVariable>(invocation, arguments, parentContainer, argumentAnnotation, UtilizationEventType.PathTraversalTarget, x => !x.ContainsValue(null));
                }
                else if (argumentAnnotation.Index)
                    SetAnnotatedArgumentAnnotation<IntegerVirtualValue, IntegerVariable>(invocation, arguments, parentContainer, argumentAnnotation, UtilizationEventType.NonNegativeExpected, x => x.IsNonnegative);
                else if (argumentAnnotation.Positive)
                    SetAnnotatedArgumentAnnotation<IntegerVirtualValue, IntegerVariable>(invocation, arguments, parentContainer, argumentAnnotation, UtilizationEventType.PositiveExpected, x => x.IsPositive);
                // Every reference check below treats a value that may hold null as unchecked. Such
                // a value gets the event, while a value known to be non-null does not.
                if (argumentAnnotation.CommandInjectionTarget)
                    SetAnnotatedArgumentAnnotation<ReferenceVirtualValue, ReferenceVariable>(invocation, arguments, parentContainer, argumentAnnotation, UtilizationEventType.CommandInjectionTarget, x => !x.ContainsValue(null));
                if (argumentAnnotation.NotNull)
                    SetAnnotatedArgumentAnnotation<ReferenceVirtualValue, ReferenceVariable>(invocation, arguments, parentContainer, argumentAnnotation, UtilizationEventType.NotNullArgumentExpected, x => !x.ContainsValue(null));
                if (argumentAnnotation.SqlQuery)
                    SetAnnotatedArgumentAnnotation<ReferenceVirtualValue, ReferenceVariable>(invocation, arguments, parentContainer, argumentAnnotation, UtilizationEventType.UsedAsSqlQuery, x => !x.ContainsValue(null));
                if (argumentAnnotation.NoSQLInjectionTarget)
                    SetAnnotatedArgumentAnnotation<ReferenceVirtualValue, ReferenceVariable>(invocation, arguments, parentContainer, argumentAnnotation, UtilizationEventType.NoSQLInjectionTarget, x => !x.ContainsValue(null));
                if (argumentAnnotation.XssInjectionTarget)
                    SetAnnotatedArgumentAnnotation<ReferenceVirtualValue, ReferenceVariable>(invocation, arguments, parentContainer, argumentAnnotation, UtilizationEventType.XSSInjectionTarget, x => !x.ContainsValue(null));
                if (argumentAnnotation.InsecureDeserializationTarget)
                    SetAnnotatedArgumentAnnotation<ReferenceVirtualValue, ReferenceVariable>(invocation, arguments, parentContainer, argumentAnnotation, UtilizationEventType.InsecureDeserializationTarget, x => !x.ContainsValue(null));
                // The TLS protocol argument is read as an integer, and an event is recorded unless
                // its value is known exactly.
                if (argumentAnnotation.WeakTLSTarget)
                    SetAnnotatedArgumentAnnotation<IntegerVirtualValue, IntegerVariable>(invocation, arguments, parentContainer, argumentAnnotation, UtilizationEventType.UsedAsTLSProtocol, x => !x.IsAbstractValue);
                if (argumentAnnotation.XMLSourceToParse)
                {
                    SetAnnotatedArgumentAnnotation<ReferenceVirtualValue, ReferenceVariable>(invocation, arguments, parentContainer, argumentAnnotation, UtilizationEventType.XMLSourceToParse, x => !x.ContainsValue(null));
                    // referenceValue is non-null only when the method was flagged
                    // CallerIsXMLParser and its receiver resolved.
                    if (referenceValue != null)
                    {
                        if (XmlParsersAnalysisUtils.IsXMLParserVulnerableToXEE(referenceValue))
                            SetAnnotatedArgumentAnnotation<ReferenceVirtualValue, ReferenceVariable>(invocation, arguments, parentContainer, argumentAnnotation, UtilizationEventType.DataParsedViaParserVulnerableToXEE, x => !x.ContainsValue(null));
                        if (XmlParsersAnalysisUtils.IsXMLParserVulnerableToXXE(referenceValue))
                            SetAnnotatedArgumentAnnotation<ReferenceVirtualValue, ReferenceVariable>(invocation, arguments, parentContainer, argumentAnnotation, UtilizationEventType.DataParsedViaParserVulnerableToXXE, x => !x.ContainsValue(null));
                    }
                    else
                    {
                        // Without a known parser value, the parser's settings cannot be checked,
                        // so both parse events are recorded.
                        SetAnnotatedArgumentAnnotation<ReferenceVirtualValue, ReferenceVariable>(invocation, arguments, parentContainer, argumentAnnotation, UtilizationEventType.DataParsedViaParserVulnerableToXEE, x => !x.ContainsValue(null));
                        SetAnnotatedArgumentAnnotation<ReferenceVirtualValue, ReferenceVariable>(invocation, arguments, parentContainer, argumentAnnotation, UtilizationEventType.DataParsedViaParserVulnerableToXXE, x => !x.ContainsValue(null));
                    }
                }
                if (argumentAnnotation.SSRFTarget)
                    SetAnnotatedArgumentAnnotation<ReferenceVirtualValue, ReferenceVariable>(invocation, arguments, parentContainer, argumentAnnotation, UtilizationEventType.SSRFTarget, x => !x.ContainsValue(null));
                if (argumentAnnotation.LogInjectionTarget)
                    SetAnnotatedArgumentAnnotation<ReferenceVirtualValue, ReferenceVariable>(invocation, arguments, parentContainer, argumentAnnotation, UtilizationEventType.UsedForLogMessage, x => !x.ContainsValue(null));
                if (argumentAnnotation.LDAPITarget)
                    SetAnnotatedArgumentAnnotation<ReferenceVirtualValue, ReferenceVariable>(invocation, arguments, parentContainer, argumentAnnotation, UtilizationEventType.LDAPInjectionTarget, x => !x.ContainsValue(null));
                if (argumentAnnotation.ExposesSensitiveData)
                    SetAnnotatedArgumentAnnotation<ReferenceVirtualValue, ReferenceVariable>(invocation, arguments, parentContainer, argumentAnnotation, UtilizationEventType.SensitiveDataExposed, x => !x.ContainsValue(null));
                if (argumentAnnotation.XPathInjectionTarget)
                    SetAnnotatedArgumentAnnotation<ReferenceVirtualValue, ReferenceVariable>(invocation, arguments, parentContainer, argumentAnnotation, UtilizationEventType.XPathInjectionTarget, x => !x.ContainsValue(null));
                if (argumentAnnotation.OpenRedirectTarget)
                    SetAnnotatedArgumentAnnotation<ReferenceVirtualValue, ReferenceVariable>(invocation, arguments, parentContainer, argumentAnnotation, UtilizationEventType.OpenRedirectTarget, x => !x.ContainsValue(null));
                if (argumentAnnotation.ZipSlipTarget)
                    SetAnnotatedArgumentAnnotation<ReferenceVirtualValue, ReferenceVariable>(invocation, arguments, parentContainer, argumentAnnotation, UtilizationEventType.ZipSlipTarget, x => !x.ContainsValue(null));
                if (argumentAnnotation.ConfigurationAttackTarget)
                    SetAnnotatedArgumentAnnotation<ReferenceVirtualValue, ReferenceVariable>(invocation, arguments, parentContainer, argumentAnnotation, UtilizationEventType.ConfigurationAttackTarget, x => !x.ContainsValue(null));
                if (argumentAnnotation.ReDoSTarget)
                {
                    // The ReDoS check needs the call's syntax. For other expressions nothing is
                    // recorded. The reasons returned by the checks are not used here.
                    if (invocation is InvocationExpressionSyntax invocationSyntax)
                    {
                        var isStaticInvocation = VulnerableRegexUtils.IsStaticInvocation(invocationSyntax, Model);
                        List<string> reasons;
                        // Static and instance calls are judged by different checks, and
                        // isStaticInvocation makes sure only the matching one is called.
                        if (isStaticInvocation && VulnerableRegexUtils.IsUnsafeStaticInvocation(invocationSyntax, Model, parentContainer, Walker.TimeoutAndGlobalCancellationToken, out reasons) ||
                            !isStaticInvocation && VulnerableRegexUtils.IsUnsafeNotStaticInvocation(invocationSyntax, Model, parentContainer, Walker.TimeoutAndGlobalCancellationToken, out reasons))
                            SetAnnotatedArgumentAnnotation<ReferenceVirtualValue, ReferenceVariable>(invocation, arguments, parentContainer, argumentAnnotation, UtilizationEventType.ParsedByVulnerableRegex, x => !(x.ContainsValue(null)));
                    }
                }
                if (argumentAnnotation.CookieInjectionTarget)
                    SetAnnotatedArgumentAnnotation<ReferenceVirtualValue, ReferenceVariable>(invocation, arguments, parentContainer, argumentAnnotation, UtilizationEventType.CookieInjectionTarget, x => !x.ContainsValue(null));
            }
        }

        /// <summary>
        /// Reads the argument position from the annotation and forwards to the index-based
        /// overload.
        /// </summary>
        private void SetAnnotatedArgumentAnnotation<T, F>(ExpressionSyntax invocation, ArgumentListSyntax arguments, VirtualValuesContainer parentContainer, CSharpMethodArgumentAnnotation formatArgumentAnnotation, UtilizationEventType utilizationType, Func<T, bool> valueChecker)
			where T : class, IVirtualValue
			where F : class, IVirtualVariable
				=> SetAnnotatedArgumentAnnotation<T, F>(invocation, arguments, parentContainer, formatArgumentAnnotation.ArgumentIndex, utilizationType, valueChecker);

        /// <summary>
        /// Records on the value of the argument at argIndex that the called method uses it in the
        /// given way, so that a caller passing a parameter learns of the use. valueChecker tells
        /// when the value already meets the expectation (known not null, known non-negative, a
        /// known string): then nothing is recorded.
        /// </summary>
        private void SetAnnotatedArgumentAnnotation<T, F>(ExpressionSyntax invocation, ArgumentListSyntax arguments, VirtualValuesContainer parentContainer, int argIndex, UtilizationEventType utilizationType, Func<T, bool> valueChecker)
			where T : class, IVirtualValue
			where F : class, IVirtualVariable
		{
			// An annotation index outside the call's arguments records nothing, for example -1, or
			// 2 when only two arguments were passed.
			if (arguments == null || argIndex < 0 || argIndex >= arguments.Arguments.Count)
				return;

			var argument = arguments.Arguments[argIndex].Expression;
			// T selects which kind of virtual value is looked up. A null result means the argument
			// has no value of that kind.
			var value = VirtualValuesUtils.GetVirtualValue<T>(Model, parentContainer, argument, true, Walker.TimeoutAndGlobalCancellationToken);
			// If valueChecker returns true, the value already meets the expectation and no event
			// is added.
			if (value == null || valueChecker(value))
				return;

			// The call is the site, with the argument's position: the rules name the called method
			// and read the argument from it.
			value.AppendUtilizationEvent(new AnnotatedArgumentAnnotation(argument, utilizationType, invocation, value, argIndex));
		}

	}
}
