/*
 * Reports math operations in frequently executed code and grades each report by how often that
 * code is estimated to run. The VisitBinaryExpressionIfFrequent override hands each binary
 * expression to UnoptimizedMathOperationEvent, which decides whether to record an issue. ApplyRule
 * later reports the collected issues by their local frequency. ApplyRuleInterprocedurally reports
 * events reached through other nodes by combining global and node frequencies.
 */
using System.Collections.Generic;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.Core.VirtualValues;
using BelraVex.ObmeRix.Rules.Base;
using EvbenorReportsLibrary.AnalyzerReport.Enums;

namespace BelraVex.ObmeRix.Analyzer.Rules;

public class V4006CSharpRule :
    FrequentlyExecutedCodeRuleBase<UnoptimizedMathOperationEvent>,
    ISingleErrorCodeRule
{
    public string ErrorCode => "V4006";

    public uint Level => 3;

    public uint CWEId => 0;

    public AnalyzerType AnalyzerType => AnalyzerType.Optimization;

    /// <summary>
    /// Upper bounds of the two lower bands used by GetLevel.
    /// </summary>
    private readonly Dictionary<string, float> _frequencyThresholds = new()
    {
        {"MediumHigh", 2.0f},
        {"LowMedium", 0.5f},
    };

    protected override void ApplyRule(SemanticModelAdapter model, VisitInfo visitInfo, AnalysisResults results)
    {
        foreach (var issue in RuleIssues)
        {
            uint level = GetLevel(issue.LocalEventFrequency);
            AppendError(issue, level, results);
        }
    }

    protected override void ApplyRuleInterprocedurally(SemanticModelAdapter model, VisitInfo visitInfo, AnalysisResults results)
    {
        foreach (var val in NodesWithInterproceduralEvents)
        {
            foreach (var ev in val.Events)
            {
                if (ev is UnoptimizedMathOperationEvent umoEvent)
                {
                    // Global event frequency is scaled by how often the interprocedural node runs;
                    // 0.4 × 3 = 1.2 gives level 2.
                    uint level = GetLevel(umoEvent.GlobalEventFrequency * val.InterproceduralNodeFrequency);
                    AppendError(umoEvent, level, results, val.InterproceduralNode);
                }
            }
        }
    }

    protected override bool IsAppropriateEvent(IEvent @event, SemanticModelAdapter model)
        => @event is UnoptimizedMathOperationEvent;

    protected override void VisitBinaryExpressionIfFrequent(
        SemanticModelAdapter model,
        VisitInfo visitInfo,
        BinaryExpressionSyntax node,
        AnalysisResults results)
    {
        // The recorded site is the parent of the binary expression, and the value shown in the
        // message is its left operand.
        UnoptimizedMathOperationEvent.AppendIfNecessary(
            node,
            model,
            () => AppendIssue(node.Parent, node.Left, model));
    }

    private void AppendIssue(
        SyntaxNode? operationNode,
        SyntaxNode complexValNode,
        SemanticModelAdapter model)
    {
        var evt = new UnoptimizedMathOperationEvent(
            operationNode,
            complexValNode,
            EstimateFrequency(operationNode, model));

        RuleIssues.Add(evt);
    }

    /// <summary>
    /// Bounds are inclusive: 0.5 or less gives 3, above 0.5 up to 2.0 gives 2, and anything above
    /// 2.0 gives 1; for example, 1.0 gives 2.
    /// </summary>
    private uint GetLevel(float frequency)
    {
        if (_frequencyThresholds["LowMedium"] >= frequency)
            return 3;

        if (_frequencyThresholds["MediumHigh"] >= frequency)
            return 2;

        return 1;
    }

    private void AppendError(
        UnoptimizedMathOperationEvent @event,
        uint level,
        AnalysisResults results,
        SyntaxNode? interproceduralNode = null)
    {
        var nodes = new List<SyntaxNode>(1) { @event.Site };
        // For interprocedural reports the interprocedural node goes first in the location list,
        // ahead of the operation site.
        if (interproceduralNode is not null)
            nodes.Insert(0, interproceduralNode);

        string shortMessage = AnalyzerResources.V4006Message;
        string text = @event.ComplexValNode.GetNormalizedText();
        string verboseMessage = string.Format(AnalyzerResources.V4006MessageVerbose, text);

        results.AppendError(
            this,
            nodes,
            shortMessage,
            verboseMessage,
            level: level,
            verbMsgFormatString: AnalyzerResources.V4006MessageVerbose);
    }
}
