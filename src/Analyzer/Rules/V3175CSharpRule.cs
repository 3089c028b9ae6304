/*
 * Flags a Monitor.Exit call in an async method, async lambda or async local function when an await
 * expression or an await foreach was seen while a lock taken by Monitor.Enter or TryEnter was
 * still held. Each function-like node pushes a MethodState onto a stack and pops it through an
 * AfterNodeVisit handler, so nested functions get their own state and the enclosing state comes
 * back afterwards. Invocation visits push and pop lock calls on the current state. Await visits
 * record the await node while a lock is held. If-statement visits stop await tracking inside
 * branches guarded by TryEnter. A report switches the rule off for the rest of that function.
 */
using Microsoft.CodeAnalysis.CSharp.Syntax;

using System.Collections.Generic;
using System.Threading;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using EvbenorReportsLibrary.AnalyzerReport.Enums;

using System.Linq;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
    public class V3175CSharpRule : ISingleErrorCodeRule, IVisitMethodDeclarationRule, IVisitInvocationExpressionRule, IVisitAwaitExpressionRule, IVisitForEachStatementRule, IVisitIfStatementRule,
        IVisitSimpleLambdaExpressionRule, IVisitLocalFunctionStatementRule, IVisitParenthesizedLambdaExpressionRule
    {
        public string ErrorCode => "V3175";
        public uint Level => 1;
        public uint CWEId => 667;

        public AnalyzerType AnalyzerType => AnalyzerType.CSharp;
        /// <summary>
        /// One entry per function being visited, innermost on top; a non-async function is pushed
        /// as the shared disabled state so that pushes and pops stay balanced.
        /// </summary>
        private Stack<MethodState> _methodStates = new Stack<MethodState>();
        /// <summary>
        /// Starts disabled, so invocations outside any method, lambda or local function are ignored
        /// and no lock is ever recorded for them.
        /// </summary>
        private MethodState _currentMethodState = MethodState.RuleDisabledState;

        /// <summary>
        /// The async modifier is matched by token text; local functions and both lambda forms below
        /// follow the same enter and exit pairing.
        /// </summary>
        public void VisitMethodDeclaration(SemanticModelAdapter model, VisitInfo visitInfo, MethodDeclarationSyntax node, AnalysisResults results)
        {
            if (node.Modifiers.Any(modifier => modifier.Text == "async"))
            {
                EnterMethod(true);
            }
            else
            {
                EnterMethod(false);
            }

            // ExitMethod runs once this node's visit ends and restores the enclosing function's
            // state; without it the stack would keep pointing at this function.
            visitInfo.AfterNodeVisit += ExitMethod;
        }

        public void VisitLocalFunctionStatement(SemanticModelAdapter model, VisitInfo visitInfo, LocalFunctionStatementSyntax node, AnalysisResults results)
        {
            if (node.Modifiers.Any(modifier => modifier.Text == "async"))
            {
                EnterMethod(true);
            }
            else
            {
                EnterMethod(false);
            }

            visitInfo.AfterNodeVisit += ExitMethod;
        }

        public void VisitParenthesizedLambdaExpression(SemanticModelAdapter model, VisitInfo visitInfo, ParenthesizedLambdaExpressionSyntax node, AnalysisResults results)
        {
            if (node.Modifiers.Any(modifier => modifier.Text == "async"))
            {
                EnterMethod(true);
            }
            else
            {
                EnterMethod(false);
            }

            visitInfo.AfterNodeVisit += ExitMethod;
        }

        public void VisitSimpleLambdaExpression(SemanticModelAdapter model, VisitInfo visitInfo, SimpleLambdaExpressionSyntax node, AnalysisResults results)
        {
            if (node.Modifiers.Any(modifier => modifier.Text == "async"))
            {
                EnterMethod(true);
            }
            else
            {
                EnterMethod(false);
            }

            visitInfo.AfterNodeVisit += ExitMethod;
        }

        public void VisitIfStatement(SemanticModelAdapter model, VisitInfo visitInfo, IfStatementSyntax node, AnalysisResults results)
        {
            if (!_currentMethodState.IsRuleEnabled)
            {
                return;
            }

            // Once a TryEnter has been seen and no Exit has cleared it, every following if
            // statement counts as its guard, e.g. bool taken = Monitor.TryEnter(o); if (taken) {
            // await t; }.
            if (_currentMethodState.TryEnterVisited)
            {
                _currentMethodState.IsInsideIfStatementAfterTryEnter = true;
            }
            else
            {
                // Otherwise the condition itself is searched for a Monitor.TryEnter call, covering
                // if (Monitor.TryEnter(o)) directly.
                foreach (var invocNode in node.Condition.DescendantNodesAndSelf().OfType<InvocationExpressionSyntax>())
                {
                    if (model.TryGetSymbol(invocNode, out IMethodSymbol methodSymbol)
                        && TypeUtils.AreTypesEqual(methodSymbol.ContainingType, typeof(System.Threading.Monitor))
                        && "TryEnter" == methodSymbol.Name)
                    {
                        _currentMethodState.IsInsideIfStatementAfterTryEnter = true;
                        break;
                    }
                }
            }

            // Nested ifs are counted so the guard flag is cleared only when the outermost if
            // finishes, not when an inner one does.
            _currentMethodState.IfNestingLevels += 1;
            visitInfo.AfterNodeVisit += AfterVisitIfStatement;
        }

        private void AfterVisitIfStatement(object sender, AfterBlockVisitEventArgs e)
        {
            _currentMethodState.IfNestingLevels -= 1;
            if (_currentMethodState.IfNestingLevels == 0)
            {
                _currentMethodState.IsInsideIfStatementAfterTryEnter = false;
            }
        }

        public void VisitForEachStatement(SemanticModelAdapter model, VisitInfo visitInfo, ForEachStatementSyntax node, AnalysisResults results)
        {
            // An await foreach counts as an await point only while a lock is held and outside a
            // TryEnter-guarded if; an ordinary foreach changes nothing.
            if (_currentMethodState.LockNodes.Count == 0 || _currentMethodState.IsInsideIfStatementAfterTryEnter)
            {
                return;
            }

            if (node.AwaitKeyword != default)
            {
                _currentMethodState.ResultAwaitNode = node;
            }
        }

        public void VisitAwaitExpression(SemanticModelAdapter model, VisitInfo visitInfo, AwaitExpressionSyntax node, AnalysisResults results)
        {
            if (_currentMethodState.LockNodes.Count == 0 || _currentMethodState.IsInsideIfStatementAfterTryEnter)
            {
                return;
            }

            // Only the latest await is kept, and it is the node reported together with the lock
            // and the Exit.
            _currentMethodState.ResultAwaitNode = node;
        }

        /// <summary>
        /// The resolved method must belong to System.Threading.Monitor; Enter and TryEnter push,
        /// Exit pops, and other Monitor members are ignored.
        /// </summary>
        public void VisitInvocationExpression(SemanticModelAdapter model, VisitInfo visitInfo, InvocationExpressionSyntax node, AnalysisResults results)
        {
            if (!_currentMethodState.IsRuleEnabled)
            {
                return;
            }

            if (!model.TryGetSymbol(node, out IMethodSymbol methodSymbol))
            {
                return;
            }

            if (!TypeUtils.AreTypesEqual(methodSymbol.ContainingType, typeof(System.Threading.Monitor)))
            {
                return;
            }

            if ("Enter" == methodSymbol.Name)
            {
                _currentMethodState.LockNodes.Push(node);
                if (_currentMethodState.ResultAwaitNode == null)
                {
                    // A lock taken before any await is also pushed here, so comparing the two
                    // stack sizes shows whether every held lock predates the await.
                    _currentMethodState.LockNodesBeforeAwait.Push(node);
                }
            }
            else if ("TryEnter" == methodSymbol.Name)
            {
                // Later if statements are treated as guarded by this TryEnter until an Exit
                // releases it.
                _currentMethodState.TryEnterVisited = true;
                _currentMethodState.LockNodes.Push(node);
                if (_currentMethodState.ResultAwaitNode == null)
                {
                    _currentMethodState.LockNodesBeforeAwait.Push(node);
                }
            }
            else if ("Exit" == methodSymbol.Name)
            {
                // The counts are equal when no still-held lock was taken after the recorded await.
                // Example: Enter(a); await t; Enter(b); Exit(b) gives 2 against 1, so Exit(b) only
                // pops LockNodes; the later Exit(a) sees 1 against 1 and is reported.
                var sameLockNodesCount = _currentMethodState.LockNodesBeforeAwait.Count == _currentMethodState.LockNodes.Count;
                if (_currentMethodState.ResultAwaitNode != null && sameLockNodesCount)
                {
                    // The error points at the await, the most recent lock call and this Exit, then
                    // the rule is turned off so each function gets at most one report.
                    results.AppendError(this, new List<SyntaxNode> { _currentMethodState.ResultAwaitNode, _currentMethodState.LockNodes.Pop(), node }, AnalyzerResources.V3175Message, string.Empty);
                    _currentMethodState.IsRuleEnabled = false;
                    return;
                }

                if (_currentMethodState.LockNodes.Count != 0)
                {
                    // GetSymbol may return null, hence the null-conditional access; when the
                    // innermost lock came from TryEnter, the if-guard treatment ends here.
                    var lastMethodNode = model.GetSymbol(_currentMethodState.LockNodes.Peek());
                    if (lastMethodNode?.Name == "TryEnter")
                    {
                        _currentMethodState.TryEnterVisited = false;
                    }
                }

                if (_currentMethodState.LockNodes.Count != 0)
                {
                    // LockNodesBeforeAwait is popped only while both stacks have the same size, so
                    // it keeps matching the oldest locks; an Exit with no held lock changes
                    // nothing.
                    if (sameLockNodesCount)
                    {
                        _currentMethodState.LockNodesBeforeAwait.Pop();
                    }

                    _currentMethodState.LockNodes.Pop();
                }
            }
        }

        /// <summary>
        /// Each async function gets a fresh state, and all others share the static disabled
        /// instance, which VisitInvocationExpression never writes to because it returns early.
        /// </summary>
        private void EnterMethod(bool isRuleEnabled)
        {
            if (isRuleEnabled)
            {
                _currentMethodState = new MethodState { IsRuleEnabled = true };
            }
            else
            {
                _currentMethodState = MethodState.RuleDisabledState;
            }

            _methodStates.Push(_currentMethodState);
        }

        /// <summary>
        /// When the outermost function ends, the current state falls back to the disabled one.
        /// </summary>
        private void ExitMethod(object sender, AfterBlockVisitEventArgs e)
        {
            _methodStates.Pop();
            if (_methodStates.Count > 0)
            {
                _currentMethodState = _methodStates.Peek();
            }
            else
            {
                _currentMethodState = MethodState.RuleDisabledState;
            }
        }

        /// <summary>
        /// LockNodes holds every Enter or TryEnter call not yet matched by an Exit,
        /// LockNodesBeforeAwait holds those taken while no await had been recorded, and
        /// ResultAwaitNode holds the last await seen while a lock was held.
        /// </summary>
        private class MethodState
        {
            public bool IsRuleEnabled { get; set; }
            public bool TryEnterVisited { get; set; }
            public bool IsInsideIfStatementAfterTryEnter { get; set; }
            public int IfNestingLevels { get; set; }
            public CSharpSyntaxNode ResultAwaitNode;
            public int MethodNestingLevels { get; set; }
            public Stack<CSharpSyntaxNode> LockNodes = new Stack<CSharpSyntaxNode>();
            public Stack<CSharpSyntaxNode> LockNodesBeforeAwait = new Stack<CSharpSyntaxNode>();
            public static MethodState RuleDisabledState = new MethodState { IsRuleEnabled = false };
        }
    }
}
