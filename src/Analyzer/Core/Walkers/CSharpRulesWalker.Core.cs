using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.Core.VirtualValues;

namespace BelraVex.ObmeRix.Analyzer.Core.Walkers
{
    /// <summary>
    /// The core of the walker: construction, the timeout, CommonVisit (the one path every node
    /// takes), the rule calls and the reachability of the code.
    /// </summary>
    public partial class CSharpRulesWalker : CSharpSyntaxWalker, IDisposable
    {
        /// <summary>Error code of a rule or of the walker that failed on a file.</summary>
        internal const string AnalyzerFailErrorCode = "V003";

        /// <summary>Error code of a file whose analysis ran out of time.</summary>
        internal const string AnalysisTimeoutErrorCode = "V006";

        /// <summary>
        /// The kind of jump that makes the rest of the code unreachable: a jump under an if whose
        /// condition is always true, or in the switch section that is always taken, also cuts the
        /// code after that if or switch.
        /// </summary>
        public enum ShortcutType
        {
            NotAShortcut = 0,
            IfShortcut,
            SwitchSectionShortcut
        }

        /// <summary>
        /// Variables that become visible at a node and stay visible until the visit of their owner
        /// ends (a local declaration passes its block as the owner).
        /// </summary>
        public class VisibleVariablesContainer
        {
            public SyntaxNode Owner { get; }

            public IReadOnlyList<SyntaxNode> Variables { get; }

            public VisibleVariablesContainer(SyntaxNode owner, IEnumerable<SyntaxNode> variables)
            {
                Owner = owner;
                Variables = variables.Where(v => v != null).ToList();
            }

            public VisibleVariablesContainer(SyntaxNode owner, SyntaxNode variable)
                : this(owner, new[] { variable })
            {
            }
        }

        private readonly SyntaxTree _fullTree;
        private readonly CancellationTokenSource _timeoutSource;
        private readonly CancellationTokenSource _linkedSource;
        // The token the model had before this walk; given back when the walk is disposed.
        private readonly CancellationToken _modelTokenBeforeWalk;
        // The token of the file walk on this thread: a walk or an evaluation given no token of its
        // own, also one that follows a call into another file, ends with it.
        [ThreadStatic]
        private static CancellationToken t_walkToken;
        internal static CancellationToken CurrentWalkToken => t_walkToken;
        private readonly List<VisibleVariablesContainer> _visibleVariables = new();
        private readonly Dictionary<SyntaxNode, (ShortcutType? nodeType, bool reachable)> _reachabilityResults = new();
        private readonly bool _calculateReachability;
        private bool _calculateHaltReachability;
        private bool? _disableControlFlowAnalysis;
        private bool _timeoutReported;
        private readonly bool _displayBenchmarks;
        protected bool _disposed;

        /// <summary>
        /// Cancelled when the file runs past its timeout or the whole analysis is cancelled.
        /// </summary>
        public CancellationToken TimeoutAndGlobalCancellationToken { get; }

        /// <summary>
        /// True once the walk must stop: the nodes met afterwards are neither checked nor descended into.
        /// </summary>
        public bool InterruptRequired => TimeoutAndGlobalCancellationToken.IsCancellationRequested;

        /// <summary>
        /// The visits that enclose the current node, innermost first.
        /// </summary>
        protected VisitInfoContainer VisitInfoContainer { get; }

        /// <summary>
        /// Tag key of the node after which the code of a visit is unreachable.
        /// </summary>
        public object ReachabilityTagger { get; } = new object();

        /// <summary>
        /// Tag key of the value of an if condition, when it is known.
        /// </summary>
        public object EvaluationResultTagger { get; } = new object();

        private readonly object _cutBranchesTagger = new object();

        /// <summary>
        /// The walker of a whole file, as the analysis unit runs it.
        /// </summary>
        public CSharpRulesWalker(SemanticModelAdapter model, SyntaxTree fullTree, AnalyzerOptions analyzerOptions,
            RulesContainer rulesContainer, AnalysisResults analysisResult, CancellationToken cancellationToken,
            bool calculateReachability = true)
            : base(SyntaxWalkerDepth.StructuredTrivia)
        {
            Model = model;
            _fullTree = fullTree;
            Rules = rulesContainer;
            Result = analysisResult;

            var timeout = analyzerOptions?.GetFileAnalysisTimeoutWithUsePVSRulesConfig() ?? Timeout.InfiniteTimeSpan;
            _timeoutSource = timeout == Timeout.InfiniteTimeSpan ? new CancellationTokenSource() : new CancellationTokenSource(timeout);
            _linkedSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _timeoutSource.Token);
            TimeoutAndGlobalCancellationToken = _linkedSource.Token;
            if (model != null)
            {
                _modelTokenBeforeWalk = model.CancellationToken;
                model.CancellationToken = TimeoutAndGlobalCancellationToken;
            }

            _calculateReachability = calculateReachability;
            _calculateHaltReachability = calculateReachability;
            _displayBenchmarks = analyzerOptions?.DisplayBenchmarks == true;
            VisitInfoContainer = new VisitInfoContainer(this);
            VirtualValuesProcessor = new VirtualValuesProcessor(model, VisitInfoContainer, false, this);
        }

        /// <summary>
        /// The walker of one block, for the evaluators of the data-flow engine: it calls no rule, and
        /// when a node is given, its visit is the first one on VisitInfoContainer.
        /// </summary>
        protected CSharpRulesWalker(SemanticModelAdapter model, SyntaxNode node, CancellationToken cancellationToken)
            : base(SyntaxWalkerDepth.Node)
        {
            Model = model;
            _fullTree = node?.SyntaxTree ?? model?.SyntaxTree;
            TimeoutAndGlobalCancellationToken = cancellationToken.CanBeCanceled ? cancellationToken : t_walkToken;
            _calculateReachability = true;
            _calculateHaltReachability = true;
            VisitInfoContainer = new VisitInfoContainer(this);

            if (node != null)
                CreateVisitInfo(node, false, null, null, new VisitInfo(VisitInfoContainer, Model, node, null, false, null));
        }

        protected CSharpRulesWalker(SemanticModelAdapter model, CancellationToken cancellationToken)
            : this(model, (SyntaxNode)null, cancellationToken)
        {
        }

        /// <summary>
        /// Walks the whole file. False when the walk did not complete: it timed out, was cancelled,
        /// or failed outside the rules (a failing rule is reported and the walk goes on).
        /// </summary>
        public bool WalkFullTree()
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(CSharpRulesWalker));

            var walkTokenBefore = t_walkToken;
            t_walkToken = TimeoutAndGlobalCancellationToken;
            try
            {
                Visit(_fullTree.GetRoot(TimeoutAndGlobalCancellationToken));
            }
            catch (OperationCanceledException) when (TimeoutAndGlobalCancellationToken.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                var node = (ex as AnalyzerRuleException)?.Node;
                Result?.AppendAnalyzerFail(1, AnalyzerFailErrorCode, ex.Message, node);
                return false;
            }
            finally
            {
                t_walkToken = walkTokenBefore;
            }

            if (InterruptRequired)
            {
                ReportTimeout();
                return false;
            }

            return true;
        }

        private void ReportTimeout()
        {
            // A cancellation of the whole analysis is not a fault of the file.
            if (_timeoutReported || _timeoutSource == null || !_timeoutSource.IsCancellationRequested)
                return;

            _timeoutReported = true;
            Result?.AppendAnalyzerFail(1, AnalysisTimeoutErrorCode, AnalyzerResources.ErrorMessageTimeout);
        }

        /// <summary>
        /// The one path of every node: the data-flow step before the node, its visit record, the
        /// rules of <paramref name="typeOfRule"/>, the children, the data-flow step after the node and
        /// the AfterNodeVisit handlers.
        /// </summary>
        /// <param name="before">Runs first; the containers it returns become the values of the visit.</param>
        /// <param name="after">Runs after the children, with the containers and the visit record.</param>
        /// <param name="visibleVariables">Variables visible from this node on.</param>
        protected void CommonVisit(Type typeOfRule, SyntaxNode node, Action<IRule, VisitInfo> callback, Action originalVisit,
            Func<Tuple<VirtualValuesContainer, List<VirtualValuesContainer>>> before = null,
            Action<Tuple<VirtualValuesContainer, List<VirtualValuesContainer>, VisitInfo>> after = null,
            VisibleVariablesContainer visibleVariables = null)
        {
            if (node == null || InterruptRequired)
                return;

            // The IVisitRule pass wraps the kind-specific visit of the same node, and DefaultVisit
            // follows it: both use the record of that visit, so a node has one record on the stack.
            if (typeOfRule == typeof(IVisitRule) || typeOfRule == typeof(IDefaultVisitRule))
            {
                var current = VisitInfoContainer.FirstOrDefault();
                if (current != null && current.Node == node)
                {
                    VisitRules(typeOfRule, node, callback, current);
                    originalVisit();
                    return;
                }

                if (typeOfRule == typeof(IVisitRule))
                {
                    var transient = new VisitInfo(VisitInfoContainer, Model, node, Result, true, CurrentVisibleVariables);
                    VisitRules(typeOfRule, node, callback, transient);
                    originalVisit();
                    transient.RaiseAfterNodeVisit(transient);
                    return;
                }
            }

            var virtualValuesDisabled = _disableControlFlowAnalysis == true || VirtualValuesProcessor == null;
            var containers = virtualValuesDisabled ? null : before?.Invoke();

            if (visibleVariables != null)
                _visibleVariables.Add(visibleVariables);

            var reachableBefore = IsNodeReachable(node);
            var visitInfo = CreateVisitInfo(node, virtualValuesDisabled, containers, CurrentVisibleVariables,
                new VisitInfo(VisitInfoContainer, Model, node, Result, virtualValuesDisabled, CurrentVisibleVariables));
            try
            {
                // A visit inside code that cannot be reached carries the node that cut it.
                if (!reachableBefore)
                    visitInfo.Tag.Set(ReachabilityTagger, FindCuttingNode());

                VisitRules(typeOfRule, node, callback, visitInfo);
                originalVisit();

                // The data-flow step after the node looks for the scope around it, so the node's own
                // record leaves the stack first.
                if (VisitInfoContainer.Count > 0 && VisitInfoContainer.Peek() == visitInfo)
                    VisitInfoContainer.Pop();
                if (!virtualValuesDisabled && after != null && !InterruptRequired)
                    after(Tuple.Create(containers?.Item1, containers?.Item2, visitInfo));

                if (!InterruptRequired)
                    visitInfo.RaiseAfterNodeVisit(visitInfo);
            }
            finally
            {
                if (VisitInfoContainer.Count > 0 && VisitInfoContainer.Peek() == visitInfo)
                    VisitInfoContainer.Pop();
                _visibleVariables.RemoveAll(v => v.Owner == node);
            }

            if (_calculateReachability && IsJump(node) && !InterruptRequired)
                CalculateReachability(node, out _, out _, isHaltMethod: true);
        }

        /// <summary>
        /// Calls <paramref name="action"/> for each rule of <paramref name="typeRuleBase"/>. A rule that
        /// fails is reported as an analyser failure at the node, and the walk goes on.
        /// </summary>
        protected virtual void VisitRules(Type typeRuleBase, SyntaxNode node, Action<IRule, VisitInfo> action, VisitInfo vi)
        {
            if (Rules == null)
                return;

            foreach (var rule in Rules[typeRuleBase])
            {
                if (rule is IDisableableRule { Disable: true })
                    continue;

                Stopwatch stopwatch = null;
                if (_displayBenchmarks && Result?.DiagnosticsElapsedTime != null)
                {
                    var code = GetRuleCode(rule);
                    if (!Result.DiagnosticsElapsedTime.TryGetValue(code, out stopwatch))
                        Result.DiagnosticsElapsedTime[code] = stopwatch = new Stopwatch();
                    stopwatch.Start();
                }

                try
                {
                    action(rule, vi);
                }
                catch (OperationCanceledException) when (TimeoutAndGlobalCancellationToken.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    var failure = new AnalyzerRuleException($"{rule.GetType().Name}: {ex.Message}", node, ex);
                    Result?.AppendAnalyzerFail(1, AnalyzerFailErrorCode, failure.Message, failure.Node);
                }
                finally
                {
                    stopwatch?.Stop();
                }
            }
        }

        private static string GetRuleCode(IRule rule) => rule switch
        {
            IRuleInfo ruleInfo => ruleInfo.ErrorCode,
            IAliasedRule aliasedRule => aliasedRule.RuleAliases.RuleAliasesWithPriorety.FirstOrDefault().ruleAlias?.ErrorCode ?? rule.GetType().Name,
            _ => rule.GetType().Name
        };

        /// <summary>
        /// Runs when a visit record is built, before it is put on VisitInfoContainer.
        /// </summary>
        protected virtual void AfterVisitInfoCreated(VisitInfo visitInfo)
        {
            // The value of a constant if condition decides which branch runs.
            if (visitInfo is IfVisitInfo && visitInfo.Node is IfStatementSyntax ifStatement
                && Model?.GetConstantValue(ifStatement.Condition) is { HasValue: true, Value: bool value })
                visitInfo.Tag.Set(EvaluationResultTagger, value);
        }

        /// <summary>
        /// The variables visible at the current node, innermost scope last.
        /// </summary>
        private IEnumerable<SyntaxNode> CurrentVisibleVariables =>
            _visibleVariables.Count == 0 ? Enumerable.Empty<SyntaxNode>() : _visibleVariables.SelectMany(v => v.Variables).ToList();

        /// <summary>
        /// False when the node lies after a jump or a halting call that cannot be passed, or in the
        /// branch of an if that its constant condition never takes.
        /// </summary>
        public bool IsNodeReachable(SyntaxNode node)
        {
            if (node == null || _disableControlFlowAnalysis == true)
                return true;

            foreach (var visitInfo in VisitInfoContainer)
            {
                if (visitInfo.Tag.Contains(ReachabilityTagger) && visitInfo.Tag.Get<SyntaxNode>(ReachabilityTagger) != null)
                    return false;

                if (visitInfo.Node is IfStatementSyntax ifStatement
                    && visitInfo.Tag.GetNullable<bool>(EvaluationResultTagger) is bool condition)
                {
                    if (!condition && ifStatement.Statement.Contains(node))
                        return false;
                    if (condition && ifStatement.Else != null && ifStatement.Else.Contains(node))
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Works out whether the code after <paramref name="node"/> can be reached. With
        /// <paramref name="isHaltMethod"/> the node is a jump or a call that does not return: the
        /// enclosing visits up to the construct where control can go on are tagged with it.
        /// <paramref name="nodeType"/> tells whether the cut passed an if or a switch section that
        /// is always taken; it is null when nothing was cut.
        /// </summary>
        public void CalculateReachability(SyntaxNode node, out ShortcutType? nodeType, out bool reachable, bool isHaltMethod)
        {
            nodeType = null;
            reachable = true;
            if (node == null || _disableControlFlowAnalysis == true)
                return;

            if (_reachabilityResults.TryGetValue(node, out var known))
            {
                (nodeType, reachable) = known;
                return;
            }

            if (!IsNodeReachable(node))
            {
                reachable = false;
            }
            else if (isHaltMethod)
            {
                reachable = false;
                nodeType = CutEnclosingVisits(node);
            }

            _reachabilityResults[node] = (nodeType, reachable);
        }

        private ShortcutType CutEnclosingVisits(SyntaxNode node)
        {
            var nodeType = ShortcutType.NotAShortcut;
            SyntaxNode child = node;

            foreach (var visitInfo in VisitInfoContainer)
            {
                var current = visitInfo.Node;
                if (current == node || !current.Contains(node))
                    continue;

                switch (current)
                {
                    case IfStatementSyntax ifStatement when child == ifStatement.Statement || child == ifStatement.Else:
                        var inElse = child == ifStatement.Else;
                        var condition = visitInfo.Tag.GetNullable<bool>(EvaluationResultTagger);
                        if (condition == !inElse)
                        {
                            nodeType = ShortcutType.IfShortcut;
                            break;
                        }

                        // Without a known condition the code after the if is cut only when both
                        // branches are.
                        var cutBranches = visitInfo.Tag.Get<HashSet<bool>>(_cutBranchesTagger) ?? new HashSet<bool>();
                        visitInfo.Tag.Set(_cutBranchesTagger, cutBranches);
                        cutBranches.Add(inElse);
                        if (ifStatement.Else == null || cutBranches.Count < 2)
                            return nodeType;
                        break;
                    case SwitchSectionSyntax section:
                        if (node is BreakStatementSyntax || !IsAlwaysTakenSection(section))
                            return nodeType;
                        nodeType = ShortcutType.SwitchSectionShortcut;
                        break;
                    case SwitchStatementSyntax:
                        return nodeType;
                    case ForStatementSyntax or CommonForEachStatementSyntax or WhileStatementSyntax:
                        return nodeType;
                    case DoStatementSyntax when node is BreakStatementSyntax or ContinueStatementSyntax:
                        return nodeType;
                    case TryStatementSyntax tryStatement when child == tryStatement.Block && tryStatement.Catches.Any()
                                                              && node is not ReturnStatementSyntax && node is not YieldStatementSyntax:
                        return nodeType;
                    case TryStatementSyntax when child is CatchClauseSyntax:
                        return nodeType;
                    case BlockSyntax when node is GotoStatementSyntax:
                        visitInfo.Tag.Set(ReachabilityTagger, node);
                        return nodeType;
                    case ConditionalExpressionSyntax or BinaryExpressionSyntax or ConditionalAccessExpressionSyntax
                        or SwitchExpressionArmSyntax or SwitchExpressionSyntax or ArgumentSyntax:
                        return nodeType;
                    case AnonymousFunctionExpressionSyntax or LocalFunctionStatementSyntax or MemberDeclarationSyntax
                        or AccessorDeclarationSyntax or CompilationUnitSyntax:
                        return nodeType;
                }

                visitInfo.Tag.Set(ReachabilityTagger, node);
                child = current;
            }

            return nodeType;
        }

        /// <summary>
        /// True when the switch governs a constant that one of the section's case labels matches.
        /// </summary>
        private bool IsAlwaysTakenSection(SwitchSectionSyntax section)
        {
            if (section.Parent is not SwitchStatementSyntax switchStatement)
                return false;

            var governing = Model.GetConstantValue(switchStatement.Expression);
            if (!governing.HasValue)
                return false;

            return section.Labels.OfType<CaseSwitchLabelSyntax>()
                          .Select(label => Model.GetConstantValue(label.Value))
                          .Any(value => value.HasValue && Equals(value.Value, governing.Value));
        }

        private SyntaxNode FindCuttingNode()
        {
            foreach (var visitInfo in VisitInfoContainer)
            {
                var cut = visitInfo.Tag.Get<SyntaxNode>(ReachabilityTagger);
                if (cut != null)
                    return cut;

                if (visitInfo.Node is IfStatementSyntax ifStatement && visitInfo.Tag.GetNullable<bool>(EvaluationResultTagger) != null)
                    return ifStatement.Condition;
            }

            return null;
        }

        private static bool IsJump(SyntaxNode node) => node.Kind() is SyntaxKind.ReturnStatement or SyntaxKind.ThrowStatement
            or SyntaxKind.ThrowExpression or SyntaxKind.BreakStatement or SyntaxKind.ContinueStatement
            or SyntaxKind.GotoStatement or SyntaxKind.GotoCaseStatement or SyntaxKind.GotoDefaultStatement
            or SyntaxKind.YieldBreakStatement;

        /// <summary>
        /// The BuildRenderTree method that Razor generates for a component.
        /// </summary>
        private bool IsRazorBuildTreeMethod(MethodDeclarationSyntax node)
            => node.Identifier.ValueText == "BuildRenderTree"
               && node.ParameterList.Parameters.Count == 1
               && node.ParameterList.Parameters[0].Type?.ToString().EndsWith("RenderTreeBuilder", StringComparison.Ordinal) == true
               && node.Modifiers.Any(m => m.IsKind(SyntaxKind.OverrideKeyword));

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
                return;

            if (disposing)
            {
                // Other files of the project reach this model through their calls: they must not
                // meet the token of this walk once it timed out.
                if (_linkedSource != null && Model != null)
                    Model.CancellationToken = _modelTokenBeforeWalk;
                _linkedSource?.Dispose();
                _timeoutSource?.Dispose();
            }

            _disposed = true;
        }
    }
}
