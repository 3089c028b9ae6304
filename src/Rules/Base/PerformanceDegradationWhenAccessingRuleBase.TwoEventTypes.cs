/*
 * Reports repeated property reads and method calls whose combined execution frequency passes set
 * thresholds, for both local and interprocedural events. ApplyRule works on RuleIssues and
 * ApplyRuleInterprocedurally works on the events attached to each interprocedural node; both
 * follow the same steps. They sum frequencies for an early exit, keep only events that are static
 * and inside a loop or that pair with another access to the same variable, re-sum, and map the
 * total to a level from 1 to 3. They then report up to three sites. Subclasses supply the rule
 * info and message texts, optionally built with CreateMessagePrefix.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.Core.VirtualValues;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using static BelraVex.ObmeRix.Analyzer.Core.Utils.SyntaxNodeUtils;

namespace BelraVex.ObmeRix.Rules.Base;

public abstract class PerformanceDegradationWhenAccessingRuleBase<TInterproceduralEventType, TNonInterproceduralEventType> : FrequentlyExecutedCodeRuleBase<TInterproceduralEventType>
  where TInterproceduralEventType : class,
    IPerformanceDegradationNotInterproc
  where TNonInterproceduralEventType : OptimizationEvent,
    IPerformanceDegradationWhenAccessingCommon
{
  /// <summary>
  /// Level bounds for TryGetLevel: a total below 0.4 gives no report, 0.4 up to below 2 gives level
  /// 3, 2 up to below 4 gives level 2, and 4 or more gives level 1.
  /// </summary>
  private const float _frequencyLimitForThirdLevel = 0.4f;
  private const float _frequencyLimitForSecondLevel = 2f;
  private const float _frequencyLimitForFirstLevel = 4f;

  /// <summary>
  /// Noun and verb-phrase prefixes picked by CreateMessagePrefix, depending on whether the sites
  /// are invocations, member accesses or both.
  /// </summary>
  private const string _prefixForPropertyMessages = "property";
  private const string _prefixForMethodMessages = "method";
  private const string _prefixForPropertyAndMethodMessages = "method and property";

  private const string _usingPrefixForMethodMessages = "Calling such method";
  private const string _usingPrefixForPropertyMessages = "Using such property";
  private const string _usingPrefixForPropertyAndMethodMessages = "Using such member";

  protected abstract IRuleInfo GetRuleInfo();

  /// <summary>
  /// Reports at most one error per call, covering the RuleIssues gathered by the base class.
  /// </summary>
  protected override void ApplyRule(SemanticModelAdapter model, VisitInfo visitInfo, AnalysisResults results)
  {
    if (RuleIssues.Count == 0)
      return;

    // We need to find all events, when frequency is over $limit
    float allEventsFrequency = RuleIssues.Sum(issue => issue.LocalFrequency);
    // Remove all next issues, if we have not found any events
    if (allEventsFrequency <= _frequencyLimitForThirdLevel)
      return;

    // Filtering runs only after the cheap unfiltered sum passes, because pair matching compares
    // every event with every other one.
    IEnumerable<TInterproceduralEventType> issues = GetFilteredEvents(model, RuleIssues);
    // Events frequency must be processed once again
    allEventsFrequency = issues.Sum(issue => issue.LocalFrequency);

    // If filtering leaves no events, the sum is 0 and TryGetLevel fails, so every later step has
    // at least one event.
    if (TryGetLevel(allEventsFrequency, out uint level) == false)
      return;

    // We are going to take 3 first items for message (most dangerous)
    var firstEvents = issues.OrderByDescending(ev => ev.LocalFrequency)
      .ThenBy(ev => ev.Site.GetLineNumber()).Take(3).OrderBy(ev => ev.Site.GetLineNumber());
    List<SyntaxNode> positions = firstEvents.Select(ev => ev.Site).ToList();

    // This only covers the up to three reported events, not every filtered issue.
    bool areAllEventsStatic = firstEvents.All(ev => ev.SiteSymbol.IsStatic);

    CreateMessages(model, positions, areAllEventsStatic,
      out string defaultMessage,
      out string verboseMessage,
      out string verbMsgFormatString);

    results.AppendError(
      GetRuleInfo(),
      positions,
      defaultMessage,
      verboseMessage,
      level,
      null,
      verbMsgFormatString);
  }

  /// <summary>
  /// Handles each interprocedural node on its own and can append one error per node.
  /// GlobalEventFrequency is used here in place of LocalFrequency.
  /// </summary>
  protected override void ApplyRuleInterprocedurally(SemanticModelAdapter model, VisitInfo visitInfo, AnalysisResults results)
  {
    foreach (var nodeEvents in this.NodesWithInterproceduralEvents)
    {
      // Only events of the non-interprocedural type parameter count; a node with none of them is
      // skipped.
      var eventsList = nodeEvents.Events.OfType<TNonInterproceduralEventType>();

      if (!eventsList.Any())
        continue;

      float allEventsFrequency = eventsList.Sum(ev => ev.GlobalEventFrequency);

      if (allEventsFrequency <= _frequencyLimitForThirdLevel)
        continue;

      // Unlike ApplyRule, events are first grouped by their enclosing declaration, so pairs are
      // matched only within one declaration.
      IEnumerable<TNonInterproceduralEventType> issues = ProcessInterproceduralRuleIssues(model, eventsList);

      allEventsFrequency = issues.Sum(ev => ev.GlobalEventFrequency);

      if (TryGetLevel(allEventsFrequency, out uint level) == false)
        continue;

      var firstEvents = issues.OrderByDescending(ev => ev.GlobalEventFrequency).
        ThenBy(ev => ev.Site.GetLineNumber()).
        Take(3).OrderBy(ev => ev.Site.GetLineNumber());

      var events = firstEvents.Select(ev => ev.Site).ToList();
      // The interprocedural node comes first in the reported positions, followed by the up to
      // three event sites in line order. The message builder receives only the event sites.
      var positions = new List<SyntaxNode>(1 + events.Count)
      {
        nodeEvents.InterproceduralNode
      };
      positions.AddRange(events);

      bool areAllEventsStatic = firstEvents.All(ev => ev.SiteSymbol.IsStatic);

      CreateInterproceduralMessages(model, events, nodeEvents, areAllEventsStatic,
        out string defaultMessage,
        out string verboseMessage,
        out string verbMsgFormatString);

      results.AppendError(
        GetRuleInfo(),
        positions,
        defaultMessage,
        verboseMessage,
        level,
        null,
        verbMsgFormatString);
    }
  }

  /// <summary>
  /// Create default, verbose message and message with format string (not verbose message but the constant part of other messages).
  /// <para>NOTE: If it is not supposed to create verbose and default message in different way you can use CreateMessagePrefix static method in this class.</para>
  /// </summary>
  /// <param name="model"></param>
  /// <param name="sites"></param>
  /// <param name="defaultMessage"></param>
  /// <param name="verboseMessage"></param>
  /// <param name="verbMsgFormatString">Message without specific word in defaultMessage (that can be replaced with word from verboseMessage) (message parts that are the same in all messages)</param>
  protected abstract void CreateMessages(SemanticModelAdapter model, List<SyntaxNode> sites, bool areAllEventsStatic,
    out string defaultMessage,
    out string verboseMessage,
    out string verbMsgFormatString);

  /// <summary>
  /// Interprocedural counterpart of CreateMessages, which also receives the node's event info for
  /// wording the message.
  /// </summary>
  protected abstract void CreateInterproceduralMessages(SemanticModelAdapter model, List<SyntaxNode> sites, InterproceduralNodeEventsInfo nodeEvents, bool areAllEventsStatic,
    out string defaultMessage,
    out string verboseMessage,
    out string verbMsgFormatString);

  /// <summary>
  /// Accepts an event only when it is of the non-interprocedural type parameter, which matches the
  /// OfType filter in ApplyRuleInterprocedurally.
  /// </summary>
  protected override bool IsAppropriateEvent(IInterproceduralEvent @event, SemanticModelAdapter model)
  {
    return @event is TNonInterproceduralEventType;
  }

  /// <summary>
  /// For example, 0.3 returns false with level 0, 0.5 gives 3, 2.0 gives 2 and 4.5 gives 1. A total
  /// of exactly 0.4 passes here but is already rejected by the earlier &lt;= check in both callers.
  /// </summary>
  private bool TryGetLevel(float allFrequency, out uint level)
  {
    level = 0;
    if (allFrequency < _frequencyLimitForThirdLevel)
      return false;

    level = allFrequency >= _frequencyLimitForFirstLevel ? 1u :
        allFrequency >= _frequencyLimitForSecondLevel ? 2u : 3u;

    return true;
  }

  /// <summary>
  /// Concatenates the filtered events of every declaration group. Events whose site has no
  /// enclosing declaration are dropped.
  /// </summary>
  private List<TNonInterproceduralEventType> ProcessInterproceduralRuleIssues(SemanticModelAdapter model,
    IEnumerable<TNonInterproceduralEventType> allEvents)
  {
    List<TNonInterproceduralEventType> finalIssues = new List<TNonInterproceduralEventType>();
    var eventsByDeclaration = GroupEventsByDeclaration(allEvents);
    foreach (var node in eventsByDeclaration)
      finalIssues.AddRange(GetFilteredEvents(model, node.Value));
    return finalIssues;
  }

  private Dictionary<SyntaxNode, List<TNonInterproceduralEventType>> GroupEventsByDeclaration(IEnumerable<TNonInterproceduralEventType> allEvents)
  {
    var documented = new Dictionary<SyntaxNode, List<TNonInterproceduralEventType>>();

    // Group all events by declarations
    foreach (TNonInterproceduralEventType @event in allEvents)
    {
      // Groups are keyed by the declaration node found from the site.
      SyntaxNode declaration = @event.Site.UpToDeclaration();
      if (declaration is null)
        continue;

      if (documented.TryGetValue(declaration, out List<TNonInterproceduralEventType> values))
        values.Add(@event);
      else
        documented.Add(declaration, new List<TNonInterproceduralEventType>() { @event });
    }

    return documented;
  }

  /// <summary>
  /// Keeps an event if its symbol is static and its site lies inside a loop, or if MatchedPair
  /// finds another event in the same collection that accesses the same variable. The input is
  /// enumerated once per event, so the cost is quadratic in the number of events.
  /// </summary>
  private List<V> GetFilteredEvents<V>(SemanticModelAdapter model, IEnumerable<V> eventsInfo)
    where V : IPerformanceDegradationWhenAccessingCommon
  {
    List<V> issues = new List<V>();

    foreach (V eventInfo in eventsInfo)
    {
      if (eventInfo.SiteSymbol.IsStatic && eventInfo.Site.IsInsideLoop())
        issues.Add(eventInfo);
      else if (MatchedPair(model, eventInfo, eventsInfo))
        issues.Add(eventInfo);
    }
    return issues;
  }

  /// <summary>
  /// Returns true on the first other event that forms a valid pair. Comparing site references skips
  /// the event itself.
  /// </summary>
  private bool MatchedPair<V>(SemanticModelAdapter model, V currentEvent, IEnumerable<V> allEvents)
    where V : IPerformanceDegradationWhenAccessingCommon
  {
    foreach (V eventInfo in allEvents)
    {
      if (currentEvent.Site != eventInfo.Site && IsAppropriateCase(model, currentEvent.Site, eventInfo.Site))
      {
        return true;
      }
    }

    return false;
  }

  /// <summary>
  /// Both nodes need a known line (not -1), must refer to the same variable, and
  /// AnalyzeUsageBetween must return exactly true. It is called with the earlier node first, so the
  /// result does not depend on argument order, and a null or false result rejects the pair.
  /// </summary>
  private bool IsAppropriateCase(SemanticModelAdapter model, SyntaxNode currentNode, SyntaxNode otherNode)
  {
    int cLine = currentNode.GetLineNumber();
    int oLine = otherNode.GetLineNumber();
    if (cLine == -1 || oLine == -1)
      return false;
    // Events are made in different lines and variables are the same
    if (AreNodesTheSameVariable(model, currentNode, otherNode, NodesComparrisonOptions.CompareByValueAlways, null, null) == false)
      return false;
    // Check that there are not any variable-assignments between current node and other node.
    // We consider if the current node is before the other node
    if (currentNode.SpanStart < otherNode.SpanStart)
    {
      // Check that there are not any variable-assignments between current node and other node
      bool? isAnotherNode = AnalyzeUsageBetween(model,
        currentNode, otherNode, UsageAnalysisOptions.WriteValue, NodesComparrisonOptions.CompareByValueAlways, false);
      return isAnotherNode == true;
    }
    // Check that there are not any variable-assignments between current node and other node
    // We consider if the current node is after the other node
    else
    {
      bool? isAnotherNode = AnalyzeUsageBetween(model,
        otherNode, currentNode, UsageAnalysisOptions.WriteValue, NodesComparrisonOptions.CompareByValueAlways, false);
      return isAnotherNode == true;
    }
  }

  /// <summary>
  /// Builds message prefixes from the kinds of sites. Any mix of invocations and member accesses
  /// uses the "method and property" texts, member accesses alone use the property texts, and
  /// everything else, including an empty list, uses the method texts.
  /// </summary>
  protected static void CreateMessagePrefix(SemanticModelAdapter model, List<SyntaxNode> sites, out string defaultPrefix, out string verbosePrefix, out string usingPrefix, bool? setAlwaysVerbosePrefix = null)
  {
    // Names the shared member when every site is the same variable; a node that is neither an
    // invocation nor a member access falls back to the generic mixed prefix.
    string GetMessagePrefixForIdenticalNodes(SyntaxNode site)
    {
      if (site is InvocationExpressionSyntax invocationExpression)
        return $"the '{invocationExpression.GetMethodName()}' method";
      else if (site is MemberAccessExpressionSyntax memberAccess)
        return $"the '{memberAccess.GetNormalizedText()}' property";
      return _prefixForPropertyAndMethodMessages;
    }

    bool AllNodesAreIdentical(SemanticModelAdapter model, List<SyntaxNode> sites)
    {
      if (sites.Count == 0)
        return false;
      if (sites.Count == 1)
        return true;
      // Each site is compared with the first one, so sites[0] is used by the caller only after
      // this returns true, which needs at least one site.
      return sites.All(site => AreNodesTheSameVariable(model, site, sites[0], NodesComparrisonOptions.CompareByValueAlways, null, null));
    }

    defaultPrefix = string.Empty;
    verbosePrefix = string.Empty;
    usingPrefix = string.Empty;
    bool hasMethods = false;
    bool hasProperties = false;
    foreach (var site in sites)
    {
      if (site is InvocationExpressionSyntax)
        hasMethods = true;
      if (site is MemberAccessExpressionSyntax)
        hasProperties = true;
    }

    if (hasMethods && hasProperties)
    {
      // MethodProp
      defaultPrefix = _prefixForPropertyAndMethodMessages;
      usingPrefix = _usingPrefixForPropertyAndMethodMessages;
    }
    else if (hasProperties)
    {
      // Prop
      defaultPrefix = _prefixForPropertyMessages;
      usingPrefix = _usingPrefixForPropertyMessages;
    }
    else
    {
      // Method
      defaultPrefix = _prefixForMethodMessages;
      usingPrefix = _usingPrefixForMethodMessages;
    }

    // For example, two calls to Foo give the default prefix "method" and the verbose prefix "the
    // 'Foo' method"; with setAlwaysVerbosePrefix set to true, both become "the 'Foo' method".
    if (AllNodesAreIdentical(model, sites))
    {
      verbosePrefix = GetMessagePrefixForIdenticalNodes(sites[0]);
      if (setAlwaysVerbosePrefix == true)
      {
        // We always want to print verbose min message
        defaultPrefix = verbosePrefix;
      }
    }
    else
    {
      // When the sites differ, the verbose prefix is the same as the default one.
      verbosePrefix = defaultPrefix;
    }
  }
}
