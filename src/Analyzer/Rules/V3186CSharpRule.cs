/*
 * Reports calls that take a start index and a count when the section they describe surely falls
 * outside its collection. The walker sends object creations, invocations and property assignments
 * to the three Visit methods. An invocation of an annotated method is checked on the spot by
 * comparing the value ranges of its start, count and collection. Every other call, constructor or
 * property setter is checked interprocedurally. Argument values that carry an invalid-section
 * annotation from an inner call are grouped by that inner call into ArgumentPackage objects, and
 * one error is reported per group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Annotations;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.Core.VirtualValues;
using EvbenorReportsLibrary.AnalyzerReport.Enums;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
    /// <summary>
    /// The single error code and three visitor interfaces let the walker send each object creation,
    /// invocation and assignment node here; no state is kept between visits.
    /// </summary>
    public class V3186CSharpRule : ISingleErrorCodeRule, IVisitInvocationExpressionRule, IVisitAssignmentExpressionRule, IVisitObjectCreationExpressionRule
    {
        public string ErrorCode => "V3186";
        public uint Level => 1;
        public uint CWEId => 687;
        public AnalyzerType AnalyzerType => AnalyzerType.Base;

        public void VisitObjectCreationExpression(SemanticModelAdapter model, VisitInfo visitInfo, ObjectCreationExpressionSyntax node, AnalysisResults results)
        {
            // An object creation written with only an initializer has no argument list, so the
            // list here can be null, and ApplyRuleInterprocedural then returns at once.
            ApplyRuleInterprocedural(
                model,
                visitInfo,
                node,
                node.ArgumentList?.Arguments
                    .Select(arg => arg.Expression)
                    .ToList(),
                results,
                methodKindStr: "constructor"
            );
        }

        public void VisitInvocationExpression(SemanticModelAdapter model, VisitInfo visitInfo, InvocationExpressionSyntax node, AnalysisResults results)
        {
            // Whether annotations exist decides between the direct check and the interprocedural
            // one; a call never gets both.
            var methodAnns = model.GetMethodAnnotation(node);

            if (methodAnns != null)
            {
                ApplyRuleLibMethodInvocation(model, visitInfo, node, results, methodAnns);
            }
            else
            {
                ApplyRuleInterprocedural(
                    model,
                    visitInfo,
                    node,
                    node.ArgumentList.Arguments
                        .Select(arg => arg.Expression)
                        .ToList(),
                    results,
                    methodKindStr: "method"
                );
            }
        }

        public void VisitAssignmentExpression(SemanticModelAdapter model, VisitInfo visitInfo, AssignmentExpressionSyntax node, AnalysisResults results)
        {
            var symbol = model.GetSymbol(node.Left);

            // Only properties declared in source (non-empty DeclaringSyntaxReferences) are
            // checked, since a property loaded from metadata has no setter body to follow; the
            // right side serves as the single argument.
            if (symbol != null && (symbol.Kind == SymbolKind.Property))
            {
                if (symbol.DeclaringSyntaxReferences.Length > 0)
                {
                    ApplyRuleInterprocedural(model, visitInfo, node, new List<ExpressionSyntax> { node.Right }, results, methodKindStr: "property");
                }
            }
        }

        /// <summary>
        /// Groups the outer call's arguments whose values reach the same inner call (Site), where
        /// the invalid section is formed, and builds that group's message parts; Arguments grows
        /// after construction through InflateArgumentPackageListIfNecessary.
        /// </summary>
        private class ArgumentPackage
        {
            public InvocationExpressionSyntax Site { get; private set; }
            public List<ExpressionSyntax> Arguments { get; private set; }

            public ArgumentPackage(InvocationExpressionSyntax site, ExpressionSyntax argument)
            {
                Arguments = new List<ExpressionSyntax> { argument };
                Site = site;
            }

            /// <summary>
            /// Names the collection the inner call works on: the argument annotated as target
            /// collection, or, when none is, the receiver, as list in list.GetRange(a, b).
            /// </summary>
            public string GetTargetCollectionName(SemanticModelAdapter model)
            {
                int targetCollectionPos = GetTargetCollectionPos(model);

                if (targetCollectionPos == -1)
                    return SyntaxNodeUtils.GetCaller(Site).GetNormalizedText();

                return Site.ArgumentList.Arguments[targetCollectionPos].GetNormalizedText();
            }

            private int GetTargetCollectionPos(SemanticModelAdapter model)
            {
                model.GetMethodAnnotation(Site);

                // Without an annotation an empty list is searched, so the result is -1 and the
                // receiver is used; with several annotated arguments the first one wins.
                var tocPosList = SyntaxNodeUtils.GetArgumentExpressions(Site, model).GetAnnotatedArgsIndices(
                    model.GetMethodAnnotation(Site)?.Arguments ?? new List<CSharpMethodArgumentAnnotation>(),
                    argAnnotation => argAnnotation.TargetCollection,
                    out _
                );

                return tocPosList.Count == 0 ? -1 : tocPosList.First();
            }

            /// <summary>
            /// Only an assignment gets a tail, which names its right side as a variable or an
            /// expression.
            /// </summary>
            public string GetPropertyMsgTail(SyntaxNode node)
            {
                if (node is AssignmentExpressionSyntax assignmentNode)
                {
                    var format = GetPropertyMsgTailFormat(node);

                    return string.Format(format,
                                         assignmentNode.Right.GetNormalizedText());
                }

                return "";
            }

            public string GetPropertyMsgTailFormat(SyntaxNode node)
            {
                if (node is AssignmentExpressionSyntax assignmentNode)
                {
                    // When IsNodeAVariable holds for the right side the wording says variable;
                    // otherwise, as for a + 1, it says expression.
                    bool isVariable = assignmentNode.Right.IsNodeAVariable();

                    return (isVariable) ? "the '{0}' variable" : "the '{0}' expression";
                }

                return "";
            }

            /// <summary>
            /// The node is the outer call being visited; its written argument list is matched
            /// against the group, so arguments appear in source order, quoted as text in the
            /// verbose form and as 1-based positions in the short form.
            /// </summary>
            public string GetArgumentsForMsg(bool isVerboseMsg, SyntaxNode externalInterprocInvocNode)
            {
                ArgumentListSyntax? externalInterprocInvocArgs = null;
                if (externalInterprocInvocNode is InvocationExpressionSyntax externalInterprocInvocNodeInvoc)
                    externalInterprocInvocArgs = externalInterprocInvocNodeInvoc.ArgumentList;
                else if (externalInterprocInvocNode is BaseObjectCreationExpressionSyntax externalInterprocInvocNodeObjCreat)
                    externalInterprocInvocArgs = externalInterprocInvocNodeObjCreat.ArgumentList;

                var argFormatStr = GetArgumentsFormatStrForMsg();

                if (isVerboseMsg)
                    return string.Format(argFormatStr, GetArgumentsList(externalInterprocInvocArgs).ToArray());

                return string.Format(argFormatStr, GetArgumentsPositionNumbers(externalInterprocInvocArgs).ToArray());
            }

            public string GetArgumentsFormatStrForMsg()
            {
                // Only groups of one to three arguments have a wording, and the placeholder count
                // equals the group size, so each listed item fills exactly one placeholder.
                return Arguments.Count switch
                {
                    1 => "the {0} argument",
                    2 => "the {0} and {1} arguments",
                    3 => "the {0}, {1}, and {2} arguments",
                    _ => "",
                };
            }

            private List<string> GetArgumentsPositionNumbers(ArgumentListSyntax externalInterprocInvocArgs)
            {
                var argNumbers = new List<string>();
                int methodArgPos = 0;

                // The position counts every written argument, so for f(a, b, c) with b and c
                // grouped, the numbers are built from 2 and 3.
                foreach (var methodArg in externalInterprocInvocArgs.Arguments)
                {
                    // Equals compares syntax nodes, which matches because the grouped expressions
                    // were taken from this same argument list.
                    if (Arguments.Any(arg => arg.Equals(methodArg.Expression)))
                        argNumbers.Add(SyntaxNodeUtils.GetIndexNumberAsString(methodArgPos + 1));

                    methodArgPos++;
                }

                return argNumbers;
            }

            private List<string> GetArgumentsList(ArgumentListSyntax externalInterprocInvocArgs)
            {
                var argPositions = new List<string>();

                foreach (var methodArg in externalInterprocInvocArgs.Arguments)
                {
                    if (Arguments.Any(arg => arg.Equals(methodArg.Expression)))
                        argPositions.Add($"'{methodArg.GetNormalizedText()}'");
                }

                return argPositions;
            }
        }

        /// <summary>
        /// Checks a call to an annotated method at the call site, without following its body.
        /// </summary>
        private void ApplyRuleLibMethodInvocation(
            SemanticModelAdapter model,
            VisitInfo visitInfo,
            InvocationExpressionSyntax node,
            AnalysisResults results,
            CSharpMethodAnnotation methodAnnotations)
        {
            var argumentsList = SyntaxNodeUtils.GetArgumentExpressions(node, model);

            List<int> startIdxPosList = argumentsList.GetAnnotatedArgsIndices(
                methodAnnotations.Arguments,
                argAnnotation => argAnnotation.ShouldBeLessThanOrEqualCollectionCount || argAnnotation.ShouldBeLessThanCollectionCount,
                out _
            );

            List<int> countPosList = argumentsList.GetAnnotatedArgsIndices(
                methodAnnotations.Arguments,
                argAnnotation => argAnnotation.WorkingSectionSize,
                out _
            );

            List<int> collectionPosList = argumentsList.GetAnnotatedArgsIndices(
                methodAnnotations.Arguments,
                argAnnotation => argAnnotation.TargetCollection,
                out _
            );

            // Exactly one start index and one count argument are needed; any other annotation
            // shape is left alone.
            if (startIdxPosList.Count != 1 || countPosList.Count != 1)
                return;

            // A value the analysis cannot determine stays default, and both section checks then
            // return false.
            var startIndexVirtualValue = VirtualValuesUtils.GetIntegerVirtualValue(model, visitInfo.ParentContainer, argumentsList[startIdxPosList[0]], default);
            var countVirtualValue = VirtualValuesUtils.GetIntegerVirtualValue(model, visitInfo.ParentContainer, argumentsList[countPosList[0]], default);

            ExpressionSyntax? collectionExprNode = null;
            ReferenceVirtualValue? collectionVirtualValue = null;

            // The collection is the annotated argument when there is exactly one, or the receiver
            // when there is none; a call without a receiver, or several annotated collections,
            // ends the check.
            switch (collectionPosList.Count)
            {
                case 0:
                    collectionExprNode = node.GetCaller();
                    if (collectionExprNode == null)
                        return;
                    collectionVirtualValue = VirtualValuesUtils.GetReferenceVirtualValue(model, visitInfo.ParentContainer, collectionExprNode);
                    break;
                case 1:
                    collectionExprNode = argumentsList[collectionPosList[0]];
                    collectionVirtualValue = VirtualValuesUtils.GetReferenceVirtualValue(model, visitInfo.ParentContainer, argumentsList[collectionPosList[0]]);
                    break;
                default:
                    return;
            }

            // A forward section runs from the index toward the end and a backward one toward the
            // start, so only the forward check needs the collection size.
            if (methodAnnotations.FormForwardSection && IsInvalidSectionExceptionForward(startIndexVirtualValue, countVirtualValue, collectionVirtualValue)
            || methodAnnotations.FormBackwardSection && IsInvalidSectionExceptionBackward(startIndexVirtualValue, countVirtualValue))
            {
                // The short message gives the 1-based positions of start and count, and the
                // verbose one gives their source text and the collection's. The format-string form
                // passes null for those three, which string.Format writes as empty, keeping only
                // the method name.
                results.AppendError(
                    this,
                    node,
                    string.Format(
                        AnalyzerResources.V3186Message,
                        SyntaxNodeUtils.GetIndexNumberAsString(startIdxPosList[0] + 1),
                        SyntaxNodeUtils.GetIndexNumberAsString(countPosList[0] + 1),
                        node.GetMethodName()
                    ),
                    verboseMessage: string.Format(AnalyzerResources.V3186MessageVerbose,
                        argumentsList[startIdxPosList[0]].GetNormalizedText(),
                        argumentsList[countPosList[0]].GetNormalizedText(),
                        collectionExprNode.GetNormalizedText(),
                        node.GetMethodName()
                    ),
                    verbMsgFormatString: string.Format(AnalyzerResources.V3186MessageVerbose, null, null, null, node.GetMethodName())
                );
            }
        }

        /// <summary>
        /// Reports only when even the most favourable values overflow: the smallest start plus the
        /// smallest count against the largest size. Start in [5, 10], count in [3, 4] and size in
        /// [0, 6] give 5 + 3 = 8 &gt; 6, which is reported; a size up to 8 would not be.
        /// </summary>
        private bool IsInvalidSectionExceptionForward(IntegerVirtualValue startIndexVirtualValue, IntegerVirtualValue countVirtualValue, ReferenceVirtualValue collectionVirtualValue)
        {
            if (startIndexVirtualValue.IsDefault || countVirtualValue.IsDefault || collectionVirtualValue.IsDefault)
                return false;

            var startIndexRanges = startIndexVirtualValue.GetRanges();
            var countRanges = countVirtualValue.GetRanges();
            var capacity = collectionVirtualValue.Count.GetRanges();
            // An empty range set leaves nothing to compare, so no error is claimed.
            if (startIndexRanges.Count == 0 || countRanges.Count == 0 || capacity.Count == 0)
                return false;

            var minStartIndex = startIndexRanges.Min(range => range.Low);
            var minCount = countRanges.Min(range => range.Low);
            var maxCapacity = capacity.Max(range => range.High);

            return minStartIndex + minCount > maxCapacity;
        }

        /// <summary>
        /// A backward section from index s holds at most s + 1 elements (indices 0 to s). Start in
        /// [0, 2] and count in [5, 7] give 5 &gt; 2 + 1, which is reported; a count from 3 upward
        /// could fit.
        /// </summary>
        private bool IsInvalidSectionExceptionBackward(IntegerVirtualValue startIndexVirtualValue, IntegerVirtualValue countVirtualValue)
        {
            if (startIndexVirtualValue.IsDefault || countVirtualValue.IsDefault)
                return false;

            var startIndexRanges = startIndexVirtualValue.GetRanges();
            var countRanges = countVirtualValue.GetRanges();
            if (startIndexRanges.Count == 0 || countRanges.Count == 0)
                return false;

            var maxStartIndex = startIndexRanges.Max(range => range.High);
            var minCount = countRanges.Min(range => range.Low);

            return minCount > maxStartIndex + 1;
        }

        /// <summary>
        /// Uses only the value's first invalid-section annotation. The argument joins the package
        /// for that annotation's site, or starts a new one when the site is an invocation not seen
        /// yet. Values without the annotation add nothing.
        /// </summary>
        private void InflateArgumentPackageListIfNecessary(
            IVirtualValue argumentVal,
            ExpressionSyntax argument,
            List<ArgumentPackage> argumentPackageList
        )
        {
            if (argumentVal.FindAnnotations(
                UtilizationEventType.InvalidSectionExceptionArgument
            ).FirstOrDefault() is VariableAnnotation<UtilizationEventType> annotation)
            {
                var argumentPackageForTheSameSite = argumentPackageList.Find(argPackage => argPackage.Site.Equals(annotation.Site));
                if (argumentPackageForTheSameSite != null)
                {
                    argumentPackageForTheSameSite.Arguments.Add(argument);
                }
                else if (annotation.Site is InvocationExpressionSyntax argumentSiteInvoc)
                {
                    argumentPackageList.Add(new ArgumentPackage(argumentSiteInvoc, argument));
                }
            }
        }

        /// <summary>
        /// Handles calls, constructors and setters whose bodies the value finder follows; an
        /// argument is reported when its value is annotated as reaching an inner call as an invalid
        /// section bound.
        /// </summary>
        private void ApplyRuleInterprocedural(
            SemanticModelAdapter model,
            VisitInfo visitInfo,
            ExpressionSyntax node,
            List<ExpressionSyntax>? arguments,
            AnalysisResults results,
            string? methodKindStr = null
        )
        {
            if (arguments == null || arguments.Count == 0)
                return;

            // One value container for the visited node serves every argument in the loop below.
            var virtualValuesContainer = VirtualValuesFinder
                .Create(model, visitInfo.ParentContainer, node, visitInfo.ParentContainer.Walker.TimeoutAndGlobalCancellationToken)
                .GetVirtualValuesContainer(node);

            var argumentPackageList = new List<ArgumentPackage>();

            foreach (var argument in arguments)
            {
                var annotatedValues = VirtualValuesUtils.GetAnnotatedValuesFromArgument(model, virtualValuesContainer, node, argument,
                    visitInfo.ParentContainer.Walker.TimeoutAndGlobalCancellationToken);
                // An integer value is tried first and a reference value only when there is none;
                // in each case only the first value found is used.
                IVirtualValue? argumentVal = annotatedValues.OfType<IntegerVirtualValue>().FirstOrDefault();
                if (argumentVal != null)
                {
                    InflateArgumentPackageListIfNecessary(argumentVal, argument, argumentPackageList);
                }
                else
                {
                    argumentVal = annotatedValues.OfType<ReferenceVirtualValue>().FirstOrDefault();
                    if (argumentVal != null)
                    {
                        InflateArgumentPackageListIfNecessary(argumentVal, argument, argumentPackageList);
                    }
                }
            }

            foreach (var argumentPackage in argumentPackageList)
            {
                // The error is placed at the first grouped argument and at the inner call, so both
                // ends of the path are shown.
                var sourceFilePositions = AnalysisResults.GetPositionsOfNodes(argumentPackage.Arguments.First(), argumentPackage.Site);

                string? interMethodKindMsgTailFormat;
                // The name in the verbose message depends on the kind string. It is the method
                // name, the constructed type's name or the assigned property's text, and each cast
                // matches the Visit method that passed that kind.
                switch (methodKindStr)
                {
                    case "method":
                        interMethodKindMsgTailFormat = (node as InvocationExpressionSyntax).GetMethodName();
                        break;
                    case "constructor":
                        interMethodKindMsgTailFormat = (node as BaseObjectCreationExpressionSyntax).GetTokenName()?.ToString();
                        break;
                    case "property":
                        interMethodKindMsgTailFormat = (node as AssignmentExpressionSyntax).Left.GetNormalizedText();
                        break;
                    default:
                        interMethodKindMsgTailFormat = null;
                        break;
                }

                // With no name to cite, the method returns, so no later group of this node is
                // reported either.
                if (interMethodKindMsgTailFormat is null)
                    return;

                // A setter has only its one assigned value, so its message names that value
                // instead of listing argument positions.
                if (methodKindStr == "property")
                {
                    results.AppendError(this,
                        sourceFilePositions,
                        string.Format(AnalyzerResources.V3186MessageInterprocProp,
                            argumentPackage.Site.GetMethodName()
                        ),
                        verboseMessage: string.Format(AnalyzerResources.V3186MessageInterprocPropVerbose,
                            interMethodKindMsgTailFormat,
                            argumentPackage.GetTargetCollectionName(model),
                            argumentPackage.Site.GetMethodName(),
                            argumentPackage.GetPropertyMsgTail(node)
                        ),
                        verbMsgFormatString: string.Format(AnalyzerResources.V3186MessageInterprocPropVerbose,
                            null,
                            null,
                            argumentPackage.Site.GetMethodName(),
                            argumentPackage.GetPropertyMsgTailFormat(node)
                        )
                    );
                    continue;
                }

                // All three forms share the kind word and the inner method name. The format-string
                // form leaves the name and collection blank and inserts the argument wording with
                // its placeholders unfilled.
                results.AppendError(this,
                    sourceFilePositions,
                    string.Format(AnalyzerResources.V3186MessageInterproc,
                        methodKindStr,
                        argumentPackage.Site.GetMethodName(),
                        argumentPackage.GetArgumentsForMsg(false, node)
                    ),
                    verboseMessage: string.Format(AnalyzerResources.V3186MessageInterprocVerbose,
                        interMethodKindMsgTailFormat,
                        methodKindStr,
                        argumentPackage.GetTargetCollectionName(model),
                        argumentPackage.Site.GetMethodName(),
                        argumentPackage.GetArgumentsForMsg(true, node)
                    ),
                    verbMsgFormatString: string.Format(AnalyzerResources.V3186MessageInterprocVerbose,
                        null,
                        methodKindStr,
                        null,
                        argumentPackage.Site.GetMethodName(),
                        argumentPackage.GetArgumentsFormatStrForMsg()
                    )
                );
            }
        }
    }
}
