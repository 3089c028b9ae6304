/*
 * Reports integer expressions whose computed value range can be negative where an array size is
 * expected. There are two paths. Array creation expressions have each size in their first rank
 * specifier checked directly. Arguments of method and constructor calls, and right-hand sides
 * assigned to properties declared in source, are reported only when their integer virtual value
 * carries an annotation marking a negative-size array creation. Both paths pick the first
 * offending range and report its low bound if that is negative and not a default range border,
 * otherwise its high bound.
 */
using System; 
using System.Collections.Generic; 
using System.Linq; 
using System.Runtime.CompilerServices; 
using Microsoft.CodeAnalysis; 
using Microsoft.CodeAnalysis.CSharp.Syntax; 
using BelraVex.ObmeRix.CommonTypes;
using BelraVex.ObmeRix.Analyzer.Core; 
using BelraVex.ObmeRix.Analyzer.Core.Utils; 
using BelraVex.ObmeRix.Analyzer.Core.Walkers; 
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.Core.VirtualValues;

namespace BelraVex.ObmeRix.Analyzer.Rules;

public class V3171CSharpRule : ISingleErrorCodeRule,  
                               IVisitArrayCreationExpressionRule,  IVisitInvocationExpressionRule,  IVisitObjectCreationExpressionRule,  IVisitAssignmentExpressionRule
{
    /// <summary>
    /// Chooses which resource messages the argument path uses, and whether the word "method" or
    /// "constructor" goes into the message.
    /// </summary>
    public enum InvocationType
    {
        MethodInvoc,
        ConstructorInvcoc,
        PropertyInvoc,
    }

    public string ErrorCode => "V3171"; 
    public uint Level { get; } = 2; 
    public uint CWEId { get; } = 839;

    public EvbenorReportsLibrary.AnalyzerReport.Enums.AnalyzerType AnalyzerType { get; } = EvbenorReportsLibrary.AnalyzerReport.Enums.AnalyzerType.AdditionalRules;

    public void VisitArrayCreationExpression(SemanticModelAdapter model, VisitInfo visitInfo, ArrayCreationExpressionSyntax node, AnalysisResults results)
    {
        ApplyRule3171(model, visitInfo.ParentContainer, node, results);
    }

    public void VisitInvocationExpression(SemanticModelAdapter model, VisitInfo visitInfo, InvocationExpressionSyntax invocationExpression, AnalysisResults results)
    {
        // ArgumentList can be null, for example on an object creation written only with an
        // initializer, so a null or empty sequence both end the visit through the comparison with
        // true.
        var arguments = invocationExpression.ArgumentList?.Arguments.Select(argument => argument.Expression);

        if (arguments?.Any() != true)
        {
            return;
        }

        ProcessInvocations(model, visitInfo, invocationExpression, results, arguments, InvocationType.MethodInvoc);
    }

    public void VisitObjectCreationExpression(SemanticModelAdapter model, VisitInfo visitInfo, ObjectCreationExpressionSyntax objectCreation, AnalysisResults results)
    {
        var arguments = objectCreation.ArgumentList?.Arguments.Select(argument => argument.Expression);

        if (arguments?.Any() != true)
        {
            return;
        }

        ProcessInvocations(model, visitInfo, objectCreation, results, arguments, InvocationType.ConstructorInvcoc);
    }

    public void VisitAssignmentExpression(SemanticModelAdapter model, VisitInfo visitInfo, AssignmentExpressionSyntax node, AnalysisResults results)
    {
        var leftSymbol = model.GetSymbol(node.Left);

        // Only properties with a source declaration are checked, and the right-hand side is passed
        // as the single argument, so no ordinal appears in the property messages.
        if (leftSymbol is not null && leftSymbol.Kind == SymbolKind.Property &&
            leftSymbol.DeclaringSyntaxReferences.Any()) {
            ProcessInvocations(model, visitInfo, node, results, new List<ExpressionSyntax> { node.Right }, InvocationType.PropertyInvoc);
        }
    }

    private void ProcessInvocations(SemanticModelAdapter model, VisitInfo visitInfo, ExpressionSyntax invocExpr, AnalysisResults results, IEnumerable<ExpressionSyntax> argumentsExpressions, InvocationType invocType)
    {
        // The finder is created per call site and shares the walker's timeout and cancellation
        // token with the annotation lookup below.
        var virtualValueFinder = VirtualValuesFinder
                                 .Create(
                                     model,
                                     visitInfo.ParentContainer,
                                     invocExpr,
                                     visitInfo.ParentContainer.Walker.TimeoutAndGlobalCancellationToken
                                 );

        var virtualValuesContainer = virtualValueFinder.GetVirtualValuesContainer(invocExpr);

        // The counter is one-based and is incremented before any skip, so the ordinal always
        // matches the argument's position; a third argument reports GetOrdinal(3) even when the
        // first two were skipped.
        var argumentCounter = 0ul;

        foreach (var argument in argumentsExpressions)
        {
            argumentCounter++;

            // Only the first integer virtual value found for the argument is examined.
            var virtualValueWrapper = model.GetAnnotatedValuesFromArgument(virtualValuesContainer, invocExpr, argument, visitInfo.ParentContainer.Walker.TimeoutAndGlobalCancellationToken)
                                           .OfType<IntegerVirtualValue>()
                                           .FirstOrDefault();

            // This is null when there is no integer value or no negative-size annotation for this
            // argument, and then the argument is skipped.
            var annotation = virtualValueWrapper?.FindAnnotation(UtilizationEventType.NegativeSizeArrayCreation, argument);

            if (annotation is null)
            {
                continue;
            }

            // The annotation's value at the site is scanned for the first range whose high bound
            // is precisely known and negative, or whose low bound is negative and not a default
            // range border.
            var badRange = (annotation.ValueAtSite as IntegerVirtualValue)
                          .GetRanges()
                          .FirstOrDefault(
                               range => (range.IsHighPrecise && range.High < 0)
                                     || (range.Low < 0 && !IntegerVirtualValue.IsOneOfDefaultRangesBorder(range.Low))
                           );

            // For a range of -5 to 10 the reported text is "-5". For a range whose low bound is a
            // default border and whose precise high bound is -1, the text is "-1".
            var argumentName = badRange.Low < 0 && !IntegerVirtualValue.IsOneOfDefaultRangesBorder(badRange.Low)
                ? badRange.Low.ToString()
                : badRange.High.ToString();

            string messageForAppend = string.Empty;
            string messageForCodeSnippet = string.Empty;
            string messageForVerboseMode = string.Empty;
            string name = string.Empty;

            switch (invocType)
            {
                case InvocationType.MethodInvoc:
                case InvocationType.ConstructorInvcoc:
                {
                    name = invocType == InvocationType.MethodInvoc ? "method" : "constructor";
                    messageForAppend = string.Format(AnalyzerResources.V3171InterprocMessage,
                                                     EnvironmentUtils.GetOrdinal(argumentCounter),
                                                     argumentName,
                                                     name);

                    messageForCodeSnippet = string.Format(AnalyzerResources.V3171InterprocMessageVerbose,
                                                          EnvironmentUtils.GetOrdinal(argumentCounter),
                                                          argument.GetNormalizedText(),
                                                          argumentName,
                                                          name);

                    messageForVerboseMode = AnalyzerResources.V3171InterprocMessageVerbose;

                    break;
                }
                case InvocationType.PropertyInvoc:
                {
                    messageForAppend = string.Format(AnalyzerResources.V3171InterprocMessageProperty, argumentName);

                    messageForCodeSnippet = string.Format(AnalyzerResources.V3171InterprocMessagePropertyVerbose,
                                                          argumentName,
                                                          argument.GetNormalizedText());

                    messageForVerboseMode = AnalyzerResources.V3171InterprocMessagePropertyVerbose;

                    break;
                }
            }

            // Literals and prefix unary expressions such as -1 already show the value in their
            // text, so they get the short message in place of the snippet message that quotes the
            // argument.
            results.AppendError(this,
                AnalysisResults.GetPositionsOfNodes(argument, annotation),
                messageForAppend,
                argument is LiteralExpressionSyntax or PrefixUnaryExpressionSyntax
                    ? messageForAppend
                    : messageForCodeSnippet,
                Level,
                verbMsgFormatString: messageForVerboseMode
            );
        }
    }

    /// <summary>
    /// Only the first rank specifier's sizes are examined, so in a jagged creation only the outer
    /// dimension is checked.
    /// </summary>
    private void ApplyRule3171(SemanticModelAdapter model, VisitInfoContainer visitInfoContainer, ArrayCreationExpressionSyntax arrCreationSyntax, AnalysisResults results)
    {
        var rankSpecifierSyntax = arrCreationSyntax.Type.RankSpecifiers.FirstOrDefault();

        if (rankSpecifierSyntax is null)
        {
            return;
        }

        foreach (var passedExpr in rankSpecifierSyntax.Sizes)
        {
            var passedVirtualValue = model.GetIntegerVirtualValue(visitInfoContainer, passedExpr, default);

            // Empty, undefined or default-range values carry no usable bound, so nothing is
            // reported for them.
            if (passedVirtualValue.Empty() ||
                passedVirtualValue.Undefined() ||
                passedVirtualValue.IsOneOfDefaultRanges())
            {
                continue;
            }

            IntegerRange range;

            // When the size is derived from a Length member, a negative low bound alone is not
            // enough: the whole range must lie below zero. A range of -1 to 9 is therefore not
            // reported.
            if (IsArrayLengthUsedAsIndex(passedExpr))
            {
                range = passedVirtualValue
                       .GetRanges()
                       .FirstOrDefault(range => range.Low < 0 && range.High < 0 && !IntegerVirtualValue.IsOneOfDefaultRangesBorder(range.Low));
            }
            else
            {
                range = passedVirtualValue
                       .GetRanges()
                       .FirstOrDefault(
                            range => (range.IsHighPrecise && range.High < 0)
                                  || (range.Low < 0 && !IntegerVirtualValue.IsOneOfDefaultRangesBorder(range.Low))
                        );
            }

            // A default IntegerRange is what FirstOrDefault returns when no range matched, so it
            // is read as no match.
            if (range.Equals(default(IntegerRange)))
            {
                continue;
            }

            // This uses the same bound choice as the argument path: the negative non-border low
            // bound, otherwise the high bound.
            var badRange = range.Low < 0 && !IntegerVirtualValue.IsOneOfDefaultRangesBorder(range.Low)
                ? range.Low.ToString()
                : range.High.ToString();

            var messageForCodeSnippet = string.Format(AnalyzerResources.V3171MessageVerbose,
                                                      badRange,
                                                      passedExpr.GetNormalizedText());

            results.AppendError(this,
                passedExpr,
                string.Format(AnalyzerResources.V3171Message, badRange),
                messageForCodeSnippet
            );
        }
    }

    /// <summary>
    /// Follows the left operand through nested binary expressions. a.Length - 1 + k parses as
    /// (a.Length - 1) + k, so the walk reaches a.Length. The result is true for any member access
    /// named Length, whatever its receiver is.
    /// </summary>
    private bool IsArrayLengthUsedAsIndex(ExpressionSyntax exprSyntax)
    {
        while (exprSyntax is BinaryExpressionSyntax expressionSyntax)
        {
            exprSyntax = expressionSyntax.Left;
        }

        return (exprSyntax as MemberAccessExpressionSyntax)?.Name is not null &&
               (exprSyntax as MemberAccessExpressionSyntax).Name.Identifier.ValueText.Equals("Length");
    }
}
