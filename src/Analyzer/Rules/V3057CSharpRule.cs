/*
 * Reports arguments whose known values are invalid for the parameter they reach: integers that are
 * negative or not positive, regex patterns that fail to compile, strings holding invalid path
 * characters, and a format string passed again as a later argument. Methods, constructors and
 * attributes that carry an annotation go through ApplyRule, which matches each annotated parameter
 * to the argument at the same position. Unannotated invocations and constructions go through
 * ProcessInvocation and ProcessArgument, which read annotations attached to the virtual values
 * reaching each argument. Property assignments reuse ProcessArgument with argument number -1,
 * which selects the property wording of each message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.RegularExpressions;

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

namespace BelraVex.ObmeRix.Analyzer.Rules
{
    /// <summary>
    /// Each Visit method is an entry point called by the walker for one kind of syntax node, and
    /// all of them write their findings into the shared AnalysisResults.
    /// </summary>
    public class V3057CSharpRule : ISingleErrorCodeRule, IVisitInvocationExpressionRule, IVisitObjectCreationExpressionRule, IVisitAttributeRule, IVisitAssignmentExpressionRule
    {
        public AnalyzerType AnalyzerType { get;  } = AnalyzerType.Common;
        public string ErrorCode { get;  } = "V3057";
        public uint CWEId => 628;

        /// <summary>
        /// Default severity for reports; ApplyRule starts from it and PassingInvalidValue raises a
        /// finding to highLevel when the offending value is a compile-time constant.
        /// </summary>
        public uint Level { get;  } = 2;
        private uint highLevel = 1;

        public void VisitInvocationExpression(SemanticModelAdapter model, VisitInfo visitInfo, InvocationExpressionSyntax node, AnalysisResults results)
        {
            var annotation = model.GetMethodAnnotation(node);

            // A call with no arguments has nothing to check, so neither path runs.
            if (node.ArgumentList == null || node.ArgumentList.Arguments.Count == 0)
                return;

            if (annotation == null)
            {
                ProcessInvocation(model, visitInfo, node);
            }
            else
            {
                // The annotation lists parameters by position and the expressions are passed in
                // written order, so entry i of one list is checked against entry i of the other.
                ApplyRule(model, visitInfo, node, node.GetTokenName(), "function", results, annotation.Arguments, node.ArgumentList.Arguments.Select(arg => arg.Expression).ToList());
            }
        }

        public void VisitObjectCreationExpression(SemanticModelAdapter model, VisitInfo visitInfo, ObjectCreationExpressionSyntax node, AnalysisResults results)
        {
            var annotation = model.GetObjectCreationAnnotation(node);

            if (node.ArgumentList == null || node.ArgumentList.Arguments.Count == 0)
                return;

            if (annotation == null)
            {
                ProcessInvocation(model, visitInfo, node);
            }
            else
            {
                ApplyRule(model, visitInfo, node, node.GetTokenName(), "constructor", results, annotation.Arguments, node.ArgumentList.Arguments.Select(arg => arg.Expression).ToList());
            }
        }
        
        public void VisitAssignmentExpression(SemanticModelAdapter model, VisitInfo visitInfo, AssignmentExpressionSyntax node, AnalysisResults results)
        {
            // Only assignments to properties are checked; fields and locals yield another symbol
            // kind and are skipped, as is a target whose symbol cannot be resolved.
            var symbol = model.GetSymbol(node.Left)?.Kind;
            if (symbol == SymbolKind.Property)
            {
                // Passing -1 as the argument number makes GetMessage pick the property form, which
                // omits the ordinal and the annotation site.
                ProcessArgument(model, visitInfo, node.Left, -1, node.Right);
            }
        }

        public void VisitAttribute(SemanticModelAdapter model, VisitInfo visitInfo, AttributeSyntax node, AnalysisResults results)
        {
            var annotation = model.GetObjectCreationAnnotation(node);

            // Attributes are checked only through an annotation; they never reach
            // ProcessInvocation, which accepts only invocations and object creations.
            if (annotation == null || node.ArgumentList == null || node.ArgumentList.Arguments.Count == 0)
                return;

            ApplyRule(model, visitInfo, node, node.Name.GetTokenName(), "attribute", results, annotation.Arguments, node.ArgumentList.Arguments.Select(arg => arg.Expression).ToList());
        }

        /// <summary>
        /// Walks every argument of an invocation or object creation and hands each one, with its
        /// 1-based position, to ProcessArgument.
        /// </summary>
        private void ProcessInvocation(SemanticModelAdapter model, VisitInfo visitInfo, SyntaxNode node)
        {
            var invocationExpression = (ExpressionSyntax)node;
            ArgumentListSyntax argumentList;
            if (node is InvocationExpressionSyntax expr)
            {
                argumentList = expr.ArgumentList;
            }
            else if (node is ObjectCreationExpressionSyntax cons)
            {
                argumentList = cons.ArgumentList;
            }
            else
            {
                throw new Exception("Incorrect node type.");
            }
            for (int i = 0; i < argumentList.Arguments.Count; i++)
            {
                // Positions are 1-based so that GetOrdinal can name them; the second argument is
                // passed as 2.
                ProcessArgument(model, visitInfo, invocationExpression, i + 1, argumentList.Arguments[i].Expression);
            }
        }
        /// <summary>
        /// Finds the virtual values that reach this argument and looks for annotations recorded
        /// against it, then reports regex, non-negative, positive and path violations, each
        /// positioned at both the argument and the site the annotation came from.
        /// </summary>
        private void ProcessArgument(SemanticModelAdapter model, VisitInfo visitInfo, ExpressionSyntax invocationExpression, int argumentNumber, ExpressionSyntax argument)
        {
            // The finder is rooted at the invocation expression and honours the walker's timeout
            // and cancellation token.
            var virtualValuesFinder = VirtualValuesFinder.Create(model, visitInfo.ParentContainer, invocationExpression, visitInfo.ParentContainer.Walker.TimeoutAndGlobalCancellationToken);

            var values = VirtualValuesUtils.GetAnnotatedValuesFromArgument(model, virtualValuesFinder.GetVirtualValuesContainer(invocationExpression), invocationExpression, argument, visitInfo.ParentContainer.Walker.TimeoutAndGlobalCancellationToken);

            // Only the first string value and the first integer value are examined; any further
            // values of the same type are ignored.
            var arg = values.OfType<StringVirtualValue>().FirstOrDefault();
            var arg1 = values.OfType<IntegerVirtualValue>().FirstOrDefault();

            var regexValue = arg?.FindAnnotation(UtilizationEventType.RegexPattern, argument);
            var nonNegative = arg1?.FindAnnotation(UtilizationEventType.NonNegativeExpected, argument);
            var positive = arg1?.FindAnnotation(UtilizationEventType.PositiveExpected, argument);
            var pathValue = arg?.FindAnnotation(UtilizationEventType.FilePathExpected, argument);

            // Whether the argument is a compile-time constant only selects which wording the
            // non-negative and positive messages use.
            var hasConstantValue = model.GetConstantValue(argument).HasValue;

            var results = visitInfo.Results;

            // Regex argument
            if (regexValue != null && GetRegexInvalidPattern(regexValue.ValueAtSite as StringVirtualValue))
            {
                results.AppendError(this, AnalysisResults.GetPositionsOfNodes(argument, regexValue), GetMessage(AnalyzerResources.V3057MessageRegexInterproc, AnalyzerResources.V3057MessageRegexInterprocProperty, argumentNumber, argument, regexValue));
            }

            // nonNegative argument is less than 0
            if (nonNegative != null)
            {
                // Unlike the regex and path branches, no value is tested here: finding the
                // annotation on this argument is enough to report.
                results.AppendError(this, AnalysisResults.GetPositionsOfNodes(argument, nonNegative), GetMessage(hasConstantValue ? AnalyzerResources.V3057MessageNonNegativeInterprocConstantArgument : AnalyzerResources.V3057MessageNonNegativeInterproc, hasConstantValue ? AnalyzerResources.V3057MessageNonNegativeInterprocPropertyConstantArgument : AnalyzerResources.V3057MessageNonNegativeInterprocProperty, argumentNumber, argument, nonNegative));
            }

            // positive argument is less or equal than 0
            if (positive != null)
            {
                results.AppendError(this, AnalysisResults.GetPositionsOfNodes(argument, positive), GetMessage(hasConstantValue ? AnalyzerResources.V3057MessagePositiveInterprocConstantArgument : AnalyzerResources.V3057MessagePositiveInterproc, hasConstantValue ? AnalyzerResources.V3057MessagePositiveInterprocPropertyConstantArgument : AnalyzerResources.V3057MessagePositiveInterprocProperty, argumentNumber, argument, positive));
            }

            // pathValue argument is not valid path
            if (pathValue != null)
            {
                // The path annotation is reported only when the value recorded at its site is a
                // string that GetInvalidPathChars flags.
                if (pathValue.ValueAtSite is StringVirtualValue value && GetInvalidPathChars(value))
                {
                    results.AppendError(this, AnalysisResults.GetPositionsOfNodes(argument, pathValue), GetMessage(AnalyzerResources.V3057MessagePathInterproc, AnalyzerResources.V3057MessagePathInterprocProperty, argumentNumber, argument, pathValue));
                }
            }
        }

        /// <summary>
        /// With a negative number the property template gets only the argument text; otherwise the
        /// method template gets the ordinal, the argument text and the annotation site text, so
        /// argument 3 is formatted through GetOrdinal(3).
        /// </summary>
        private string GetMessage(string msgMethod, string msgProperty, int argumentNumber, ExpressionSyntax argument, VariableAnnotation<UtilizationEventType> annotation)
        {
            if (argumentNumber < 0)
                return string.Format(msgProperty, argument.GetNormalizedText());
            else
                return string.Format(msgMethod, EnvironmentUtils.GetOrdinal((uint)argumentNumber), argument.GetNormalizedText(), annotation.Site.GetNormalizedText());
        }

        /// <summary>
        /// For each annotated parameter position, checks the matching argument against the flags
        /// set on the annotation: FilePath, Positive, Index (non-negative), Format and Regex.
        /// </summary>
        private void ApplyRule(SemanticModelAdapter model, VisitInfo visitInfo, SyntaxNode node, string tokenName, string tokenType, AnalysisResults results, List<CSharpMethodArgumentAnnotation> annotationArguments, List<ExpressionSyntax> argumentExpressionList)
        {
            // If the call supplies fewer arguments than there are annotated parameters nothing is
            // checked; for example three annotated parameters and two arguments give no reports,
            // while extra arguments beyond the annotation are simply never visited.
            if (annotationArguments.Count > argumentExpressionList.Count)
                return;
            // These locals persist across loop iterations, and PassingInvalidValue writes the
            // offending value and the raised level into curmessage and level.
            var level = Level;
            var curmessage = string.Empty;
            var message = string.Empty;
            var detailedMessage = string.Empty;

            for (int i = 0; i < annotationArguments.Count; i++)
            {
                // The string value is computed for every position, though only the FilePath check
                // uses it.
                var argumentValue = VirtualValuesUtils.GetStringVirtualValue(model, visitInfo.ParentContainer, argumentExpressionList[i]);
                if (annotationArguments[i].FilePath && GetInvalidPathChars(argumentValue))
                {
                    results.AppendError(this, node, string.Format(AnalyzerResources.V3057MessagePath, tokenType, SyntaxNodeUtils.GetIndexNumberAsString(i + 1)), string.Format(AnalyzerResources.V3057VerboseMessagePath, tokenName, tokenType, SyntaxNodeUtils.GetIndexNumberAsString(i + 1)));
                }
                // This check runs after the path check but before the rest and returns from the
                // whole method, so inside a lambda passed to a MongoDB method only path errors at
                // position 0 can be reported.
                if (IsLambdaInsideMongoDBMethod(model, node))
                {
                    return;
                }

                if (annotationArguments[i].Positive)
                {
                    // The comparison is applied to the minimum value and 0; x <= y flags a minimum
                    // of 0 or below, so an argument that may be 0 is reported.
                    if (PassingInvalidValue(model, argumentExpressionList[i], visitInfo, ref curmessage, ref level, (x, y) => x <= y))
                    {
                        message = string.Format(AnalyzerResources.V3057MessagePositive, tokenType, SyntaxNodeUtils.GetIndexNumberAsString(i + 1));
                        // level equals highLevel only when PassingInvalidValue found a constant
                        // value, and that case uses the Level1 verbose wording.
                        if (level == highLevel)
                        {
                            detailedMessage = string.Format(AnalyzerResources.V3057VerboseMessagePositiveLevel1, tokenName, tokenType, curmessage, SyntaxNodeUtils.GetIndexNumberAsString(i + 1));
                        }
                        else
                        {
                            detailedMessage = string.Format(AnalyzerResources.V3057VerboseMessagePositiveLevel2, tokenName, tokenType, curmessage, SyntaxNodeUtils.GetIndexNumberAsString(i + 1));
                        }
                        // For method invocations the report is anchored on the offending argument;
                        // constructors and attributes are reported on the whole node.
                        if (node is InvocationExpressionSyntax invocationExpr)
                        {
                            results.AppendError(this, invocationExpr.ArgumentList.Arguments[i], message, detailedMessage, level);
                        }
                        else
                        {
                            results.AppendError(this, node, message, detailedMessage, level);
                        }
                    }
                }

                if (annotationArguments[i].Index)
                {
                    // Index uses x < y, so a minimum of 0 passes and a minimum of -1 is reported.
                    if (PassingInvalidValue(model, argumentExpressionList[i], visitInfo, ref curmessage, ref level, (x, y) => x < y))
                    {
                        message = string.Format(AnalyzerResources.V3057MessageNonNegative, tokenType, SyntaxNodeUtils.GetIndexNumberAsString(i + 1));
                        if (level == highLevel)
                        {
                            detailedMessage = string.Format(AnalyzerResources.V3057VerboseMessageNonNegativeLevel1, tokenName, tokenType, curmessage, SyntaxNodeUtils.GetIndexNumberAsString(i + 1));
                        }
                        else
                        {
                            detailedMessage = string.Format(AnalyzerResources.V3057VerboseMessageNonNegativeLevel2, tokenName, tokenType, curmessage, SyntaxNodeUtils.GetIndexNumberAsString(i + 1));
                        }
                        if (node is InvocationExpressionSyntax invocationExpr)
                        {
                            results.AppendError(this, invocationExpr.ArgumentList.Arguments[i], message, detailedMessage, level);
                        }
                        else
                        {
                            results.AppendError(this, node, message, detailedMessage, level);
                        }
                    }
                }

                // A format string reported here is one that compares equal by value to a later
                // argument, as when the same string is both the format and one of its arguments.
                if (annotationArguments[i].Format && ContainsTheSameArgument(model, argumentExpressionList, i))
                {
                    results.AppendError(this, node, AnalyzerResources.V3057MessageItself, string.Format(AnalyzerResources.V3057VerboseMessageItself, argumentExpressionList[i]));
                }

                // Reports when any known value of the argument is a non-empty pattern that fails
                // to compile.
                if (annotationArguments[i].Regex && GetRegexInvalidPattern(model, visitInfo, argumentExpressionList[i]))
                {
                    results.AppendError(this, node, string.Format(AnalyzerResources.V3057MessageRegex, tokenType, SyntaxNodeUtils.GetIndexNumberAsString(i + 1)));
                }
            }
        }

        // LINQ to MongoDB methods can get an exception when a lambda expression is written in their arguments.
        private bool IsLambdaInsideMongoDBMethod(SemanticModelAdapter model, SyntaxNode node)
        {
            // Returns true only when the node sits in a lambda that is written directly as an
            // argument of an invocation whose method's containing namespace starts with "MongoDB",
            // ignoring case.
            if (node.IsInLambda(out var parent))
            {
                if (parent.Parent is ArgumentSyntax arg)
                {
                    if (model.TryGetSymbol(arg.UpTo<InvocationExpressionSyntax>(), out IMethodSymbol methodSymbol))
                    {
                        return methodSymbol.ContainingNamespace.GetCachedSymbolString().StartsWith("MongoDB", StringComparison.OrdinalIgnoreCase);
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Returns true when the value is in the Set state and any of its non-empty strings
        /// contains a character from Path.GetInvalidPathChars; null and empty strings are skipped,
        /// and any other state yields false.
        /// </summary>
        private bool GetInvalidPathChars(StringVirtualValue value)
        {
            if (value.State == VirtualState.Set && value.Values.Any())
            {
                foreach (var str in value.Values)
                {
                    if (!string.IsNullOrEmpty(str))
                        if (str.Any(p => Path.GetInvalidPathChars().Any(s => s.Equals(p))))
                        {
                            return true;
                        }
                }
            }
            return false;
        }

        /// <summary>
        /// Takes the smallest value the expression can have, ignoring defaults, and only when that
        /// minimum is precise compares it with 0 using the given operator; on a match it stores the
        /// minimum as text for the message and returns true.
        /// </summary>
        private bool PassingInvalidValue(SemanticModelAdapter model, ExpressionSyntax expr, VisitInfo visitInfo, ref string resvalue, ref uint level, Func<BigInteger, BigInteger, bool> @operator)
        {
            var value = VirtualValuesUtils.GetIntegerVirtualValue(model, visitInfo.ParentContainer, expr);
            // An undefined or empty integer value gives no evidence, so nothing is reported.
            if (value.Undefined() || value.Empty())
                return false;
            var val = value.GetNoDefaultMinValue();
            if (val != null && value.GetIsNoDefaultMinValuePrecise() && @operator(val.Value, 0))
            {
                // level is raised to highLevel for a constant value and is never set back here, so
                // the caller's local keeps the raised value.
                if (value.IsConstant)
                    level = highLevel;
                resvalue = val.ToString();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Compares the format argument only with the arguments after it, by value, and returns
        /// true on the first match.
        /// </summary>
        private bool ContainsTheSameArgument(SemanticModelAdapter model, List<ExpressionSyntax> argumentExpressionList, int formatIndex)
        {
            for (int i = formatIndex + 1; i < argumentExpressionList.Count; i++)
            {
                if (SyntaxNodeUtils.CompareExpressions(model, argumentExpressionList[formatIndex], argumentExpressionList[i], SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways))
                    return true;
            }
            return false;
        }

        private bool GetRegexInvalidPattern(SemanticModelAdapter model, VisitInfo visitInfo, ExpressionSyntax expr)
        {
            var value = VirtualValuesUtils.GetStringVirtualValue(model, visitInfo.ParentContainer, expr);
            return GetRegexInvalidPattern(value);
        }
        /// <summary>
        /// Returns true when the value is in the Set state and at least one non-empty string fails
        /// to compile; empty strings are not tested.
        /// </summary>
        private bool GetRegexInvalidPattern(StringVirtualValue value)
        {
            if (value.State == VirtualState.Set)
            {
                foreach (var str in value.Values)
                {
                    if (!string.IsNullOrEmpty(str) && !IsRegexPatternValid(str))
                        return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Builds a Regex with default options just to test the pattern; any exception thrown by
        /// the constructor counts as an invalid pattern.
        /// </summary>
        private bool IsRegexPatternValid(string pattern)
        {
            try
            {
                _ = new Regex(pattern);
                return true;
            }
            catch { }
            return false;
        }
    }
}
