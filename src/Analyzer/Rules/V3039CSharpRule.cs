/*
 * Reports, as a C# analyzer rule, string arguments that hold an absolute path where a file path is
 * expected. For each invocation it first checks the called method's own annotation, testing the
 * arguments of parameters flagged as file paths against their known string values, and reports
 * with the method name on a match. Otherwise, and for assignments to properties, it queues an
 * after-visit callback that looks for a FilePathExpected annotation on the argument's string
 * virtual value. TargetNodes holds the arguments already reported, is emptied on each method
 * declaration, and suppresses a second report for the same variable value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using System.IO;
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
    public class V3039CSharpRule : ISingleErrorCodeRule, IVisitInvocationExpressionRule, IVisitAssignmentExpressionRule, IVisitMethodDeclarationRule
    {
        public const string errorCode = "V3039";
        private const uint defaultLevel = 3;
        /// <summary>
        /// Both start at 3; only level is exposed, through Level, and nothing in this class changes
        /// it.
        /// </summary>
        private uint level = 3;

        public AnalyzerType AnalyzerType => AnalyzerType.CSharp;
        public string ErrorCode => errorCode;
        public uint Level => level;
        public uint CWEId => 39;

        /// <summary>
        /// Fetched once and used by IsAbsolutePathLiteral to drop values containing characters Path
        /// treats as invalid before Path.IsPathRooted is called.
        /// </summary>
        private static readonly char[] invalidPathSymbols = Path.GetInvalidPathChars();

        /// <summary>
        /// Selects which resource message AddError formats and what args must hold: the method name
        /// for libAnnCheck, the argument's ordinal for interProcMethod, nothing for
        /// interProcProperty.
        /// </summary>
        private enum MessageType
        {
            libAnnCheck,
            interProcMethod,
            interProcProperty,
        }

        /// <summary>
        /// Arguments already reported in the current method; AddError reads and fills it,
        /// VisitMethodDeclaration empties it.
        /// </summary>
        private List<SyntaxNode> TargetNodes { get; } = new List<SyntaxNode>();

        public void VisitInvocationExpression(SemanticModelAdapter model, VisitInfo visitInfo,
            InvocationExpressionSyntax node, AnalysisResults results)
        {
            if (node.IsInsideUnitTestMarked(model)) return;

            // The direct annotation check takes precedence: when it reports, the deferred check is
            // not registered, so one call is not reported through both paths.
            if (ApplyRuleV3039(model, visitInfo, node, out var methodName, out var nodeToAddError))
            {
                AddError(model, node, results, MessageType.libAnnCheck, nodeToAddError, methodName);
                return;
            }

            // The interprocedural check is queued to run once the walker has finished this node;
            // the lambda captures model, node and results for that later call.
            visitInfo.AfterNodeVisit += (_, _) => CheckMethodAnnotations(model, visitInfo, node, results);
        }

        public void VisitAssignmentExpression(SemanticModelAdapter model, VisitInfo visitInfo,
            AssignmentExpressionSyntax node, AnalysisResults results)
        {
            if (node.IsInsideUnitTestMarked(model))
                return;

            // Only assignments whose target resolves to a property are checked; fields, locals and
            // targets with no symbol are skipped.
            if (model.GetSymbol(node.Left)?.Kind == SymbolKind.Property)
                visitInfo.AfterNodeVisit += (_, _) => CheckPropertyAnnotations(model, visitInfo, node, results);
        }

        public void VisitMethodDeclaration(SemanticModelAdapter model, VisitInfo visitInfo, MethodDeclarationSyntax node, AnalysisResults results)
        {
            // Starting a new method forgets earlier reports, so duplicate suppression works within
            // one method at a time.
            TargetNodes.Clear();
        }

        private void CheckMethodAnnotations(SemanticModelAdapter model, VisitInfo visitInfo,
            InvocationExpressionSyntax node, AnalysisResults results)
        {
            var arguments = node.ArgumentList.Arguments;
            var analyzer = VirtualValuesFinder.Create(model, visitInfo.ParentContainer, node,
                visitInfo.ParentContainer.Walker.TimeoutAndGlobalCancellationToken);
            // Each argument is checked on its own, so one call can yield several reports; the
            // ordinal is one-based, e.g. index 0 is passed as the ordinal for 1.
            for (var i = 0; i < arguments.Count; i++)
            {
                var argument = arguments[i].Expression;
                // Both must hold: the argument's value carries a FilePathExpected annotation and
                // at least one of its possible values is an absolute path.
                if (CheckInterprocedual(model, visitInfo, node, argument, out var annotation) && IsAbsolutePathLiteral(model, visitInfo, argument))
                {
                    // The report covers the call together with the positions recorded on the
                    // annotation.
                    AddError(model, AnalysisResults.GetPositionsOfNodes(node, annotation),
                        results, MessageType.interProcMethod, argument, EnvironmentUtils.GetOrdinal((ulong)i + 1));
                }
            }
        }

        private void CheckPropertyAnnotations(SemanticModelAdapter model, VisitInfo visitInfo,
            AssignmentExpressionSyntax node, AnalysisResults results)
        {
            // Unlike the method path, no absolute-path test is made here: the annotation alone
            // triggers a report on the right-hand side.
            if (CheckInterprocedual(model, visitInfo, node, node.Right, out var annotation))
            {
                AddError(model, AnalysisResults.GetPositionsOfNodes(node, annotation),
                    results, MessageType.interProcProperty,  node.Right);
            }
        }

        private bool CheckInterprocedual(SemanticModelAdapter model, VisitInfo visitInfo, ExpressionSyntax invocation, ExpressionSyntax argument, out VariableAnnotation<UtilizationEventType> filePathExpectedAnnotation)
        {
            var annotationFinder = VirtualValuesFinder.Create(model, visitInfo.ParentContainer, invocation,
                    visitInfo.ParentContainer.Walker.TimeoutAndGlobalCancellationToken);
            // Only the first string virtual value among the argument's annotated values is
            // examined; if there is none, the annotation stays null and the result is false.
            var stringValue = VirtualValuesUtils.GetAnnotatedValuesFromArgument(model, annotationFinder.GetVirtualValuesContainer(invocation), invocation, argument,
                    visitInfo.ParentContainer.Walker.TimeoutAndGlobalCancellationToken).OfType<StringVirtualValue>().FirstOrDefault();
            filePathExpectedAnnotation = (stringValue != null) ? stringValue.FindAnnotation(UtilizationEventType.FilePathExpected, argument) : null;
            return filePathExpectedAnnotation != null;
        }

        bool ApplyRuleV3039(SemanticModelAdapter model, VisitInfo visitInfo, InvocationExpressionSyntax node, out string methodName, out ExpressionSyntax nodeToAddError)
        {
            methodName = string.Empty;
            var arguments = node.ArgumentList.Arguments;
            nodeToAddError = null;
            // A call without arguments has nothing to test.
            if (arguments.Count == 0)
                return false;

            var annotation = model.GetMethodAnnotation(node, isRootMethod: true);
            if (annotation == null)
                return false;

            // The message name comes from the callee expression: Foo(...), obj.Foo(...) and
            // Foo<T>(...) all give Foo; any other callee form ends the check without a report.
            if (node.Expression.IsKind(SyntaxKind.IdentifierName))
            {
                methodName = node.Expression.GetNormalizedText();
            }
            else if (node.Expression.IsKind(SyntaxKind.SimpleMemberAccessExpression))
            {
                methodName = (node.Expression as MemberAccessExpressionSyntax).Name.GetNormalizedText();
            }
            else if (node.Expression.IsKind(SyntaxKind.GenericName))
            {
                methodName = (node.Expression as GenericNameSyntax).Identifier.ValueText;
            }
            else
                return false;

            // Arguments are matched to annotated parameters by position, and the first FilePath
            // parameter whose argument is an absolute path wins; the i < arguments.Count guard
            // covers annotations describing more parameters than the call passes.
            for (int i = 0; i < annotation.Arguments.Count; i++)
            {
                if (annotation.Arguments[i].FilePath && i < arguments.Count && IsAbsolutePathLiteral(model, visitInfo, arguments[i].Expression))
                {
                    nodeToAddError = arguments[i].Expression;
                    return true;
                }
            }
            return false;
        }

        private bool IsAbsolutePathLiteral(
            SemanticModelAdapter model, VisitInfo visitInfo,
            ExpressionSyntax expr)
        {
            var stringValue = VirtualValuesUtils.GetStringVirtualValue(model,
                visitInfo.ParentContainer, expr);
            // Only a value whose contents are known is tested; any other state counts as not
            // absolute.
            if (stringValue.State == VirtualState.Set)
            {
                // Returns true as soon as any one of the possible values is rooted.
                foreach (var value in stringValue.Values)
                {
                    // A length under 2 rules out values such as / or C; a value starting with
                    // exactly one backslash, such as \data, is skipped, while one starting with
                    // two, such as \\srv\share, goes on to the root test.
                    if (
                        !string.IsNullOrEmpty(value) &&
                        value.Length >= 2 &&
                        !value.Any(p => invalidPathSymbols.Any(s => Equals(s, p))) &&
                        !(Equals(value[0], '\\') && !Equals(value[1], '\\')))
                    {
                        bool isRooted = false;
                        // Any exception from Path.IsPathRooted counts as not rooted, so an unusual
                        // value never aborts the analysis.
                        try
                        {
                            isRooted = Path.IsPathRooted(value);
                        }
                        catch (Exception _) { isRooted = false; }
                        if (isRooted)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        private void AddError(SemanticModelAdapter model, SyntaxNode nodeToAddError,
            AnalysisResults results, MessageType type, ExpressionSyntax argumentToSave, params string[] args)
        {
            // Wraps a single node's position so both overloads share one reporting path.
            var positions = new List<SourceFilePosition> { nodeToAddError.GetPosition() };
            AddError(model, positions, results, type, argumentToSave, args);
        }

        private void AddError(
            SemanticModelAdapter model,
            IEnumerable<SourceFilePosition> positions,
            AnalysisResults results, MessageType type, ExpressionSyntax argumentToSave, params string[] args
            )
        {
            // A report is dropped when its argument is the same variable, compared by value, as
            // one already reported in this method.
            if (TargetNodes.Any(target => SyntaxNodeUtils.AreNodesTheSameVariable(model, target, argumentToSave,
                    SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways)))
            {
                return;
            }

            string message, verboseMessage;
            // libAnnCheck has no verbose text; the interprocedural kinds add a verbose message
            // quoting the argument's normalized text.
            switch (type)
            {
                case MessageType.libAnnCheck:
                    message = string.Format(AnalyzerResources.V3039Message, args[0]);
                    verboseMessage = string.Empty;
                    break;
                case MessageType.interProcMethod:
                    message = string.Format(AnalyzerResources.V3039MessageMethod, args[0]);
                    verboseMessage = string.Format(AnalyzerResources.V3039MessageMethodVerbose, args[0], argumentToSave.GetNormalizedText());
                    break;
                case MessageType.interProcProperty:
                        message = AnalyzerResources.V3039MessageProperty;
                        verboseMessage = string.Format(AnalyzerResources.V3039MessagePropertyVerbose, argumentToSave.GetNormalizedText());
                    break;
                default:
                    // Any other message type is rejected by throwing.
                    throw new ArgumentException("unknown type");
            }

            // A null argument is not recorded, so it cannot suppress later reports.
            if(argumentToSave != null)
                TargetNodes.Add(argumentToSave);
            // Appends the report with the built messages and the single tag SEC-SYNCHRONIZATION,
            // leaving the null and empty parameters unfilled.
            results.AppendError(this, positions,
                            message,
                            verboseMessage,
                            null,
                            null,
                            "",
                            new[] { "SEC-SYNCHRONIZATION" });
        }
    }
}
