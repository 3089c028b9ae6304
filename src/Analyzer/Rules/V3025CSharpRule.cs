/*
 * Reports composite format strings whose placeholders do not line up with the values passed for
 * them. For a call to a method annotated as a format method, the possible values of its format
 * argument are read from virtual values. Each candidate is then compared either with the literal
 * argument list (IsErrorCase) or with the exactly known length of a params array
 * (IsParamsErrorCase). For other calls, object creations and property assignments, each argument
 * is checked for annotations saying its value reaches a format pattern or params array at another
 * call site, and that site is checked the same way. GetFormatIndexes supplies placeholder indexes
 * to both comparisons.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Annotations;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.CommonTypes;
using BelraVex.ObmeRix.Core.VirtualValues;
using EvbenorReportsLibrary.AnalyzerReport.Enums;
using System.Text;
using System.Text.RegularExpressions;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
    /// <summary>
    /// The four visitor interfaces make the walker call this rule for method calls, assignments and
    /// both forms of object creation; the rule keeps no per-visit state in fields.
    /// </summary>
    public class V3025CSharpRule : ISingleErrorCodeRule, IVisitInvocationExpressionRule, IVisitAssignmentExpressionRule, IVisitImplicitObjectCreationExpressionRule, IVisitObjectCreationExpressionRule
    {
        /// <summary>
        /// Same text as the ErrorCode property, reachable without an instance.
        /// </summary>
        public const string errorCode = "V3025";
        public string ErrorCode { get; } = "V3025";

        /// <summary>
        /// IsErrorCase gives up on longer patterns, which bounds the regex scan and the index
        /// matching; IsParamsErrorCase does not apply this limit.
        /// </summary>
        public const int MaxPatternFormatLength = 5000;

        /// <summary>
        /// Value returned by Level; individual reports from the params path pass their own level of
        /// 1 or 2 instead.
        /// </summary>
        uint defaultLevel = 1;

        public AnalyzerType AnalyzerType => AnalyzerType.CSharp;
        public uint Level => defaultLevel;
        /// <summary>
        /// CWE identifier attached to reports; entry 685 covers a function call with an incorrect
        /// number of arguments.
        /// </summary>
        public uint CWEId => 685;

        /// <summary>
        /// Returning after the direct check means a callee annotated as a format method is never
        /// also checked through the interprocedural path.
        /// </summary>
        public void VisitInvocationExpression(SemanticModelAdapter model, VisitInfo visitInfo, InvocationExpressionSyntax node, AnalysisResults results)
        {
            // The predicate selects only method annotations flagged IsFormat; ann carries the
            // per-argument flags used to find the format argument.
            if (model.CheckMethodAnnotation(node, method => method.IsFormat, out var ann))
            {
                ApplyRuleV3025(model, visitInfo, node, results, ann);
                return;
            }

            var argList = node.ArgumentList;
            // With no argument list there is no argument that could flow into a format pattern.
            if (argList is null)
                return;

            // Each argument expression is later asked whether its value reaches a format pattern
            // or params array elsewhere; "method" and the method name only fill in the message.
            ProcessInterprocedual(
                model,
                visitInfo,
                node,
                argList.Arguments.Select(x => x.Expression),
                "method", node.GetMethodName());
        }

        public void VisitAssignmentExpression(
            SemanticModelAdapter model,
            VisitInfo visitInfo,
            AssignmentExpressionSyntax node,
            AnalysisResults results)
        {
            // Only property targets are checked, because a setter is code that can pass the
            // assigned value on; fields and locals are skipped.
            var symbol = model.GetSymbol(node.Left);
            if (symbol?.Kind == SymbolKind.Property)
            {
                string message = string.Format(
                    AnalyzerResources.V3025InterprocMessageProperty,
                    node.Right);
                // The left side serves as the node the value finder is built for, and the right
                // side as the argument whose annotations are looked up.
                ProcessInterprocedualProperty(model, visitInfo, node.Left, node.Right, message);
            }
        }

        public void VisitImplicitObjectCreationExpression(
            SemanticModelAdapter model,
            VisitInfo visitInfo,
            ImplicitObjectCreationExpressionSyntax node,
            AnalysisResults results)
        {
            // Both creation syntaxes share one path through their common base type.
            ProcessBaseObjectCreation(model, visitInfo, node, results);
        }

        public void VisitObjectCreationExpression(
            SemanticModelAdapter model,
            VisitInfo visitInfo,
            ObjectCreationExpressionSyntax node,
            AnalysisResults results)
        {
            ProcessBaseObjectCreation(model, visitInfo, node, results);
        }

        /// <summary>
        /// Constructor counterpart of the invocation path; GetConstructorName supplies the name
        /// shown in the message.
        /// </summary>
        private void ProcessBaseObjectCreation(
            SemanticModelAdapter model,
            VisitInfo visitInfo,
            BaseObjectCreationExpressionSyntax node,
            AnalysisResults results)
        {
            var argList = node.ArgumentList;
            // For example, new Foo { X = 1 } has no argument list.
            if (argList is null)
                return;

            ProcessInterprocedual(model, visitInfo, node,
                argList.Arguments.Select(x => x.Expression),
                "constructor", node.GetConstructorName(model));
        }

        private void ApplyRuleV3025(
            SemanticModelAdapter model,
            VisitInfo visitInfo,
            InvocationExpressionSyntax node,
            AnalysisResults results,
            CSharpMethodAnnotation methodAnnotation)
        {
            // Scans from the last annotated argument backwards and stops at the first Format flag,
            // so the last flagged argument wins; flags [false, true, false] give formatArgNum 1.
            var formatArgNum = -1;
            for (int i = methodAnnotation.Arguments.Count - 1; i >= 0 && formatArgNum < 0; i--)
                if (methodAnnotation.Arguments[i].Format)
                    formatArgNum = i;

            // Position of the first value after the format argument, where a params array would
            // start; in the example above it is 2.
            var formatArgIndex = formatArgNum + 1;

            // Returns when no argument is flagged or the call passes nothing after the format,
            // e.g. string.Format("x"): Count 1 <= index 1.
            if (formatArgNum < 0 || formatArgIndex < 0 || node.ArgumentList.Arguments.Count <= formatArgIndex)
                return;

            // Exact element count of a directly passed params array, or -1 when it is unknown.
            var paramsCount = GetParamsCount(model, visitInfo, node, formatArgIndex);
            // Data-flow view of every string the format argument may hold at this call.
            var formatValue = VirtualValuesUtils.GetStringVirtualValue(
                model,
                visitInfo.ParentContainer,
                node.ArgumentList.Arguments[formatArgNum].Expression);

            // Any other state means the candidate strings are not fully known, so nothing is
            // reported.
            if (formatValue.State == VirtualState.Set)
            {
                var baseMessage = string.Format(
                    AnalyzerResources.V3025Message,
                    node.GetTokenName().ToString());

                ProcessFormatValue(model, node, results, formatValue, formatArgNum, node, baseMessage, paramsCount);
            }
        }

        /// <summary>
        /// Every non-empty candidate must mismatch for a report: the first candidate that passes
        /// ends the check silently. The out values of the last checked candidate decide the
        /// message.
        /// </summary>
        private void ProcessFormatValue(
            SemanticModelAdapter model,
            InvocationExpressionSyntax node,
            AnalysisResults results,
            StringVirtualValue value,
            int formatArgIndex,
            InvocationExpressionSyntax invocation,
            string baseMessage,
            int paramsCount)
        {
            var formatArgumentsList = default(List<Tuple<int, string>>);
            var formatIndexes = default(List<int>);
            var unusedPlaceholders = default(List<int>);
            var formatElementsCount = default(int?);
            // Default for the report level; IsParamsErrorCase overwrites it with 1 or 2.
            uint level = 2;
            var argCount = invocation.ArgumentList.Arguments.Count;
            var isArray = false;

            var argList = invocation.ArgumentList.Arguments;

            // True when the value right after the format is an explicit array creation such as new
            // object[] { a, b }.
            if (argList.Count > formatArgIndex + 1)
                isArray = argList[formatArgIndex + 1].Expression is ArrayCreationExpressionSyntax;

            foreach (var item in value.Values)
            {
                // If every candidate is null or empty, all result lists stay null and no report is
                // made.
                if (string.IsNullOrEmpty(item))
                    continue;

                // isArray and paramsCount are fixed for the call, so every candidate takes the
                // same branch. An unknown params length or an explicit array counts values from
                // the syntax, while a known length compares indexes with 0..paramsCount-1.
                if (paramsCount == -1 || isArray)
                {
                    if (!IsErrorCase(model, invocation, item, formatArgIndex, out formatArgumentsList, out formatIndexes))
                        return;
                }
                else
                {
                    if (!IsParamsErrorCase(node, formatArgIndex, paramsCount, item, out level, out unusedPlaceholders, out formatElementsCount))
                        return;
                }
            }

            string additionalMessage = null;
            // Placeholders with no value take priority; unused placeholders [3] are shown as '3'.
            if (unusedPlaceholders != null && unusedPlaceholders.Any())
            {
                additionalMessage = string.Format(
                    AnalyzerResources.V3025FormatItems,
                    string.Join(", ", unusedPlaceholders.Select(x => $"'{x}'")) ?? "");
            }
            else if (formatElementsCount != null)
            {
                // Set when the only problem is values that no placeholder uses; the message shows
                // the distinct placeholder count next to the params length.
                additionalMessage = string.Format(
                    AnalyzerResources.V3025ParamsCaseAdditional,
                    formatElementsCount,
                    paramsCount);
            }

            if (additionalMessage != null)
            {
                // The params-path report carries the level from IsParamsErrorCase, and the return
                // prevents a second report from the list path.
                results.AppendError(
                    this,
                    node: node,
                    message: baseMessage + " " + additionalMessage,
                    verboseMessage: "",
                    level: level);

                return;
            }

            // Both lists are non-null only if the IsErrorCase branch ran; that report uses the
            // rule's default level and gets ordinals in the short message and argument text in the
            // verbose one.
            if (formatArgumentsList != null && formatIndexes != null)
            {
                results.AppendError(
                   this,
                   node: node,
                   message: GetV3025Message(baseMessage, formatArgumentsList, formatIndexes),
                   verboseMessage: GetV3025VerboseMessage(baseMessage, formatArgumentsList, formatIndexes));
            }
        }

        /// <summary>
        /// Takes the params parameter's declared type and the argument's type and requires them to
        /// be equal, so only an array passed as a whole is counted. With object[] arr,
        /// Format("{0}", arr) qualifies, while Format("{0}", s) with a string s returns -1.
        /// </summary>
        private int GetParamsCount(
            SemanticModelAdapter model,
            VisitInfo visitInfo,
            InvocationExpressionSyntax node,
            int paramsArgIndex)
        {
            if (model.GetSymbol(node) is not IMethodSymbol methodSymbol
                || methodSymbol.Parameters.Length <= paramsArgIndex
                || !methodSymbol.Parameters[paramsArgIndex].IsParams)
            {
                return -1;
            }

            var args = node.ArgumentList.Arguments;
            if (args.Count <= paramsArgIndex)
                return -1;

            var param = methodSymbol.Parameters[paramsArgIndex].Type;
            var arg = model.GetTypeSymbol(args[paramsArgIndex].Expression);

            if (param == null || arg == null || !SymbolEqualityComparer.Default.Equals(param, arg))
                return -1;

            var paramsArgExpr = node.ArgumentList.Arguments[paramsArgIndex].Expression;
            var paramsArgDNF = VirtualValuesUtils.GetReferenceVirtualValue(
                model,
                visitInfo.ParentContainer,
                paramsArgExpr);

            // The virtual value gives possible array lengths as ranges; only a single point range
            // such as [3..3] yields an exact count, while [2..3] or several ranges give -1.
            var paramsCount = paramsArgDNF.Count.GetRanges();
            if (paramsCount.Count != 1 || paramsCount[0].Low != paramsCount[0].High)
                return -1;

            return (int)paramsCount[0].Low;
        }

        /// <summary>
        /// Compares distinct placeholder indexes with 0..paramsCount-1. "{0} {2}" with 2 values
        /// leaves {2} unused and returns true. "{0}" with 2 values leaves a value no placeholder
        /// refers to and returns true with formatElementsCount 1.
        /// </summary>
        private bool IsParamsErrorCase(
            InvocationExpressionSyntax node,
            int formatArgIndex,
            int paramsCount,
            string formatPattern,
            out uint level,
            out List<int> unusedPlaceholders,
            out int? formatElementsCount)
        {
            // Outs are set before any early return, so callers always receive a non-null list.
            unusedPlaceholders = new List<int>();
            formatElementsCount = null;
            level = 2;

            if (node?.ArgumentList == null)
                return false;

            var argList = node.ArgumentList.Arguments;
            var argCount = argList.Count;

            // Without an argument after the format there is nothing to compare, so no mismatch is
            // reported.
            if (argCount <= formatArgIndex + 1)
                return false;

            // An explicit array creation after the format is reported at level 1 instead of 2.
            if (argList[formatArgIndex + 1].Expression is ArrayCreationExpressionSyntax)
                level = 1;

            // Distinct makes repeated placeholders such as "{0}{0}" count once.
            var range = GetFormatIndexes(formatPattern).Distinct().ToList();
            var formatIndexesCount = range.Count;
            var index = paramsCount;
            var addUnusedValue = new List<int>();
            // The postfix decrement tests the old value, so the body sees paramsCount-1 down to 0.
            while (index-- > 0)
            {
                var value = range.FindIndex(x => x == index);

                if (value >= 0)
                {
                    range.RemoveAt(value);
                    paramsCount--;
                }
                else
                {
                    // Records a value position that no placeholder refers to; only whether the
                    // list is empty is used afterwards.
                    addUnusedValue.Add(index + 1);
                }
            }

            // What is left in range are placeholder indexes at or beyond the params length.
            if (range.Any())
                unusedPlaceholders = range.ToList();

            if (unusedPlaceholders.Any() || addUnusedValue.Any())
            {
                // Sorted so the message lists indexes in ascending order.
                unusedPlaceholders.Sort();
                formatElementsCount = formatIndexesCount;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Captures the digits right after '{' when they are followed by an optional alignment like
        /// ",-10", an optional ":format" part, and '}'; "{0,-10:N2}" yields 0. Digit runs that
        /// overflow int fail TryParse and are skipped.
        /// </summary>
        public static List<int> GetFormatIndexes(string stringBuffer)
        {
            var result = new List<int>();
            var regex = new Regex(@"(?<=\{)\d+(?=(, *-?\d+ *)?(:.+)?\})", RegexOptions.IgnoreCase);
            var matches = regex.Matches(stringBuffer);

            foreach (Match match in matches)
            {
                int res = 0;
                if (int.TryParse(match.Value, out res))
                {
                    // Brace doubling escapes: "{{0}}" has two surrounding pairs (even), so it is
                    // literal text, while "{0}" and "{{{0}}}" have an odd count and are real
                    // placeholders.
                    if (WrappedInCurlyBracesCount(match, stringBuffer) % 2 != 0)
                    {
                        result.Add(res);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Counts the matching '{' and '}' pairs around the match by walking outward from the
        /// character before the digits and the first '}' after them. For "{{{0}}}" the match is at
        /// 3, close starts at 4, and the pairs (2,4), (1,5) and (0,6) give 3.
        /// </summary>
        private static int WrappedInCurlyBracesCount(Match match, string stringBuffer)
        {
            var result = 0;

            int close = stringBuffer.IndexOf('}', match.Index);
            // The bounds on open and close end the walk at either end of the string; the first
            // pair that does not match ends it early.
            for (int open = match.Index - 1; open >= 0 && open < close && close < stringBuffer.Length; --open, ++close)
            {
                if (stringBuffer[open] != '{' || stringBuffer[close] != '}')
                {
                    break;
                }

                ++result;
            }

            return result;
        }

        /// <summary>
        /// Builds the supplied values as (position, text) pairs plus the sorted distinct
        /// placeholder indexes. It then cancels value i against placeholder i and reports whatever
        /// is left on either side. Format("{0} {1}", a) cancels 0 and leaves {1}, so it returns
        /// true.
        /// </summary>
        private bool IsErrorCase(
            SemanticModelAdapter model,
            InvocationExpressionSyntax node,
            string formatPattern,
            int formatArgIndex,
            out List<Tuple<int, string>> formatArgumentsList,
            out List<int> formatIndexes)
        {
            formatArgumentsList = new List<Tuple<int, string>>();
            formatIndexes = new List<int>();

            // Returning false here means no report for overly long patterns.
            if (formatPattern.Length > MaxPatternFormatLength)
                return false;

            if (node?.ArgumentList == null)
                return false;

            var argList = node.ArgumentList.Arguments;
            var argCount = argList.Count - 1 - formatArgIndex;

            if (argList.Count <= formatArgIndex + 1)
                return false;

            var arrayExpr = argList[formatArgIndex + 1].Expression;

            // For an explicit array the values are its initializer elements, numbered by their
            // index inside the array.
            if (arrayExpr is ArrayCreationExpressionSyntax array)
            {
                argCount = array.Initializer?.Expressions.Count ?? 0;
                // The argCount > 0 guard keeps the loop from touching a missing initializer.
                for (var i = 0; argCount > 0 && i < array.Initializer.Expressions.Count; i++)
                    formatArgumentsList.Add(new Tuple<int, string>(i, array.Initializer.Expressions[i].ToString()));
            }

            else if (arrayExpr.IsKind(SyntaxKind.IdentifierName))
            {
                var type = model.GetTypeSymbol(arrayExpr);
                // A variable whose type derives from System.Array has an unknown length from
                // syntax alone, so the call is not reported.
                if (type != null && type.BaseType?.FullName() == typeof(Array).ToString())
                {
                    return false;
                }

                // Otherwise every argument after the format is a separate value, numbered by its
                // position in the call.
                for (var i = formatArgIndex + 1; i < argList.Count; i++)
                    formatArgumentsList.Add(new Tuple<int, string>(i, argList[i].Expression.ToString()));
            }

            else if (arrayExpr is InvocationExpressionSyntax expression)
            {
                var returnType = expression.GetReturnType(model);
                if (returnType != null
                    && returnType.IsSubclassOf(model, "System", "Array"))
                {
                    // An array returned by a call also has no length visible in syntax, so no
                    // report.
                    return false;
                }

                for (var i = formatArgIndex + 1; i < argList.Count; i++)
                    formatArgumentsList.Add(new Tuple<int, string>(i, argList[i].Expression.ToString()));
            }
            else
                for (var i = formatArgIndex + 1; i < argList.Count; i++)
                    formatArgumentsList.Add(new Tuple<int, string>(i, argList[i].Expression.ToString()));

            formatIndexes.AddRange(GetFormatIndexes(formatPattern).Distinct());
            formatIndexes.Sort();
            // Walking from the last value down lets RemoveAt drop entries without shifting the
            // ones still to be visited.
            var index = formatArgumentsList.Count;
            while (index-- > 0)
            {
                var it = formatIndexes.FindIndex(x => x == index);
                if (it >= 0)
                {
                    formatIndexes.RemoveAt(it);
                    formatArgumentsList.RemoveAt(index);
                }
            }

            // True when placeholders without values or values without placeholders remain.
            return formatIndexes.Any() || formatArgumentsList.Any();
        }

        /// <summary>
        /// Appends leftover placeholders such as "{1}, {3}" and leftover values as ordinals of
        /// their stored positions; TrimEnd drops the trailing ", " separator.
        /// </summary>
        private string GetV3025Message(
            string res,
            List<Tuple<int, string>> formatArgumentsList,
            List<int> formatIndexes)
        {
            StringBuilder sb = new();

            if (formatIndexes.Any())
            {
                for (var i = 0; i < formatIndexes.Count; i++)
                    sb.Append($"{{{formatIndexes[i]}}}, ");

                res += ' ' + string.Format(
                    AnalyzerResources.V3025FormatItems,
                    sb.ToString().TrimEnd(' ', ','));
            }

            if (formatArgumentsList.Any())
            {
                sb.Clear();
                for (var i = 0; i < formatArgumentsList.Count; i++)
                    sb.Append($"{EnvironmentUtils.GetOrdinal((ulong)formatArgumentsList[i].Item1)}, ");

                res += ' ' + string.Format(
                    AnalyzerResources.V3025FormatArgs,
                    sb.ToString().TrimEnd(' ', ','));
            }

            return res;
        }

        /// <summary>
        /// Same layout as GetV3025Message, but names leftover values by their source text instead
        /// of ordinals.
        /// </summary>
        private string GetV3025VerboseMessage(
            string res,
            List<Tuple<int, string>> formatArgumentsList,
            List<int> formatIndexes)
        {
            StringBuilder sb = new();

            if (formatIndexes.Any())
            {
                for (var i = 0; i < formatIndexes.Count; i++)
                    sb.Append($"{{{formatIndexes[i]}}}, ");

                res += ' ' + string.Format(
                    AnalyzerResources.V3025FormatItems,
                    sb.ToString().TrimEnd(' ', ','));
            }

            if (formatArgumentsList.Any())
            {
                sb.Clear();
                for (var i = 0; i < formatArgumentsList.Count; i++)
                    sb.Append($"{formatArgumentsList[i].Item2}, ");

                res += ' ' + string.Format(
                    AnalyzerResources.V3025FormatArgs,
                    sb.ToString().TrimEnd(' ', ','));
            }

            return res;
        }

        /// <summary>
        /// Property assignments are only checked against a format pattern annotation; no params
        /// pairing is attempted here.
        /// </summary>
        private void ProcessInterprocedualProperty(SemanticModelAdapter model, VisitInfo visitInfo, ExpressionSyntax node, ExpressionSyntax rightPart, string baseMessage)
        {
            if (!TryGetArgAnnotationVrtualValue(model, visitInfo, node, rightPart, UtilizationEventType.FormatPattern,
                out StringVirtualValue formatPattern, out AnnotatedArgumentAnnotation formatAnnotation))
                return;

            ProcessOnlyFormatInterprocedural(model, visitInfo, rightPart, formatAnnotation, baseMessage);

            return;
        }

        /// <summary>
        /// Collects arguments annotated as reaching a format pattern and those annotated as being
        /// used as params. With no params arguments each format argument is checked alone;
        /// otherwise every params and format pair is checked, and the format-only check is skipped.
        /// </summary>
        private void ProcessInterprocedual(
            SemanticModelAdapter model,
            VisitInfo visitInfo,
            ExpressionSyntax node,
            IEnumerable<ExpressionSyntax> arguments,
            string constructType,
            string nameOfCallingConstruct)
        {
            var exprs = arguments.ToList();

            var formatArguments = new List<(int, SyntaxNode, AnnotatedArgumentAnnotation)>();
            var paramsArguments = new List<(ReferenceVirtualValue, AnnotatedArgumentAnnotation)>();

            for (int i = 0; i < exprs.Count; i++)
            {
                var argExpr = exprs[i];
                if (TryGetArgAnnotationVrtualValue(model, visitInfo, node, argExpr, UtilizationEventType.FormatPattern,
                    out StringVirtualValue formatPattern, out AnnotatedArgumentAnnotation formatAnnotation))
                    formatArguments.Add((i, argExpr, formatAnnotation));

                // String-typed arguments are not collected as params values even when annotated
                // so.
                if (TryGetArgAnnotationVrtualValue(model, visitInfo, node, argExpr, UtilizationEventType.UsedAsParams,
                    out ReferenceVirtualValue reference, out AnnotatedArgumentAnnotation paramsAnnotation)
                    && !TypeUtils.IsStringType(model.GetTypeSymbol(argExpr).GetSpecialType()))
                    paramsArguments.Add((reference, paramsAnnotation));
            }

            if (formatArguments.Count == 0)
                return;

            if (paramsArguments.Count == 0)
            {
                foreach (var item in formatArguments)
                {
                    // The ordinal is 1-based, so the first argument (i = 0) is shown as the first.
                    var message = string.Format(
                        AnalyzerResources.V3025MessageInterproc,
                        EnvironmentUtils.GetOrdinal((ulong)item.Item1 + 1), item.Item2.GetNormalizedText(), constructType, nameOfCallingConstruct);

                    ProcessOnlyFormatInterprocedural(model, visitInfo, item.Item2, item.Item3, message);
                }

                return;
            }
            else
            {
                foreach (var item in paramsArguments)
                {
                    foreach (var item2 in formatArguments)
                    {
                        var message = string.Format(
                            AnalyzerResources.V3025MessageInterproc,
                            EnvironmentUtils.GetOrdinal((ulong)item2.Item1 + 1), item2.Item2.GetNormalizedText(), constructType, nameOfCallingConstruct);

                        ProcessParamsInterprocedural(visitInfo, node, item2.Item2, item2.Item3, item.Item2, item.Item1, message);
                    }
                }
            }
        }

        /// <summary>
        /// Uses the format string as seen at the annotated site and checks it with IsErrorCase
        /// against that site's own arguments. Each mismatching candidate reports separately, at
        /// both the argument and the site, so one argument can yield several reports.
        /// </summary>
        private void ProcessOnlyFormatInterprocedural(
            SemanticModelAdapter model,
            VisitInfo visitInfo,
            SyntaxNode formatArg,
            AnnotatedArgumentAnnotation formatAnnotation,
            string baseMessage)
        {
            if (formatAnnotation is null)
                return;

            if (formatAnnotation.ValueAtSite is StringVirtualValue { State: VirtualState.Set } vv)
            {
                foreach (var item in vv.Values)
                {
                    if (string.IsNullOrEmpty(item))
                        continue;

                    // Only sites that are method calls can be checked, because IsErrorCase reads
                    // an invocation's argument list.
                    if (formatAnnotation.Site is InvocationExpressionSyntax invocation
                        && IsErrorCase(model, invocation, item, formatAnnotation.ArgumentIndex,
                        out var formatArgumentsList, out var unusedPlaceholders))
                    {
                        visitInfo.Results.AppendError(
                            this,
                            positions: AnalysisResults.GetPositionsOfNodes(formatArg, formatAnnotation),
                            message: GetV3025Message(baseMessage, formatArgumentsList, unusedPlaceholders));
                    }
                }
            }
        }
        /// <summary>
        /// Checks only when both annotations point at the same site and the visited node is a call,
        /// so constructor visits never report here. The first mismatching candidate reports and
        /// returns, so at most one report is made.
        /// </summary>
        private void ProcessParamsInterprocedural(
            VisitInfo visitInfo,
            SyntaxNode node,
            SyntaxNode formatArg,
            AnnotatedArgumentAnnotation formatAnnotation,
            AnnotatedArgumentAnnotation paramsAnnotation,
            ReferenceVirtualValue paramsValue,
            string baseMessage)
        {
            if (formatAnnotation is not null && paramsAnnotation is not null
                && formatAnnotation.Site == paramsAnnotation.Site
                && node is InvocationExpressionSyntax)
            {
                if (formatAnnotation.ValueAtSite is StringVirtualValue { State: VirtualState.Set } vv)
                {
                    foreach (var item in vv.Values)
                    {
                        if (string.IsNullOrEmpty(item))
                            continue;

                        // The params length does not depend on the candidate; several ranges end
                        // the loop and an inexact range returns, and in both cases nothing is
                        // reported.
                        var count = paramsValue.Count.GetRanges();
                        if (count.Count != 1)
                        {
                            break;
                        }
                        else if (count[0].Low != count[0].High)
                        {
                            return;
                        }
                        else if (formatAnnotation.Site is InvocationExpressionSyntax invocation && IsParamsErrorCase(invocation,
                            formatAnnotation.ArgumentIndex, (int)count[0].Low, item,
                            out var level, out var unusedPlaceholders, out var formatElementsCount))
                        {
                            string additionalMessage = null;
                            if (unusedPlaceholders != null && unusedPlaceholders.Any())
                            {
                                additionalMessage = string.Format(
                                    AnalyzerResources.V3025FormatItems,
                                    string.Join(", ", unusedPlaceholders.Select(x => $"'{x}'")) ?? "");
                            }
                            else if (formatElementsCount != null)
                            {
                                additionalMessage = string.Format(
                                    AnalyzerResources.V3025ParamsCaseAdditional,
                                    formatElementsCount,
                                    (int)count[0].Low);
                            }

                            if (additionalMessage != null)
                            {
                                visitInfo.Results.AppendError(
                                    this,
                                    positions: AnalysisResults.GetPositionsOfNodes(formatArg, formatAnnotation),
                                    message: baseMessage + " " + additionalMessage,
                                    level: level);

                                return;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds a value finder for the visited node and reads the argument's annotated virtual
        /// values, with the walker's timeout token bounding the work. It keeps the first value of
        /// type T, then looks for an annotation of the requested event type tied to this argument.
        /// It returns false when either lookup finds nothing.
        /// </summary>
        private bool TryGetArgAnnotationVrtualValue<T>(
            SemanticModelAdapter model,
            VisitInfo visitInfo,
            ExpressionSyntax invocation,
            ExpressionSyntax argument,
            UtilizationEventType type,
            out T value,
            out AnnotatedArgumentAnnotation annotatedArgument)
            where T : IVirtualValue
        {
            annotatedArgument = null;
            var finder = VirtualValuesFinder.Create(
                        model,
                        visitInfo.ParentContainer,
                        invocation,
                        visitInfo.ParentContainer.Walker.TimeoutAndGlobalCancellationToken);
            var values = VirtualValuesUtils.GetAnnotatedValuesFromArgument(
                model,
                finder.GetVirtualValuesContainer(invocation),
                invocation,
                argument,
                visitInfo.ParentContainer.Walker.TimeoutAndGlobalCancellationToken);

            // Only the first value of the requested type is used; later values of that type are
            // ignored.
            value = values.OfType<T>().FirstOrDefault();

            if (value is null)
                return false;

            // The as cast turns an annotation of another kind into null, which is treated as not
            // found.
            annotatedArgument = value.FindAnnotation(type, argument) as AnnotatedArgumentAnnotation;
            if (annotatedArgument is null)
                return false;

            return true;
        }
    }
}
