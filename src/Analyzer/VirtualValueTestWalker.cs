/*
 * A test walker reads `//vv:` marker comments in analyzed C# code and compares them with the
 * virtual values computed for variables at that spot. Mismatches are collected as messages in a
 * per-thread Asserts list rather than thrown. VisitTrivia finds the marker and splits what follows
 * into ';'-separated entries of the form name>kind:expected. It then finds variables by their
 * source text in the container for the comment's owning node and dispatches on the kind code.
 * "ctr" is checked by ProcessContractMarkup, "ant" by ProcessAnnotationMarkup, and "asg" is
 * accepted without any check.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.CommonTypes;
using BelraVex.ObmeRix.Core.VirtualValues;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection.Metadata;
using System.Threading;

namespace BelraVex.ObmeRix.Analyzer
{
    public class VirtualValueTestWalker : CSharpRulesWalker
    {
        /// <summary>
        /// Each thread gets its own list, so parallel runs do not mix results; this class only
        /// appends to it.
        /// </summary>
        public static ThreadLocal<List<string>> Asserts { get; } = new ThreadLocal<List<string>>(() => new());

        public VirtualValueTestWalker(SemanticModelAdapter model, SyntaxTree fullTree, AnalyzerOptions analyzerOptions, RulesContainer rulesContainer, AnalysisResults analysisResult, CancellationToken cancellationToken, bool calculateReachability = true)
            : base(model, fullTree, analyzerOptions, rulesContainer, analysisResult, cancellationToken, calculateReachability: calculateReachability)
        {
        }

        /// <summary>
        /// The Description strings are the short kind codes written in markup, and they are mapped
        /// back to members through ReflectionUtils.GetValueFromDescription.
        /// </summary>
        enum MarkupType
        {
            [Description("ctr")]
            ContractType,
            [Description("asg")]
            Assigned,
            [Description("ant")]
            Annotation,
        }

        private string vvMarkerMain = "//vv:";
        private string vvMarkerInterproc = "//ipvv:";
        private string vvMarker => vvMarkerMain;

        private const char vvAnnotationSeparator = ';';
        private const char vvVariableSeparator = '>';
        private const char vvAnnotationSegmentSeparator = ':';
        private const char typeAnnotationSeparator = ',';

        [System.Diagnostics.DebuggerStepThrough]
        public override void VisitTrivia(SyntaxTrivia trivia)
        {
            // The base visit runs first, so normal rule walking happens whether or not the comment
            // holds markup.
            base.VisitTrivia(trivia);

            if (trivia.IsKind(SyntaxKind.SingleLineCommentTrivia))
            {
                var parentToken = trivia.Token.Parent;
                if (parentToken != null)
                {
                    var vvMarkupStr = trivia.ToFullString();

                    // The marker may appear anywhere in the comment, and any text before it is
                    // ignored.
                    var vvStrPos = vvMarkupStr.IndexOf(vvMarker);
                    if (vvStrPos == -1)
                        return;
                    // For example, "//vv:a>asg:;b>ant:Foo" yields the entries "a>asg:" and
                    // "b>ant:Foo". Each entry must contain '>' and ':', because indices [1] are
                    // read below without checks.
                    var vvMarkups = vvMarkupStr.Substring(vvStrPos + vvMarker.Length).Split(vvAnnotationSeparator);
                    if (!vvMarkups.Any())
                        return;
                    var parentNode = parentToken!;
                    var container = VirtualValuesProcessor.VirtualValuesFinder.GetVirtualValuesContainer(parentNode);
                    foreach (var vvMakup in vvMarkups)
                    {
                        var nodeVvAnnotation = vvMakup.Split(vvVariableSeparator);
                        var nodeStr = nodeVvAnnotation[0];
                        // The query is lazy and is re-run each time foundNodes is enumerated.
                        // Every variable whose text matches is checked, so several assignments to
                        // x are all tested against one entry.
                        var foundNodes = container.AllVariables.Where(
                            variable =>
                            {
                                // Assignments are compared by their left side, and declarators and
                                // parameters by their identifier token; any other node is compared
                                // by its own text.
                                object node = variable.GetNode();
                                if (node is AssignmentExpressionSyntax ase)
                                    node = ase.Left;
                                else if (node is VariableDeclaratorSyntax vd)
                                    node = vd.Identifier;
                                else if (node is ParameterSyntax param)
                                    node = param.Identifier;
                                return node.ToString() == nodeStr;
                            });
                        if (!foundNodes.Any())
                        {
                            Asserts.Value!.Add($"Variable not found: {nodeStr}({parentNode.GetLineNumber()})");
                            continue;
                        }
                        // Because the split is on ':', only the text between the first and second
                        // colon reaches the processors.
                        var annotations = nodeVvAnnotation[1].Split(vvAnnotationSegmentSeparator);
                        var markupType = ReflectionUtils.GetValueFromDescription<MarkupType>(annotations[0]);
                        switch (markupType)
                        {
                            case MarkupType.ContractType:
                                ProcessContractMarkup(annotations[1], foundNodes, parentNode.GetLineNumber());
                                break;
                            case MarkupType.Assigned:
                                // Assigned entries are recognised but produce no check.
                                break;
                            case MarkupType.Annotation:
                                ProcessAnnotationMarkup(annotations[1], foundNodes, parentNode.GetLineNumber());
                                break;
                            default:
                                throw new Exception("Annotation type not supported: " + annotations[0]);
                        }
                    }
                }
            }
        }

        private void ProcessAnnotationMarkup(string annotation, IEnumerable<IVirtualVariable> variables, int lineNumber)
        {
            foreach (var variable in variables)
            {
                // Dereference expectations apply only to ReferenceVariable instances; other
                // variables are skipped.
                if (annotation == UtilizationEventType.Dereference.ToString() && variable is not ReferenceVariable)
                    continue;
                if (annotation.Contains(nameof(TypeAnnotation)))
                {
                    // SingleOrDefault throws if a value carries more than one TypeAnnotation.
                    var typeAnnotation = variable.GetValue().Annotations.OfType<TypeAnnotation>().SingleOrDefault();
                    // +1 for quotation mark
                    var annotationParams = annotation.Trim().Substring(nameof(TypeAnnotation).Length + 1, annotation.Trim().Length - nameof(TypeAnnotation).Length - 2);
                    if (typeAnnotation == null)
                        Asserts.Value!.Add($"Expected: {annotationParams}; but annotation not found" + $" ({lineNumber})");
                    else
                    {
                        var expectedTypeInfo = annotationParams.Split(typeAnnotationSeparator);
                        var virtualTypeInfo = typeAnnotation.AllTypeInfo.Split(typeAnnotationSeparator);
                        bool notEqual = false;
                        // The comparison ignores order: counts must be equal and each expected
                        // item must be present. So "A,B" matches "B,A", and "A,A" also matches
                        // "A,B".
                        if (expectedTypeInfo.Length != virtualTypeInfo.Length || expectedTypeInfo.Any(x => !virtualTypeInfo.Contains(x)))
                            notEqual = true;
                        if (notEqual)
                            Asserts.Value!.Add($"Expected: {annotationParams}; Received: {typeAnnotation.AllTypeInfo}" + $" ({lineNumber})");
                    }
                }
                else
                {
                    var annotations = variable.GetValue().Annotations.Select(annotationStr => annotationStr.TypeString);
                    // An empty expectation passes when the value has no annotations.
                    if (!annotations.Any() && annotation == string.Empty)
                        continue;
                    // The check passes if any one annotation matches, and extra annotations are
                    // not reported.
                    if (!annotations.Any(annotationStr => annotationStr == annotation))
                        Asserts.Value!.Add($"Expected: {annotation}; Received: {String.Join(",", annotations)}" + $" ({lineNumber})");
                }
            }
        }

        private void ProcessContractMarkup(string annotation, IEnumerable<IVirtualVariable> variables, int lineNumber)
        {
            // Enum.TryParse is case-sensitive here and also accepts numeric strings. The
            // unknown-type message carries no line number.
            if (!Enum.TryParse<ContractType>(annotation, out ContractType contractType))
            {
                Asserts.Value!.Add($"Unknown contract type: " + annotation);
                return;
            }
            foreach (var variable in variables)
            {
                // Every matched variable must have exactly this contract type, and each mismatch
                // adds its own message.
                if (variable.GetValue().ContractType != contractType)
                    Asserts.Value!.Add($"Expected: {annotation}; Received: {variable.GetValue().ContractType}" + $" ({lineNumber})");   
            }
        }
    }
}
