/*
 * Turns events of type T found in frequently executed code into graded warnings. Events are
 * optionally filtered, ordered by frequency and cut into chunks of EventsNumberLimitInOneWarning;
 * each chunk whose summed frequency reaches LowFrequencyThreshold becomes one warning, with a
 * level chosen by TryGetLevel. ApplyRule uses RuleIssues and local frequencies, while
 * ApplyRuleInterprocedurally works per node in NodesWithInterproceduralEvents, grouping events by
 * declaration and weighting global frequencies by the node's frequency. Both paths share the
 * _warningsNumber counter, which Reset clears, so their warnings together stop at
 * WarningNumberLimitInOneFrequentlyMethod.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.Core.VirtualValues;

namespace BelraVex.ObmeRix.Rules.Base;

public abstract class PerformanceDegradationWhenAccessingRuleBase<T> : FrequentlyExecutedCodeRuleBase<T>
                                                                   where T : OptimizationEvent
{
    /// <summary>
    /// Counts warnings issued since the last Reset across both apply paths. It is compared for
    /// equality with WarningNumberLimitInOneFrequentlyMethod, so with the default of 255 it stops
    /// at exactly that count.
    /// </summary>
    private byte _warningsNumber;

    /// <summary>
    /// These nouns and sentence openings are chosen by CreateMessagePrefix, depending on whether
    /// the sites are invocations, member accesses or a mix.
    /// </summary>
    private const string _prefixForPropertyMessages = "property";
    private const string _prefixForMethodMessages = "method";
    private const string _prefixForPropertyAndMethodMessages = "method and property";

    private const string _usingPrefixForMethodMessages = "Calling such method";
    private const string _usingPrefixForPropertyMessages = "Using such property";
    private const string _usingPrefixForPropertyAndMethodMessages = "Using such member";

    /// <summary>
    /// Using frequency of method allocations that are implemented using property or methods
    /// </summary>
    /// <remarks>
    /// Defined as
    /// 1 usage can be met in 4 methods (0.25 usage per method)
    /// </remarks>
    protected virtual float LowFrequencyThreshold { get; } = 0.25f;
    /// <summary>
    /// Using frequency that is met once per regular method
    /// </summary>
    protected virtual float MediumFrequencyThreshold { get; } = 1.0f;
    /// <summary>
    /// Using frequency of method allocations that are implemented using property or methods
    /// </summary>
    protected virtual float HighFrequencyThreshold { get; } = 2.0f;

    /// <summary>
    /// Maximum events number in one warning for optimization rules using frequency
    /// </summary>
    protected virtual byte EventsNumberLimitInOneWarning { get; } = 3;
    /// <summary>
    /// Maximum warning number for optimization rules using frequency
    /// </summary>
    protected virtual byte WarningNumberLimitInOneFrequentlyMethod { get; } = byte.MaxValue;

    protected abstract IRuleInfo GetRuleInfo();
    /// <summary>
    /// Builds the texts for one chunk of events, already ordered by span; defaultMessage is passed
    /// to AppendError as the message parameters.
    /// </summary>
    protected abstract void CreateMessages(SemanticModelAdapter model, List<T> resultEvents,
        out string defaultMessage, out string verboseMessage, out string verbMsgFormatString);
    /// <summary>
    /// This is the interprocedural counterpart; it receives every processed event of the node, not
    /// just the reported chunk, plus the node's events info.
    /// </summary>
    protected abstract void CreateInterproceduralMessages(SemanticModelAdapter model, List<T> resultEvents,
        InterproceduralNodeEventsInfo nodeEvents,
        out string defaultMessage, out string verboseMessage, out string verbMsgFormatString);
    /// <summary>
    /// When true, events are kept only if GetFilteredEvents accepts them: a static symbol used
    /// inside a loop, or a pairing with another event on the same variable.
    /// </summary>
    protected virtual bool FilterMatchPairEvents { get; } = false;

    protected override void Reset()
    {
        _warningsNumber = 0;
    }

    protected override void ApplyRule(SemanticModelAdapter model, VisitInfo visitInfo, AnalysisResults results)
    {
        if (RuleIssues.Count == 0)
        {
            return;
        }

        ushort warningsNumberInMethodLimit = WarningNumberLimitInOneFrequentlyMethod;
        // A limit already reached by earlier warnings ends the pass before any sorting.
        if (_warningsNumber == warningsNumberInMethodLimit)
        {
            return;
        }

        // The most frequent events come first, with ties ordered by source span, so the first
        // chunks carry the heaviest events.
        var orderedEvents = (FilterMatchPairEvents ? GetFilteredEvents(model, RuleIssues) : RuleIssues)
            .OrderByDescending(ev => ev.LocalEventFrequency)
            .ThenBy(ev => ev.Site.Span);

        ushort eventsNumberInWarningLimit = EventsNumberLimitInOneWarning;
        List<IEnumerable<T>> eventsGroup = [];
        // Cuts the ordered sequence into consecutive chunks; with the default limit of 3, seven
        // events give chunks of 3, 3 and 1, and each chunk yields at most one warning.
        for (int triggeredEvents = 0; triggeredEvents < orderedEvents.Count(); triggeredEvents += eventsNumberInWarningLimit)
        {
            var eventsPart = orderedEvents.Skip(triggeredEvents).Take(eventsNumberInWarningLimit);
            eventsGroup.Add(eventsPart);
        }

        foreach (var eventsPart in eventsGroup)
        {
            if (_warningsNumber == warningsNumberInMethodLimit)
            {
                return;
            }

            // Chunk weight is the sum of local frequencies. For 0.5, 0.3 and 0.3 the sum is 1.1,
            // which lies between the medium and high thresholds and gives level 2, while a chunk
            // summing to 0.15 is skipped.
            float allFrequency = eventsPart.Sum(ev => ev.LocalEventFrequency);
            if (TryGetLevel(allFrequency, out uint level))
            {
                // Sites are reordered by span within the chunk so the reported nodes and the
                // message list follow source order.
                var orderedPart = eventsPart.OrderBy(ev => ev.Site.Span);
                var nodes = orderedPart.Select(ev => ev.Site).ToList();
                CreateMessages(model, orderedPart.ToList(), out string messagesParameters, out string verboseMessages, out string verbMsgFormatString);
                results.AppendError(GetRuleInfo(), nodes, messagesParameters, verboseMessages, level,
                                    verbMsgFormatString: verbMsgFormatString);
                _warningsNumber++;
            }
        }
    }

    protected override void ApplyRuleInterprocedurally(SemanticModelAdapter model, VisitInfo visitInfo, AnalysisResults results)
    {
        ushort warningsNumberInMethodLimit = WarningNumberLimitInOneFrequentlyMethod;
        if (_warningsNumber == warningsNumberInMethodLimit)
        {
            return;
        }

        foreach (var nodeEvents in NodesWithInterproceduralEvents)
        {
            // Only events of this rule's type are considered; nodes without any are skipped.
            var events = nodeEvents.Events.OfType<T>();
            if (!events.Any())
            {
                continue;
            }

            // Events are grouped by their enclosing declaration and filtered within each group
            // before ordering; events with no declaration are dropped.
            var processedAndOrderedEvents = ProcessInterproceduralRuleIssues(model, events)
                .OrderByDescending(ev => ev.LocalEventFrequency)
                .ThenBy(ev => ev.Site.Span);

            ushort eventsNumberInWarningLimit = EventsNumberLimitInOneWarning;
            List<IEnumerable<T>> eventsGroup = [];
            for (int triggeredEvents = 0; triggeredEvents < processedAndOrderedEvents.Count(); triggeredEvents += eventsNumberInWarningLimit)
            {
                var eventsPart = processedAndOrderedEvents.Skip(triggeredEvents).Take(eventsNumberInWarningLimit);
                eventsGroup.Add(eventsPart);
            }

            foreach (var eventsPart in eventsGroup)
            {
                // Hitting the limit ends only this node's chunk loop; later nodes are still
                // processed but stop at their first chunk.
                if (_warningsNumber == warningsNumberInMethodLimit)
                {
                    break;
                }

                // Global frequencies are scaled by how often the interprocedural node itself runs;
                // two events of 0.5 at a node with frequency 2 sum to 2.0, which reaches
                // HighFrequencyThreshold and gives level 1.
                float allFrequency = eventsPart.Sum(ev => ev.GlobalEventFrequency * nodeEvents.InterproceduralNodeFrequency);
                if (TryGetLevel(allFrequency, out uint level))
                {
                    var nodes = eventsPart.OrderBy(ev => ev.Site.Span).Select(ev => ev.Site).ToList();
                    // The interprocedural node is listed first, followed by the chunk's sites in
                    // source order.
                    var resNodes = new List<SyntaxNode>(1 + nodes.Count) { nodeEvents.InterproceduralNode };
                    resNodes.AddRange(nodes);

                    CreateInterproceduralMessages(model, processedAndOrderedEvents.ToList(), nodeEvents,
                                                  out string messagesParameters, out string verboseMessages,
                                                  out string verbMsgFormatString);

                    results.AppendError(GetRuleInfo(), resNodes, messagesParameters, verboseMessages,
                                        level, verbMsgFormatString: verbMsgFormatString);
                    _warningsNumber++;
                }
            }
        }
    }

    protected override bool IsAppropriateEvent(IEvent? @event, SemanticModelAdapter model)
    {
        return @event is T;
    }

    /// <summary>
    /// Maps a summed frequency to a level, with 1 for the most frequent. Below
    /// LowFrequencyThreshold nothing is reported, below MediumFrequencyThreshold gives 3, below
    /// HighFrequencyThreshold gives 2, and anything higher gives 1; with the defaults, 0.25 gives
    /// 3, 1.0 gives 2 and 2.0 gives 1.
    /// </summary>
    private bool TryGetLevel(float allFrequency, out uint level)
    {
        level = 0;
        if (allFrequency < LowFrequencyThreshold)
        {
            return false;
        }
        if (allFrequency < MediumFrequencyThreshold)
        {
            level = 3;
        }
        else if (allFrequency < HighFrequencyThreshold)
        {
            level = 2;
        }
        else
        {
            level = 1;
        }
        return true;
    }

    private List<T> ProcessInterproceduralRuleIssues(SemanticModelAdapter model, IEnumerable<T> allEvents)
    {
        List<T> filteredEvents = [];
        var groupedEventsByDeclaration = GroupEventsByDeclaration(allEvents);
        foreach (var events in groupedEventsByDeclaration)
        {
            filteredEvents.AddRange(FilterMatchPairEvents ? GetFilteredEvents(model, events.Value) : events.Value);
        }
        return filteredEvents;
    }

    /// <summary>
    /// Keys are the nodes returned by UpToDeclaration, and each list keeps the input order of its
    /// events.
    /// </summary>
    private Dictionary<SyntaxNode, List<T>> GroupEventsByDeclaration(IEnumerable<T> allEvents)
    {
        var groupedEvents = new Dictionary<SyntaxNode, List<T>>();
        foreach (var @event in allEvents)
        {
            var decl = @event.Site.UpToDeclaration();
            if (decl == null)
            {
                continue;
            }
            if (groupedEvents.TryGetValue(decl, out var events))
            {
                events.Add(@event);
            }
            else
            {
                groupedEvents.Add(decl, [@event]);
            }
        }
        return groupedEvents;
    }

    private List<T> GetFilteredEvents(SemanticModelAdapter model, IEnumerable<T> eventsInfo)
    {
        List<T> filteredEventsInfo = [];
        foreach (var @event in eventsInfo)
        {
            // A static symbol used inside a loop is kept without needing a partner; a site whose
            // adapter or symbol cannot be resolved falls through to pair matching.
            if (model.GetModelAdapter(@event.Site)?.GetSymbol(@event.Site) is { } eventSymbol &&
                eventSymbol.IsStatic && @event.Site.IsInsideLoop())
            {
                filteredEventsInfo.Add(@event);
            }
            else if (MatchedPair(model, @event, eventsInfo))
            {
                filteredEventsInfo.Add(@event);
            }
        }
        return filteredEventsInfo;
    }

    /// <summary>
    /// Looks for any other event, with sites compared by reference, that forms an appropriate case
    /// with this one; a lone event never matches.
    /// </summary>
    private bool MatchedPair(SemanticModelAdapter model, T currentEvent, IEnumerable<T> allEvents)
    {
        foreach (var otherEvent in allEvents)
        {
            var currentNode = currentEvent.Site;
            var otherNode = otherEvent.Site;

            if (currentNode == otherNode)
            {
                continue;
            }

            if (IsAppropriateCase(model, currentNode, otherNode))
            {
                return true;
            }
        }

        return false;
    }

    private bool IsAppropriateCase(SemanticModelAdapter model, SyntaxNode currentNode, SyntaxNode otherNode)
    {
        int currentLine = currentNode.GetLineNumber();
        int otherLine = otherNode.GetLineNumber();
        // A line number of -1 marks a site without a resolvable line, and such a site never pairs.
        if (currentLine == -1 || otherLine == -1)
        {
            return false;
        }

        // Both sites must refer to the same variable, compared by value.
        if (!SyntaxNodeUtils.AreNodesTheSameVariable(model, currentNode, otherNode, SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways))
        {
            return false;
        }

        // Orders the pair by start position; when both start at the same position, the other node
        // is taken as the earlier one.
        var nodeBefore = currentNode.SpanStart < otherNode.SpanStart ? currentNode : otherNode;
        var nodeAfter = currentNode.SpanStart < otherNode.SpanStart ? otherNode : currentNode;

        // The pair counts only when usage analysis with the WriteValue option between the two
        // sites returns true; a null result counts as false.
        return model.AnalyzeUsageBetween(nodeBefore, nodeAfter,
                                          SyntaxNodeUtils.UsageAnalysisOptions.WriteValue,
                                          SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways).GetValueOrDefault();
    }

    /// <summary>
    /// Chooses message wording for a set of sites. defaultPrefix and usingPrefix name the member
    /// kind, while verbosePrefix names the member itself when all sites are the same variable and
    /// otherwise repeats defaultPrefix; passing true for setVerbosePrefixAlways copies the specific
    /// name into defaultPrefix as well.
    /// </summary>
    protected static void CreateMessagePrefix(SemanticModelAdapter model, List<SyntaxNode> sites,
        out string defaultPrefix, out string verbosePrefix, out string usingPrefix, bool? setVerbosePrefixAlways = null)
    {
        // Invocations are named by method name and member accesses by their normalized text; other
        // nodes get the generic mixed wording.
        static string GetMessagePrefixForIdenticalNodes(SyntaxNode site)
        {
            if (site is InvocationExpressionSyntax invocationSite)
            {
                return $"the '{invocationSite.GetMethodName()}' method";
            }
            else if (site is MemberAccessExpressionSyntax memberAccessSite)
            {
                return $"the '{memberAccessSite.GetNormalizedText()}' property";
            }
            return _prefixForPropertyAndMethodMessages;
        }

        static bool AllNodesAreIdentical(SemanticModelAdapter model, List<SyntaxNode> sites)
        {
            // An empty list counts as not identical, so it keeps the generic wording.
            if (sites.Count == 0)
            {
                return false;
            }
            if (sites.Count == 1)
            {
                return true;
            }
            return sites.All(site => SyntaxNodeUtils.AreNodesTheSameVariable(model, site, sites[0], SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways));
        }

        defaultPrefix = string.Empty;
        verbosePrefix = string.Empty;
        usingPrefix = string.Empty;

        bool isInvocation = false;
        bool isPropertyClassic = false;
        foreach (var site in sites)
        {
            if (site is InvocationExpressionSyntax)
            {
                isInvocation = true;
            }
            if (site is MemberAccessExpressionSyntax)
            {
                isPropertyClassic = true;
            }
        }

        // Any mix of invocations and member accesses gives the combined wording; sites of neither
        // kind, or no sites at all, fall to the method wording.
        if (isInvocation && isPropertyClassic)
        {
            defaultPrefix = _prefixForPropertyAndMethodMessages;
            usingPrefix = _usingPrefixForPropertyAndMethodMessages;
        }
        else if (isPropertyClassic)
        {
            defaultPrefix = _prefixForPropertyMessages;
            usingPrefix = _usingPrefixForPropertyMessages;
        }
        else
        {
            defaultPrefix = _prefixForMethodMessages;
            usingPrefix = _usingPrefixForMethodMessages;
        }

        bool identicalNodes = AllNodesAreIdentical(model, sites);
        if (identicalNodes)
        {
            verbosePrefix = GetMessagePrefixForIdenticalNodes(sites[0]);

            if (setVerbosePrefixAlways == true)
            {
                defaultPrefix =  verbosePrefix;
            }
        }
        else
        {
            verbosePrefix = defaultPrefix;
        }
    }
}
