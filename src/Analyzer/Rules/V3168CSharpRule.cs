/*
 * Reports awaits on values that are null or may be null. It checks both a direct `await` and,
 * across calls, a null or potentially null value passed to a method, a constructor or a property
 * setter whose virtual value carries an AwaitedOnNullOrPotentialNull annotation.
 * VisitAwaitExpression checks the awaited expression's null state on its own. The other three
 * visitors go through ApplyRule, which walks the arguments, looks for the annotation, checks the
 * null state again and reports two positions: the argument and the annotation site. Both paths use
 * GetNullState, which can turn Null or PotentialNull into NotNull. The CreateMessageInfo* builders
 * fill in the message text.
 */
using System.Linq;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Text;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Core.VirtualValues;
using BelraVex.ObmeRix.CommonTypes;
using BelraVex.ObmeRix.Rules.Base;
using System.Security.Cryptography;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using EvbenorReportsLibrary.AnalyzerReport.Enums;

namespace BelraVex.ObmeRix.Analyzer.Rules;

public class V3168CSharpRule : ISingleErrorCodeRule,
                               IVisitAwaitExpressionRule,
                               IVisitInvocationExpressionRule,
                               IVisitObjectCreationExpressionRule,
                               IVisitAssignmentExpressionRule
{
    public string ErrorCode => "V3168";

    public uint Level => 1;

    /// <summary>
    /// CWE-476 is the standard entry for NULL pointer dereference.
    /// </summary>
    public uint CWEId => 476;

    public AnalyzerType AnalyzerType => AnalyzerType.General;

    public void VisitAwaitExpression(SemanticModelAdapter model,
                                     VisitInfo visitInfo,
                                     AwaitExpressionSyntax awaitNode,
                                     AnalysisResults results)
    {
        ExpressionSyntax awaitedExpression = awaitNode.Expression;
        NullState nullState = GetNullState(model, visitInfo.ParentContainer, awaitedExpression);

        // Only Null and PotentialNull are reported. Any other state, including a NotNull produced
        // by GetNullState's suppressions, ends the visit silently.
        if (nullState != NullState.Null && nullState != NullState.PotentialNull)
            return;

        // The symbol's kind only chooses the wording "variable", "property" or "expression" in the
        // message.
        MessageInfo messageInfo = CreateMessageInfo(awaitedExpression, model.GetSymbol(awaitedExpression));

        // The severity argument is 1 for a definite null and 2 for a potential null.
        results.AppendError(this,
                            awaitNode,
                            messageInfo.message,
                            messageInfo.verboseMessage,
                            (uint?) (nullState == NullState.Null ? 1 : 2),
                            securityTags: new string[] { "SEC-NULL" },
                            verbMsgFormatString: messageInfo.verboseMessageFormat);
    }

    public void VisitInvocationExpression(SemanticModelAdapter model,
                                          VisitInfo visitInfo,
                                          InvocationExpressionSyntax invocationExpression,
                                          AnalysisResults results)
    {
        // The null-conditional gives null when the node has no argument list, and ApplyRule then
        // returns at once.
        ApplyRule(model,
                  visitInfo,
                  invocationExpression,
                  invocationExpression.ArgumentList?.Arguments.Select((argument)=>argument.Expression),
                  results,
                  CreateMessageInfoForInvocation);
    }

    public void VisitObjectCreationExpression(SemanticModelAdapter model,
                                              VisitInfo visitInfo,
                                              ObjectCreationExpressionSyntax objectCreationExpression,
                                              AnalysisResults results)
    {
        // An object creation written with an initializer and no parentheses, such as `new T { X =
        // 1 }`, has no ArgumentList, so nothing is checked for it.
        ApplyRule(model,
                  visitInfo,
                  objectCreationExpression,
                  objectCreationExpression.ArgumentList?.Arguments.Select((argument)=>argument.Expression),
                  results,
                  CreateMessageInfoForObjectCreation);
    }

    public void VisitAssignmentExpression(SemanticModelAdapter model,
                                          VisitInfo visitInfo,
                                          AssignmentExpressionSyntax assignment,
                                          AnalysisResults results)
    {
        ISymbol? assigneeSymbol = model.GetSymbol(assignment.Left);
        // Only assignments to properties with source declarations go on. Properties known only
        // from metadata have no DeclaringSyntaxReferences and are skipped. The right-hand side
        // then acts as a single argument with index 1, and the message builder ignores that index.
        if (assigneeSymbol is not {Kind: SymbolKind.Property} || !assigneeSymbol.DeclaringSyntaxReferences.Any())
            return;

        //HACK passing assignment.Right as correct expression, because it is checked in ApplyRule (:

        ApplyRule(model,
                  visitInfo,
                  assignment,
                  [assignment.Right],
                  results,
                  ((_, arg) => CreateMessageInfoForPropertyAssignment(assignment.Right)));

    }

    /// <summary>
    /// Carries the three strings that AppendError takes together. verboseMessageFormat holds the
    /// unformatted resource template, and verboseMessage holds that template filled in.
    /// </summary>
    private struct MessageInfo
    {
        public string message;
        public string verboseMessage;
        public string verboseMessageFormat;
    }

    /// <summary>
    /// Shared path for invocations, object creations and property assignments. Each argument is
    /// reported only if it has an AwaitedOnNullOrPotentialNull annotation and GetNullState still
    /// yields Null or PotentialNull at this site. getMessageInfo receives the 1-based argument
    /// index and the argument expression.
    /// </summary>
    private void ApplyRule(SemanticModelAdapter model,
                           VisitInfo visitInfo,
                           ExpressionSyntax expression,
                           IEnumerable<ExpressionSyntax>? argumentsExpressions,
                           AnalysisResults results,
                           Func<int,/*arg_index*/
                                ExpressionSyntax,/*arg_expr*/
                                MessageInfo> getMessageInfo)
    {
        // A null or empty argument list returns before the virtual-value finder is built for the
        // node.
        if (argumentsExpressions is null || !argumentsExpressions.Any())
            return;

        // One container is computed for the whole call, creation or assignment node under the
        // walker's timeout and cancellation token. It is reused for every argument.
        VirtualValuesContainer invocationContainer
            = VirtualValuesFinder.Create(model, visitInfo.ParentContainer, expression,
                                         visitInfo.ParentContainer.Walker.TimeoutAndGlobalCancellationToken)
                                 .GetVirtualValuesContainer(expression);

        int argumentIndex = 0;
        foreach (ExpressionSyntax argumentExpression in argumentsExpressions)
        {
            // The index is raised before use, so the first argument is 1. For `F(a, b)`, `b` is
            // reported with index 2.
            ++argumentIndex;
            // Only the first ReferenceVirtualValue among the argument's annotated values is used.
            // If there is none, argumentVV is null, the `?.` lookup below yields null, and the
            // argument is skipped.
            ReferenceVirtualValue? argumentVV =
            (
                from argValue
                    in VirtualValuesUtils.GetAnnotatedValuesFromArgument(model,
                                                                         invocationContainer, expression,
                                                                         argumentExpression,
                                                                         visitInfo.ParentContainer.Walker
                                                                             .TimeoutAndGlobalCancellationToken)
                where argValue is ReferenceVirtualValue
                select argValue
            ).OfType<ReferenceVirtualValue>().FirstOrDefault();

            // The annotation lookup is keyed both by event type and by this argument expression.
            VariableAnnotation<UtilizationEventType>? awaitedOrNpeExceptionAnnotation =
                argumentVV?.FindAnnotation(UtilizationEventType.AwaitedOnNullOrPotentialNull, argumentExpression);

            if (awaitedOrNpeExceptionAnnotation is null)
                continue;

            // Finding the annotation is not enough. The argument's own null state is evaluated at
            // the call site, and it must survive GetNullState's downgrades.
            NullState argumentNullState = GetNullState(model, visitInfo.ParentContainer, argumentExpression);
            if (argumentNullState != NullState.Null && argumentNullState != NullState.PotentialNull)
                continue;

            // The `!` only silences a nullable warning, because null was excluded above. The
            // annotation's site becomes the second reported position.
            AppendErrorInterprocedural(results, argumentExpression,
                                       awaitedOrNpeExceptionAnnotation!.Site.GetPosition(),
                                       argumentNullState,
                                       getMessageInfo(argumentIndex, argumentExpression));
        }
    }

    /// <summary>
    /// Returns the value's null state, except that Null or PotentialNull is changed to NotNull when
    /// one of the exceptions below applies.
    /// </summary>
    private NullState GetNullState(SemanticModelAdapter model,
                                   VisitInfoContainer visitContainer,
                                   ExpressionSyntax expression)
    {
        // Parentheses are stripped so that `(x)` and `x` are looked up as the same expression.
        expression = expression.SkipParenthesize();

        ReferenceVirtualValue completelyEvaluatedExpressionVV
            = VirtualValuesUtils.GetReferenceVirtualValue(model, visitContainer,
                                                          expression);

        // States other than Null and PotentialNull are returned unchanged.
        NullState expressionNullState = completelyEvaluatedExpressionVV.ValueNullState;
        //HACK analyze value of expression in struct `await`
        if (expressionNullState is NullState.Null or NullState.PotentialNull)
        {
            if (NullDerefRuleBase.CheckConnectedVariablesException(completelyEvaluatedExpressionVV, expression))
                return NullState.NotNull;

            // A value that already carries a Dereference annotation is treated as NotNull, so no
            // V3168 warning is raised for it.
            if (completelyEvaluatedExpressionVV.FindAnnotation(UtilizationEventType.Dereference) != null)
                return NullState.NotNull;

            // The NullSuppressed origin only clears PotentialNull. A definite Null stays Null even
            // when that origin is present.
            if (expressionNullState is NullState.PotentialNull
                && completelyEvaluatedExpressionVV.ContainsAnnotation(OriginType.NullSuppressed))
            {
                return NullState.NotNull;
            }
        }

        return expressionNullState;
    }

    /// <summary>
    /// Reports on two positions in order: the argument at the call site, then the annotation site.
    /// </summary>
    private void AppendErrorInterprocedural(AnalysisResults results,
                                            ExpressionSyntax argument,
                                            SourceFilePosition annotationSitePosition,
                                            NullState nullState,
                                            MessageInfo messageInfo)
    {
        results.AppendError(this,
                            [argument.GetPosition()
                           , annotationSitePosition
                            ],
                            messageInfo.message,
                            messageInfo.verboseMessage,
                            (uint?) (nullState == NullState.Null ? 1 : 2),
                            securityTags: ["SEC-NULL"],
                            verbMsgFormatString: messageInfo.verboseMessageFormat);
    }

    /// <summary>
    /// Local, Field and Parameter symbols give "variable", and Property gives "property". Any other
    /// kind, or a null symbol, gives "expression", for example when a method symbol is returned for
    /// `await GetTask()`.
    /// </summary>
    private MessageInfo CreateMessageInfo(ExpressionSyntax awaitedExpression, ISymbol? awaitedExpressionSymbol)
    {
        string typeName;

        switch (awaitedExpressionSymbol?.Kind)
        {
            case SymbolKind.Local:
            case SymbolKind.Field:
            case SymbolKind.Parameter:
                typeName = "variable";
                break;
            case SymbolKind.Property:
                typeName = "property";
                break;
            default:
                typeName = "expression";
                break;
        }


        // The short message takes only the kind word. The verbose one also takes the expression's
        // normalized text.
        return new MessageInfo()
        {
            message = string.Format(AnalyzerResources.V3168Message, typeName),
            verboseMessage = string.Format(AnalyzerResources.V3168MessageVerbose,
                                           typeName,
                                           awaitedExpression.GetNormalizedText()),
            verboseMessageFormat = AnalyzerResources.V3168MessageVerbose
        };
    }

    /// <summary>
    /// The index is formatted with GetIndexNumberAsString and goes into both messages along with
    /// the word "method".
    /// </summary>
    private MessageInfo CreateMessageInfoForInvocation(int argumentIndex, ExpressionSyntax argumentExpression)
    {
        string argumentNumberString = argumentIndex.GetIndexNumberAsString();
        return new MessageInfo()
        {
            message = string.Format(AnalyzerResources.V3168MessageInterprocedural,
                                    "method",
                                    argumentIndex.GetIndexNumberAsString()),
            verboseMessage = string.Format(AnalyzerResources.V3168MessageInterproceduralVerbose,
                                           "method",
                                           argumentNumberString,
                                           argumentExpression.GetNormalizedText()),
            verboseMessageFormat = AnalyzerResources.V3168MessageInterproceduralVerbose
        };
    }

    /// <summary>
    /// Same layout as the invocation builder, with the word "constructor" in place of "method".
    /// </summary>
    private MessageInfo CreateMessageInfoForObjectCreation(int argumentIndex, ExpressionSyntax argumentExpression)
    {
        string argumentNumberString = argumentIndex.GetIndexNumberAsString();
        return new MessageInfo()
        {
            message = string.Format(AnalyzerResources.V3168MessageInterprocedural,
                                    "constructor",
                                    argumentNumberString),
            verboseMessage = string.Format(AnalyzerResources.V3168MessageInterproceduralVerbose,
                                           "constructor",
                                           argumentNumberString,
                                           argumentExpression.GetNormalizedText()),
            verboseMessageFormat = AnalyzerResources.V3168MessageInterproceduralVerbose
        };
    }

    /// <summary>
    /// Property assignments carry no index. The short message is the resource string used as is,
    /// and only the verbose one is formatted with the assigned expression.
    /// </summary>
    private MessageInfo CreateMessageInfoForPropertyAssignment(ExpressionSyntax assignedExpression)
    {
        return new MessageInfo()
        {
            message = AnalyzerResources.V3168MessageInterproceduralProperty,
            verboseMessage = string.Format(AnalyzerResources.V3168MessageInterproceduralPropertyVerbose,
                                           assignedExpression.GetNormalizedText()),
            verboseMessageFormat = AnalyzerResources.V3168MessageInterproceduralPropertyVerbose
        };
    }
}
