/*
 * Reports invocations in frequently executed code for which AllocCastEvent.AppendIfNecessary
 * supplies a swap name, grouping the collected events by that name and emitting one error per
 * group. Local events are gathered into RuleIssues during the visit and summed by
 * LocalEventFrequency in ApplyRule. Interprocedural events are read from
 * NodesWithInterproceduralEvents and weighted by the frequency of their interprocedural node. Both
 * paths turn the summed frequency into a report level through GetLevel and the shared threshold
 * table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.Core.VirtualValues;
using BelraVex.ObmeRix.Rules.Base;
using EvbenorReportsLibrary.AnalyzerReport.Enums;

namespace BelraVex.ObmeRix.Analyzer.Rules;

public class V4008CSharpRule : FrequentlyExecutedCodeRuleBase<AllocCastEvent>, ISingleErrorCodeRule
{
    public string ErrorCode => "V4008";
    public uint Level => 3;
    public uint CWEId => 0;
    public AnalyzerType AnalyzerType => AnalyzerType.Optimization;

    /// <summary>
    /// Read by key in GetLevel, so renaming either key makes that lookup throw
    /// KeyNotFoundException.
    /// </summary>
    private readonly Dictionary<string, float>
        _frequencyThresholds = new()
        {
            { "MediumHigh", 2.5f },
            { "LowMedium", 0.5f }
        };

    protected override void VisitInvocationExpressionIfFrequent(SemanticModelAdapter model, VisitInfo visitInfo,
        InvocationExpressionSyntax node, AnalysisResults results)
    {
        // The symbol is null when the invocation does not resolve to a method; AppendIfNecessary
        // decides whether the callback runs and with which swap name.
        AllocCastEvent.AppendIfNecessary(model.GetSymbol(node) as IMethodSymbol, swapName =>
        {
            RuleIssues.Add(new AllocCastEvent(node, EstimateFrequency(node, model), swapName));
        });
    }

    protected override bool IsAppropriateEvent(IEvent @event, SemanticModelAdapter model)
    {
        return @event is AllocCastEvent;
    }

    protected override void ApplyRuleInterprocedurally(SemanticModelAdapter model, VisitInfo visitInfo,
        AnalysisResults results)
    {
        foreach (var info in NodesWithInterproceduralEvents)
        {
            var swaps = new Dictionary<string, List<IEvent>>();

            foreach (var @event in info.Events)
            {
                if (@event is not AllocCastEvent castEvent) continue;

                if (swaps.TryGetValue(castEvent.AllocCastSwapName, out var list))
                {
                    list.Add(@event);
                }
                else
                {
                    swaps.Add(castEvent.AllocCastSwapName, [@event]);
                }
            }

            foreach (var key in swaps.Keys.ToArray())
            {
                float sum = 0f;

                // The cast throws if the group's first site is not an invocation; that site's
                // called expression fills the message.
                var exprString = ((InvocationExpressionSyntax)swaps[key][0].Site).Expression.ToString();
                var name = info.InterprocNodeName;
                var trace = new List<SyntaxNode>();
                trace.Add(info.InterproceduralNode);

                for (var i = 0; i < swaps[key].Count; i++)
                {
                    // The trace starts with the interprocedural node, so at most three sites
                    // follow it, four nodes in all.
                    if (trace.Count <= 3) trace.Add(swaps[key][i].Site);

                    if (swaps[key][i] is not AllocCastEvent castEvent) continue;

                    // Example: two events with global frequency 0.4 under a node with frequency 2
                    // give 0.8 + 0.8 = 1.6, which GetLevel maps to 2.
                    sum += castEvent.GlobalEventFrequency * info.InterproceduralNodeFrequency;
                }

                var level = GetLevel(sum);
                results.AppendError(this, trace,
                    string.Format(AnalyzerResources.V4008MessageInterproc, exprString, key, name),
                    level: level);
            }
        }
    }

    /// <summary>
    /// Both bounds are inclusive: 0.5 or less gives 3, above 0.5 up to 2.5 gives 2, and above 2.5
    /// gives 1.
    /// </summary>
    private uint GetLevel(float frequency)
    {
        if (_frequencyThresholds["LowMedium"] >= frequency) return 3;
        if (_frequencyThresholds["MediumHigh"] >= frequency) return 2;
        return 1;
    }

    protected override void ApplyRule(SemanticModelAdapter model, VisitInfo visitInfo, AnalysisResults results)
    {
        var swaps = new Dictionary<string, List<AllocCastEvent>>();

        foreach (var issue in RuleIssues)
        {
            if (swaps.ContainsKey(issue.AllocCastSwapName))
            {
                swaps[issue.AllocCastSwapName].Add(issue);
            }
            else
            {
                swaps.Add(issue.AllocCastSwapName, [issue]);
            }
        }

        foreach (var key in swaps.Keys.ToArray())
        {
            float sum = 0f;

            var exprString = ((InvocationExpressionSyntax)swaps[key][0].Site).Expression.ToString();
            var trace = new List<SyntaxNode>();

            for (var i = 0; i < swaps[key].Count; i++)
            {
                // Adds up to six sites, because the check runs before each add while the trace
                // still holds five or fewer.
                if (trace.Count <= 5) trace.Add(swaps[key][i].Site);
                // Example: three local frequencies of 0.2 sum to about 0.6 and yield level 2,
                // while a single 0.5 stays at level 3.
                sum += swaps[key][i].LocalEventFrequency;
            }

            var level = GetLevel(sum);
            results.AppendError(
                this, trace, string.Format(AnalyzerResources.V4008Message, exprString, key), level: level);
        }
    }
}
