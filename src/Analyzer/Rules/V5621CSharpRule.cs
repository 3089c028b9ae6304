/*
 * Reports sensitive data reaching a place that exposes it: an assignment to a property annotated
 * as exposing, an annotated argument of a library method or constructor, or an argument that a
 * user-defined call records as exposed. Each visitor first skips code inside unit-test-marked
 * members. It then prefers the annotation-driven check and otherwise falls back to the
 * interprocedural check over virtual values. Origins are OriginType.SensitiveData annotations, and
 * an exception's Message is used only when no other origin exists. The warning level rises to 3
 * when the origin is that Message, and the CWE becomes 535 for Console Write and WriteLine calls.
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
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.Core.VirtualValues;
using EvbenorReportsLibrary.AnalyzerReport.Enums;

namespace BelraVex.ObmeRix.Analyzer.Rules;

/// <summary>
/// This rule descriptor is used to find and report sensitive data exposures.
/// </summary>
public class V5621CSharpRule
: ISASTRuleInfo
, IVisitAssignmentExpressionRule
, IVisitInvocationExpressionRule
, IVisitObjectCreationExpressionRule
{
    public string ErrorCode => "V5621";
    public uint Level       => 2;
    /// <summary>
    /// Level returned by GetLevel instead of Level when the origin site is the Message member of an
    /// Exception-derived object.
    /// </summary>
    private uint SourceIsMessageLevel       => 3;
    public uint CWEId       => 209;
    /// <summary>
    /// CWE returned by GetCweId instead of CWEId when the reporting call is Console.Write or
    /// Console.WriteLine.
    /// </summary>
    private const uint ConsoleExposureCwe = 535;
    public AnalyzerType AnalyzerType => AnalyzerType.CSharpMD;
    /// <summary>
    /// Expression-bodied, so a new array is built on every read.
    /// </summary>
    public IEnumerable<string> SASTIds => new [] { AnalysisResults.GetOWASPId(8, 3, 5) };

    /// <summary>
    /// Handles property assignments only; assignments to fields or locals fall through both
    /// branches without a report.
    /// </summary>
    public void VisitAssignmentExpression(
        SemanticModelAdapter model,
        Core.Walkers.VisitInfo visitInfo,
        AssignmentExpressionSyntax node,
        AnalysisResults results)
    {
        if (CheckExceptionsBeforeVisit(node, model))
            return;

        // Applies when the property itself carries an annotation marking it as exposing sensitive
        // data; the right-hand side is then checked for a sensitive origin.
        if (model.TryGetSymbol(node.Left, out IPropertySymbol? symbol)
             && model.GetPropertyAnnotation(symbol) is { ExposesSensitiveData: true } propertyAnnotation)
        {
            var sourceExpr = node.Right;
            var origin = GetSensitiveDataOriginAnnotation(model, visitInfo, sourceExpr);
            if (origin is not null)
            {
                var verboseMessage = string.Format(AnalyzerResources.V5621MessageInterproceduralPropertyVerbose,
                    sourceExpr.GetNormalizedText());
                results.AppendError(this,
                    new SyntaxNode[] { node, origin.Site },
                    AnalyzerResources.V5621MessageInterproceduralProperty,
                    verboseMessage,
                    GetLevel(model, origin.Site),
                    null,
                    AnalyzerResources.V5621MessageInterproceduralPropertyVerbose);
            }
            // Returns even when no origin was found, so annotated properties never get the
            // interprocedural check below.
            return;
        }

        // Unannotated property setters may still expose data inside their own body, which the
        // virtual-value analysis detects.
        if (model.GetSymbol(node.Left) is IPropertySymbol)
            ApplyRuleInterprocedural(model, visitInfo, node, results);
    }

    /// <summary>
    /// This method is used to visit invocation expressions.
    /// </summary>
    public void VisitInvocationExpression(
        SemanticModelAdapter model,
        Core.Walkers.VisitInfo visitInfo,
        InvocationExpressionSyntax node,
        AnalysisResults results)
    {
        if (CheckExceptionsBeforeVisit(node, model))
            return;

        // A library annotation takes precedence: annotated methods are checked only against their
        // argument annotations and never interprocedurally.
        if (model.GetMethodAnnotation(node) is {} annotation)
        {
            ApplyRuleLibMethodInvocation(model, visitInfo, node, annotation.Arguments, results);
            return;
        }
        ApplyRuleInterprocedural(model, visitInfo, node, results);
    }

    /// <summary>
    /// This methos is used to visit object creation expressions.
    /// </summary>
    public void VisitObjectCreationExpression(
        SemanticModelAdapter model,
        Core.Walkers.VisitInfo visitInfo,
        ObjectCreationExpressionSyntax node,
        AnalysisResults results)
    {
        if (CheckExceptionsBeforeVisit(node, model))
            return;

        // Same precedence as for invocations, using the constructor annotation instead.
        if (model.GetObjectCreationAnnotation(node) is {} annotation)
        {
            ApplyRuleLibMethodInvocation(model, visitInfo, node, annotation.Arguments, results);
            return;
        }

        ApplyRuleInterprocedural(model, visitInfo, node, results);
    }

    /// <summary>
    /// Reports each annotated exposing argument that carries a sensitive origin, or that is itself
    /// an Exception-derived object. Returns without work when the annotation declares no arguments.
    /// </summary>
    private void ApplyRuleLibMethodInvocation(
        SemanticModelAdapter model,
        Core.Walkers.VisitInfo visitInfo,
        ExpressionSyntax node,
        List<CSharpMethodArgumentAnnotation>? argAnnotations,
        AnalysisResults results)
    {
        if (argAnnotations is null)
            return;

        var argumentExprs = node.GetArgumentExpressions(model);

        // The minIdx produced here ends the loop early. For example, with minIdx 1, a report at
        // index 0 continues the loop, while a report at index 1 or later stops it.
        foreach (var matchedArgIndex in
            argumentExprs.GetAnnotatedArgsIndices
                (argAnnotations, argAnnotation => argAnnotation.ExposesSensitiveData, out int? minIdx))
        {
            var exposingArg = argumentExprs[matchedArgIndex];
            var origin = GetSensitiveDataOriginAnnotation(model, visitInfo, exposingArg);
            if (origin is not null)
            {
                // The source may be null when no sub-expression of the argument matches the
                // origin; the verbose text then stays empty.
                var source = ExtractSourceExpression(model, visitInfo, exposingArg, origin);
                string sourceInMessage = string.Empty;
                if (source is not null)
                    sourceInMessage =
                        string.Format(AnalyzerResources.V5621MessageVerbose, source.GetNormalizedText());

                // The CWE is taken from the call or creation node itself, so only Console Write or
                // WriteLine yields 535.
                results.AppendError(this,
                    new SyntaxNode[] { node, origin.Site ?? source },
                    AnalyzerResources.V5621Message,
                    sourceInMessage,
                    GetLevel(model, origin.Site),
                    GetCweId(model, node),
                    AnalyzerResources.V5621MessageVerbose);

                if (minIdx.HasValue && minIdx <= matchedArgIndex)
                    break;
            }
            else if(model.GetTypeSymbol(exposingArg).IsSubclassOf(model, typeof(Exception)))
            {
                var sourceInMessage = string.Format(AnalyzerResources.V5621MessageVerbose,
                    exposingArg.GetNormalizedText());
                results.AppendError(this, new SyntaxNode[] { node, exposingArg },
                    AnalyzerResources.V5621Message,
                    sourceInMessage,
                    Level,
                    GetCweId(model, node),
                    AnalyzerResources.V5621MessageVerbose);

                if (minIdx.HasValue && minIdx <= matchedArgIndex)
                    break;
            }
        }
    }

    /// <summary>
    /// Uses virtual values to find arguments that the callee or setter records as exposed
    /// (SensitiveDataExposed). Reports with three locations: the node, the exposure site and the
    /// origin site.
    /// </summary>
    private void ApplyRuleInterprocedural(
        SemanticModelAdapter model,
        Core.Walkers.VisitInfo visitInfo,
        ExpressionSyntax node,
        AnalysisResults results)
    {
        var argumentExprs = node.GetArgumentExpressions(model, true);
        // Without arguments there is nothing to trace, so the virtual-value container is never
        // built.
        if (argumentExprs.Count == 0)
            return;

        // Built once per node and shared by every argument below; both this step and the lookup
        // honour the walker's timeout and cancellation token.
        var virtualValues = VirtualValuesFinder.Create(model, visitInfo.ParentContainer, node, visitInfo.ParentContainer.Walker.TimeoutAndGlobalCancellationToken).GetVirtualValuesContainer(node);
        for (int argIndex = 0; argIndex < argumentExprs.Count; argIndex++)
        {
            var arg = argumentExprs[argIndex];
            // Only the first reference value for the argument is inspected; other values of that
            // argument are ignored.
            var referenceValue = VirtualValuesUtils.GetAnnotatedValuesFromArgument(model, virtualValues, node, arg, visitInfo.ParentContainer.Walker.TimeoutAndGlobalCancellationToken).OfType<ReferenceVirtualValue>().FirstOrDefault();
            if (referenceValue is null)
                continue;

            // The exposure event must be tied to this argument; sensitive data that is only passed
            // through, and not exposed, is not reported.
            var exposedAnnotation = referenceValue.FindAnnotation(UtilizationEventType.SensitiveDataExposed, arg);
            if (exposedAnnotation is null)
                continue;

            var origin = GetHighestPriorityAnnotation(referenceValue, model);

            if (origin is null)
                continue;

            string message, verboseMessage, verboseMessagePattern;
            // Property assignments get the property wording, and the argument itself serves as the
            // source when no finer piece matches.
            if (node is AssignmentExpressionSyntax assignment &&
                model.GetSymbol(assignment.Left) is IPropertySymbol)
            {
                var source = ExtractSourceExpression(model, visitInfo, arg, origin) ?? arg;
                message = AnalyzerResources.V5621MessageInterproceduralProperty;
                verboseMessage = string.Format(AnalyzerResources.V5621MessageInterproceduralPropertyVerbose, source.GetNormalizedText());
                verboseMessagePattern = AnalyzerResources.V5621MessageInterproceduralPropertyVerbose;
            }
            else
            {
                // Selects the noun for the message; indices are shown one-based, so argIndex 0 is
                // formatted from 1.
                string syntaxNodeName = node.IsKind(SyntaxKind.ObjectCreationExpression) ? "constructor" : "method";
                message = string.Format(AnalyzerResources.V5621MessageInterprocedural,
                                            syntaxNodeName,
                                            SyntaxNodeUtils.GetIndexNumberAsString(argIndex + 1));
                var source = ExtractSourceExpression(model, visitInfo, arg, origin);

                if (source is not null)
                {
                    // Reference equality tells whether the whole argument is the source or only a
                    // piece of it, such as an interpolation hole.
                    if (source == arg)
                    {
                        verboseMessage = string.Format(AnalyzerResources.V5621MessageInterproceduralVerbose,
                                                syntaxNodeName,
                                                SyntaxNodeUtils.GetIndexNumberAsString(argIndex + 1),
                                                source.GetNormalizedText());
                        verboseMessagePattern = AnalyzerResources.V5621MessageInterproceduralVerbose;
                    }
                    else
                    {
                        verboseMessage = string.Format(AnalyzerResources.V5621MessageInterproceduralVerboseArgPiece,
                                                syntaxNodeName,
                                                source.GetNormalizedText(),
                                                SyntaxNodeUtils.GetIndexNumberAsString(argIndex + 1));
                        verboseMessagePattern = AnalyzerResources.V5621MessageInterproceduralVerboseArgPiece;
                    }
                }
                else
                {
                    // With no identifiable source, the verbose text is empty and the pattern falls
                    // back to the short message.
                    verboseMessage = string.Empty;
                    verboseMessagePattern = AnalyzerResources.V5621MessageInterprocedural;
                }

            }
            // Here the CWE is decided by the exposure site, not the call being visited, so a
            // Console.WriteLine inside the callee yields 535.
            results.AppendError(this, new SyntaxNode[] { node, exposedAnnotation.Site, origin.Site },
                                           message,
                                           verboseMessage,
                                           GetLevel(model, origin.Site),
                                           GetCweId(model, exposedAnnotation.Site),
                                           verboseMessagePattern);
        }
    }

    /// <summary>
    /// Resolves the reference virtual value of the expression in the enclosing container and picks
    /// its preferred sensitive origin; returns null when there is none.
    /// </summary>
    private VariableAnnotation<OriginType>? GetSensitiveDataOriginAnnotation(SemanticModelAdapter model,
                                                                              Core.Walkers.VisitInfo visitInfo,
                                                                              ExpressionSyntax? exprToCheck)
    {
        var virtualValue = VirtualValuesUtils.GetReferenceVirtualValue(model, visitInfo.ParentContainer, exprToCheck, true);
        return GetHighestPriorityAnnotation(virtualValue, model);
    }

    /// <summary>
    /// Returns the first origin at a high-priority site, otherwise the first origin of any kind.
    /// For example, with origins at ex.Message and then user.Password, the user.Password one is
    /// returned.
    /// </summary>
    private VariableAnnotation<OriginType>? GetHighestPriorityAnnotation(IVirtualValue? virtualValue, SemanticModelAdapter model)
    {
        var originAnnotations = virtualValue.FindAnnotations(OriginType.SensitiveData);
        return originAnnotations.FirstOrDefault(ann => IsHighPrioritySite(ann.Site, model)) ?? originAnnotations.FirstOrDefault(); //if we don't find high priority site use low priority site
    }

    /// <summary>
    /// Searches inside an argument for the sub-expression whose own sensitive origin equals the
    /// given annotation. It returns that sub-expression, or null when none matches.
    /// </summary>
    private ExpressionSyntax? ExtractSourceExpression(
        SemanticModelAdapter model,
        Core.Walkers.VisitInfo visitInfo,
        ExpressionSyntax complexArg,
        VariableAnnotation<OriginType> annotationToCompareWith)
    {
        // Parentheses are stripped so that (x) is treated like x.
        complexArg = complexArg.SkipParenthesize();

        // Plain names and member, conditional or element accesses are compared directly as a
        // whole.
        if (complexArg.IsKind(SyntaxKind.IdentifierName)
            || complexArg.IsKind(SyntaxKind.SimpleMemberAccessExpression)
            || complexArg.IsKind(SyntaxKind.ConditionalAccessExpression)
            || complexArg.IsKind(SyntaxKind.ElementAccessExpression))
        {
            var sensitiveDataOrigin = GetSensitiveDataOriginAnnotation(model, visitInfo, complexArg);
            if (sensitiveDataOrigin is not null && sensitiveDataOrigin.Equals(annotationToCompareWith))
                return complexArg;
            else if (annotationToCompareWith.Site == complexArg && model.GetTypeSymbol(complexArg).IsSubclassOf(model, typeof(Exception)))
                return complexArg;
        }
        else if (complexArg is InterpolatedStringExpressionSyntax interpolatedStringSyntax)
        {
            // Only interpolation holes are checked, so literal text is ignored and the first
            // matching hole wins.
            foreach (var interpolationSyntax in interpolatedStringSyntax.Contents.OfType<InterpolationSyntax>().Select(interpolationSyntax => interpolationSyntax.Expression))
            {
                var sensitiveDataOrigin = GetSensitiveDataOriginAnnotation(model, visitInfo, interpolationSyntax);
                if (sensitiveDataOrigin is not null && sensitiveDataOrigin.Equals(annotationToCompareWith))
                    return interpolationSyntax;
                else if (annotationToCompareWith.Site == interpolationSyntax && model.GetTypeSymbol(interpolationSyntax).IsSubclassOf(model, typeof(Exception)))
                    return interpolationSyntax;
            }
        }
        else if (complexArg is BinaryExpressionSyntax binaryExpressionSyntax
                 && binaryExpressionSyntax.IsKind(SyntaxKind.AddExpression))
        {
            // Left is searched before right. For example, in "pwd: " + user.Password the literal
            // matches no branch and returns null, so user.Password is returned.
            return (ExtractSourceExpression(model, visitInfo, binaryExpressionSyntax.Left, annotationToCompareWith)) ?? ExtractSourceExpression(model, visitInfo, binaryExpressionSyntax.Right, annotationToCompareWith);
        }
        else if (complexArg is InvocationExpressionSyntax invocationExpressionSyntax
                 && annotationToCompareWith.Site == invocationExpressionSyntax)
        {
            var methodAnnotation = model.GetMethodAnnotation(invocationExpressionSyntax);
            if (methodAnnotation is not null)
            {
                // When the annotated return value may carry sensitive data, the whole call is the
                // source; otherwise its exposing arguments are searched.
                if (methodAnnotation.ReturnValue.MayContainSensitiveData)
                    return invocationExpressionSyntax;
                var argumentExprs = invocationExpressionSyntax.GetArgumentExpressions(model);
                foreach (var matchedArgIndex in
                    argumentExprs.GetAnnotatedArgsIndices
                        (methodAnnotation.Arguments, argAnnotation => argAnnotation.ExposesSensitiveData, out _))
                {
                    var exposingArg = argumentExprs[matchedArgIndex];
                    var origin = GetSensitiveDataOriginAnnotation(model, visitInfo, exposingArg);
                    if (origin is not null && origin.Equals(annotationToCompareWith))
                        return exposingArg;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// True for nodes inside unit-test-marked code; every visitor returns before any analysis when
    /// it is true.
    /// </summary>
    private bool CheckExceptionsBeforeVisit(ExpressionSyntax node, SemanticModelAdapter model) =>
        node.IsInsideUnitTestMarked(model);

    /// <summary>
    /// Example: Console.WriteLine(x) yields 535, while any other call, an object creation or a
    /// non-call site yields CWEId (209).
    /// </summary>
    private uint GetCweId(SemanticModelAdapter model, SyntaxNode node)
    {
        if (node is InvocationExpressionSyntax invocationExpressionSyntax
            && invocationExpressionSyntax.GetOwnerTypeSymbol(model) is {} ownerTypeSymbol
            && ownerTypeSymbol.AreTypesEqual(typeof(Console)))
        {
            var methodName = invocationExpressionSyntax.GetMethodName();
            if (methodName == "Write" || methodName == "WriteLine")
                return ConsoleExposureCwe;
        }
        return CWEId;
    }

    /// <summary>
    /// Example: an origin at ex.Message gives 3, while ex.StackTrace or a plain variable gives
    /// Level (2).
    /// </summary>
    private uint GetLevel(SemanticModelAdapter model, SyntaxNode source)
    {
        if (source.SkipParenthesize() is MemberAccessExpressionSyntax memberAccessExpressionSyntax
            && model.GetTypeSymbol(memberAccessExpressionSyntax.Expression) is { } typeSymbol
            && typeSymbol.IsSubclassOf(model, typeof(Exception))
            && memberAccessExpressionSyntax.Name.Identifier.ValueText == "Message")
        {
            return SourceIsMessageLevel;
        }
        return Level;
    }

    /// <summary>
    /// A member access on an exception object is low priority only when the member is Message.
    /// Every other site, including other exception members, is high priority, so Message is chosen
    /// only as a last resort.
    /// </summary>
    private bool IsHighPrioritySite(SyntaxNode site, SemanticModelAdapter model)
    {
        if (site.SkipParenthesize() is MemberAccessExpressionSyntax memberAccessExpressionSyntax
            && model.GetTypeSymbol(memberAccessExpressionSyntax.Expression) is {} typeSymbol
            && typeSymbol.IsSubclassOf(model, typeof(Exception)))
        {
            return memberAccessExpressionSyntax.Name.Identifier.ValueText != "Message";
        }
        return true;
    }
}
