/*
 * Reports delegates that capture outer variables inside code that the base class treats as
 * frequently executed. Each visit drops lambdas passed to certain metadata-only sorting or
 * grouping calls, and returned lambdas that capture locals or non-this parameters. Every remaining
 * capture is stored in RuleIssues as a LambdaUsageEvent carrying an estimated frequency. ApplyRule
 * sums those frequencies, turns the sum into a level and reports the three most frequent sites.
 * ApplyRuleInterprocedurally does the same for each node with interprocedural events, weighting
 * each event by that node's frequency. TryGetLevel writes the shared _level, which Level reads
 * while each error is appended, so the level must be computed before reporting.
 */
using System.Collections.Generic;
using System.Linq;

using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using EvbenorReportsLibrary.AnalyzerReport.Enums;

using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.Core.VirtualValues;
using BelraVex.ObmeRix.Rules.Base;

using Microsoft.CodeAnalysis;

namespace BelraVex.ObmeRix.Analyzer.Rules;

public class V4003CSharpRule : FrequentlyExecutedCodeRuleBase<LambdaUsageEvent>, ISingleErrorCodeRule
{
    /// <summary>
    /// Matched by method name only in IsUnoptimizableCapturingUsage; lambdas passed to these
    /// methods are not reported.
    /// </summary>
    private readonly string[] DifficultToImplementLinqMethods =
    {
        "Sort",
        "OrderBy",
        "GroupBy",
        "GroupJoin",
        "ThenBy",
        "ThenByDescending",
        "OrderByDescending",
    };
    /// <summary>
    /// Set through the out parameter of TryGetLevel and exposed by Level; it keeps the value from
    /// the last call.
    /// </summary>
    private uint _level;

    public string ErrorCode => "V4003";
    public uint Level =>_level;
    public uint CWEId => 0u;
    public AnalyzerType AnalyzerType => AnalyzerType.CSharp;

    protected override void VisitSimpleLambdaExpressionIfFrequent(SemanticModelAdapter model,
                                                                  VisitInfo visitInfo,
                                                                  SimpleLambdaExpressionSyntax node,
                                                                  AnalysisResults results)
    {
        if (IsUnoptimizableCapturingUsage(model, node))
            return;

        ProcessLambdaExpression(model, node, results);
    }

    protected override void VisitParenthesizedLambdaExpressionIfFrequent(SemanticModelAdapter model,
                                                                         VisitInfo visitInfo,
                                                                         ParenthesizedLambdaExpressionSyntax node,
                                                                         AnalysisResults results)
    {
        if (IsUnoptimizableCapturingUsage(model, node))
            return;

        ProcessLambdaExpression(model, node, results);
    }

    protected override void VisitAnonymousMethodExpressionIfFrequent(SemanticModelAdapter model,
                                                                     VisitInfo visitInfo,
                                                                     AnonymousMethodExpressionSyntax node,
                                                                     AnalysisResults results)
    {
        ProcessLambdaExpression(model, node, results);
    }

    private void ProcessLambdaExpression(SemanticModelAdapter model,
                                         SyntaxNode lambda,
                                         AnalysisResults results)
    {
        // Null means either no data-flow result or no captured variable, and both cases report
        // nothing.
        var capturedSymbols = GetCapturedSymbols(model, lambda);
        if (capturedSymbols == null)
            return;

        if (IsLocalStateDependentLambdaToReturn(lambda, capturedSymbols))
            return;

        AppendIssue(lambda, capturedSymbols, model);
    }

    protected override bool IsAppropriateEvent(IEvent @event, SemanticModelAdapter model)
    {
        return @event is LambdaUsageEvent;
    }

    protected override void ApplyRule(SemanticModelAdapter model, VisitInfo visitInfo, AnalysisResults results)
    {
        if (RuleIssues.Count == 0)
            return;

        // Example: two issues with frequencies 0.1 and 0.2 sum to 0.3, which is above 0.25, so the
        // level is 3.
        var allFrequency = RuleIssues.Select(issue => issue.LocalEventFrequency).Sum();
        if (TryGetLevel(allFrequency, out _level))
        {
            // OrderByDescending is stable, so issues with equal frequency keep their insertion
            // order when the top three are taken.
            var issuesToReport = RuleIssues.OrderByDescending(issue => issue.LocalEventFrequency).Take(3);
            var sites = issuesToReport.Select(issue => issue.Site).ToList();

            // The hash set removes duplicate names, so a variable captured at two reported sites
            // is listed once.
            var variables = issuesToReport.SelectMany(issue => issue.CapturedSymbols.Select(symbol => symbol.Name))
                                          .ToHashSet();

            AppendError(sites, variables, results);
        }
    }

    /// <summary>
    /// Example: a sum of 0.25 returns false; 3.0 gives level 3 because it is not above 3; 3.5 gives
    /// 2; 7.5 gives 1.
    /// </summary>
    private bool TryGetLevel(float allFrequency, out uint level)
    {
        level = 0;

        if (allFrequency <= 0.25f)
            return false;

        level = allFrequency > 7 ? 1u
              : allFrequency > 3 ? 2u
              :                    3u;

        return true;
    }

    protected override void ApplyRuleInterprocedurally(SemanticModelAdapter model, VisitInfo visitInfo, AnalysisResults results)
    {
        foreach (var item in NodesWithInterproceduralEvents)
        {
            // Calls that resolve to a local function declaration are skipped entirely for this
            // node.
            if (item.InterproceduralNode is InvocationExpressionSyntax invocationExpression &&
                invocationExpression.GetDeclaringSyntax(model) is LocalFunctionStatementSyntax)
            {
                continue;
            }

            // These are the same three filters used on the per-lambda path, applied to each
            // event's site.
            var optEvents = item.Events.Where(ev => {
                                  if (IsUnoptimizableCapturingUsage(model, ev.Site))
                                      return false;
                                  var capturedSymbols = GetCapturedSymbols(model, ev.Site);
                                  if (capturedSymbols == null)
                                      return false;
                                  if (IsLocalStateDependentLambdaToReturn(ev.Site, capturedSymbols))
                                      return false;
                                  return true;
                              })
                               .OfType<OptimizationEvent>();

            // Example: a global frequency of 0.5 at a node with frequency 2 contributes 1.0 to the
            // sum.
            var allFrequency = optEvents.Select(ev => ev.GlobalEventFrequency * item.InterproceduralNodeFrequency).Sum();
            // The query is deferred, so Any, Sum and the ordering each rerun the Where filter and
            // its data-flow analysis.
            if (optEvents.Any() && TryGetLevel(allFrequency, out _level))
            {
                var sites = optEvents.OrderByDescending(ev => ev.GlobalEventFrequency)
                                     .Take(3)
                                     .Select(ev => ev.Site)
                                     .ToList();
                // The interprocedural node goes first, followed by up to three event sites, so the
                // capacity is sites plus one.
                var capturedSymbols = new List<SyntaxNode>(sites.Count + 1) { item.InterproceduralNode };
                capturedSymbols.AddRange(sites);
                results.AppendError(this,
                                    capturedSymbols,
                                    string.Format(AnalyzerResources.V4003MessageInterprocedural,
                                                  item.InterprocNodeKindAsString),
                                    string.Format(AnalyzerResources.V4003MessageInterproceduralVerbose,
                                                  item.InterprocNodeName,
                                                  item.InterprocNodeKindAsString),
                                    Level,
                                    verbMsgFormatString: AnalyzerResources.V4003MessageInterproceduralVerbose);
            }
        }
    }

    private void AppendError(List<SyntaxNode> sites, HashSet<string> variables, AnalysisResults results)
    {
        if (variables.Count == 0)
            return;

        results.AppendError(this,
                            sites,
                            AnalyzerResources.V4003Message,
                            string.Format(AnalyzerResources.V4003MessageVerbose,
                                          string.Join(", ", variables.Select(s => '\'' + s + '\'')),
                                          variables.Count == 1 ? "variable" : "variables"),
                            Level,
                            verbMsgFormatString: AnalyzerResources.V4003MessageVerbose);
    }

    private IEnumerable<ISymbol>? GetCapturedSymbols(SemanticModelAdapter model, SyntaxNode site)
    {
        var capturedSymbols = model.AnalyzeDataFlow(site);
        if (capturedSymbols == null)
            return null;

        // Variables declared inside the delegate, such as its own parameters, are removed, leaving
        // only outer variables it captures.
        var symbols = capturedSymbols.CapturedInside.Except(capturedSymbols.VariablesDeclared);
        if (!symbols.Any())
            return null;

        return symbols;
    }

    private bool IsLocalStateDependentLambdaToReturn(SyntaxNode lambda,
                                                     IEnumerable<ISymbol> capturedSymbols)
    {
        // Example: return x => x + n, where n is a local, yields true and is not reported; a
        // lambda that captures only this-based state is still reported.
        return lambda.ParentSkippingParenthesized() is ReturnStatementSyntax &&
                    capturedSymbols.Any(symbol => (symbol.Kind != SymbolKind.Property &&
                                                  (symbol is IParameterSymbol parameter && !parameter.IsThis)) ||
                                                   symbol.Kind == SymbolKind.Local);
    }

    private void AppendIssue(SyntaxNode node, IEnumerable<ISymbol> capturedSymbols, SemanticModelAdapter model)
    {
        // The frequency comes from the base class estimate for this node.
        RuleIssues.Add(new LambdaUsageEvent(node, EstimateFrequency(node, model), capturedSymbols));
    }

    private bool IsUnoptimizableCapturingUsage(SemanticModelAdapter model, SyntaxNode node)
    {
        // Example: items.OrderBy(x => x.Key + offset), where OrderBy resolves to a method with no
        // source declaration, matches every test. If the symbol cannot be resolved, the
        // null-conditional result is not false, so the lambda is still analyzed.
        if (node.ParentSkippingParenthesized() is ArgumentSyntax argumentSyntax &&
            argumentSyntax.UpTo<ArgumentListSyntax>().Parent is InvocationExpressionSyntax invocationExpression &&
            model.GetSymbol(invocationExpression)?.DeclaringSyntaxReferences.Any() is false &&
            DifficultToImplementLinqMethods.Contains(invocationExpression.GetMethodName()))
        {
            return true;
        }

        return false;
    }
}
