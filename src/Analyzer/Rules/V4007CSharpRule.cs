/*
 * Rule V4007 records the creation or destruction of Unity objects and builds its report text from
 * those records. Invocation visits and object-creation visits (explicit and target-typed new) hand
 * each node to CreationOrDestructionUnityObjectEvent.AppendIfNecessary. Its callback adds an event
 * to RuleIssues carrying the site, a creation flag and an estimated frequency. The message
 * overrides turn a list of such events into wording through GetMessageChunks, and
 * IsAppropriateEvent accepts only this event type.
 */
using System;
using System.Collections.Generic;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using EvbenorReportsLibrary.AnalyzerReport.Enums;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.Core.VirtualValues;
using BelraVex.ObmeRix.Rules.Base;

namespace BelraVex.ObmeRix.Analyzer.Rules;

public class V4007CSharpRule : PerformanceDegradationWhenAccessingRuleBase<CreationOrDestructionUnityObjectEvent>, ISingleErrorCodeRule
{
    public string ErrorCode => "V4007";
    public uint Level => 1;
    public uint CWEId => 0;
    public AnalyzerType AnalyzerType => AnalyzerType.CSharp;

    protected override IRuleInfo GetRuleInfo() => this;

    /// <summary>
    /// Argument order matters: the template gets the operation, the object word, the recommended
    /// operation and the pronoun. The verbose template also gets OriginFrequentlyCalledMethodName
    /// before the recommendation, and verbMsgFormatString is that template unformatted.
    /// </summary>
    protected override void CreateMessages(SemanticModelAdapter model, List<CreationOrDestructionUnityObjectEvent> resultEvents, out string defaultMessage, out string verboseMessage, out string verbMsgFormatString)
    {
        GetMessageChunks(resultEvents, out var a, out var b, out var c, out var d);
        defaultMessage = String.Format(AnalyzerResources.V4007Message, a, c, b, d);
        verboseMessage = String.Format(AnalyzerResources.V4007MessageVerbose, a, c, OriginFrequentlyCalledMethodName, b, d);
        verbMsgFormatString = AnalyzerResources.V4007MessageVerbose;
    }

    /// <summary>
    /// The default text matches CreateMessages; the interprocedural verbose template also takes the
    /// intermediate node name ahead of the origin method name.
    /// </summary>
    protected override void CreateInterproceduralMessages(SemanticModelAdapter model, List<CreationOrDestructionUnityObjectEvent> resultEvents, InterproceduralNodeEventsInfo nodeEvents, out string defaultMessage, out string verboseMessage, out string verbMsgFormatString)
    {
        GetMessageChunks(resultEvents, out var a, out var b, out var c, out var d);
        defaultMessage = String.Format(AnalyzerResources.V4007Message, a, c, b, d);
        verboseMessage = String.Format(AnalyzerResources.V4007MessageInterprocedural, a, c, nodeEvents.InterprocNodeName, OriginFrequentlyCalledMethodName, b, d);
        verbMsgFormatString = AnalyzerResources.V4007MessageInterprocedural;
    }

    /// <summary>
    /// One creation event plus one destruction event gives "creating and destroying", "activating
    /// and deactivating", "objects" and "them". A single creation event gives "creating",
    /// "activating", "object" and "the object".
    /// </summary>
    private void GetMessageChunks(List<CreationOrDestructionUnityObjectEvent> resultEvents, out string currentOperationStr, out string recommendedOperationStr, out string objectStr, out string pronounStr)
    {
        bool hasCreation = false;
        bool hasDestruction = false;

        foreach (var e in resultEvents)
        {
            if (e.IsCreation)
                hasCreation = true;
            else
                hasDestruction = true;
        }

        // An empty list leaves both flags false, so it falls through to "destroying" and
        // "deactivating" with singular wording.
        currentOperationStr = hasCreation && hasDestruction
            ? "creating and destroying"
            : hasCreation
                ? "creating"
                : "destroying";

        recommendedOperationStr = hasCreation && hasDestruction
            ? "activating and deactivating"
            : hasCreation
                ? "activating"
                : "deactivating";

        // Plural wording follows the event count, so two events always read "objects".
        objectStr = resultEvents.Count > 1 ? "objects" : "object";
        pronounStr = resultEvents.Count > 1 ? "them" : "the object";
    }

    protected override bool IsAppropriateEvent(IEvent @event, SemanticModelAdapter model)
    {
        return @event is CreationOrDestructionUnityObjectEvent;
    }

    protected override void VisitInvocationExpressionIfFrequent(SemanticModelAdapter model, VisitInfo visitInfo, InvocationExpressionSyntax node, AnalysisResults results)
    {
        // The callback's argument is the creation flag that AppendIssue stores.
        CreationOrDestructionUnityObjectEvent.AppendIfNecessary(node, model, kind => AppendIssue(node, kind, model));
    }

    protected override void VisitObjectCreationExpressionIfFrequent(SemanticModelAdapter model, VisitInfo visitInfo, ObjectCreationExpressionSyntax node, AnalysisResults results)
        => VisitBaseObjectCreationExpressionIfFrequent(model, node);

    protected override void VisitImplicitObjectCreationExpressionIfFrequent(SemanticModelAdapter model, VisitInfo visitInfo, ImplicitObjectCreationExpressionSyntax node, AnalysisResults results)
        => VisitBaseObjectCreationExpressionIfFrequent(model, node);

    /// <summary>
    /// Shared by explicit and target-typed new, so both produce the same event.
    /// </summary>
    private void VisitBaseObjectCreationExpressionIfFrequent(SemanticModelAdapter model, BaseObjectCreationExpressionSyntax node)
    {
        CreationOrDestructionUnityObjectEvent.AppendIfNecessary(node, model, isCreation => AppendIssue(node, isCreation, model));
    }

    private void AppendIssue(SyntaxNode site, bool isCreation, SemanticModelAdapter model)
    {
        // Each event records the site, whether it creates or destroys, and the frequency estimated
        // for that site.
        RuleIssues.Add(new CreationOrDestructionUnityObjectEvent(site, isCreation, EstimateFrequency(site, model)));
    }
}
