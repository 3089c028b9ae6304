/*
 * Flags `for`, `while` and `do` loops whose exit conditions (the loop condition plus the `if` and
 * `switch` conditions guarding each exit) do not look like they can change while the loop runs.
 * Visiting a loop pushes an entry onto `InterruptNodesInCycle`. `break`, `return`, `yield` and
 * `throw` visits then record themselves in the entries of the loops they leave. After the loop
 * node's visit ends, the collected conditions are checked, and the entry is popped.
 * `CheckExcludes`, `IsSymbolUpdating` and `TupleVarIsUpdate` decide whether a variable in a
 * condition may be updated, and any such variable suppresses the report.
 */
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using EvbenorReportsLibrary.AnalyzerReport.Enums;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Core.Utils;


namespace BelraVex.ObmeRix.Analyzer.Rules
{
    /// <summary>
    /// Holds per-walk state in `InterruptNodesInCycle`, so loop and exit visits must arrive in
    /// nesting order for the stack entries to line up.
    /// </summary>
    public class V3150CSharpRule : ISingleErrorCodeRule,
          IVisitForStatementRule,
          IVisitWhileStatementRule,
          IVisitDoStatementRule,
          IVisitBreakStatementRule,
          IVisitReturnStatementRule,
          IVisitYieldStatementRule,
          IVisitThrowStatementRule
    {
        /// <summary>
        /// Recursion cap for `CheckExcludes`; going past it counts as excluded, so no report is
        /// made.
        /// </summary>
        private const int MaxAnalyzeDepth = 10;
        /// <summary>
        /// Line span of the containing member above which any mention of the variable inside the
        /// loop is enough to exclude it.
        /// </summary>
        private const int SkipMethodLength = 250;

        public string ErrorCode => "V3150";

        public uint Level => 2;

        public uint CWEId => 0;

        public AnalyzerType AnalyzerType => AnalyzerType.CSharp;

        public void VisitForStatement(SemanticModelAdapter model, VisitInfo visitInfo, ForStatementSyntax node, AnalysisResults results)
        {
            // Incrementors such as `i += 2` or `i = Next(i)` contain an assignment and skip the
            // loop, while `i++` is not an assignment expression and is analysed.
            if (node.Incrementors.Any(increment => increment.DescendantNodesAndSelf().Any(x => x is AssignmentExpressionSyntax)))
                return;

            // The finish handler runs after the loop node's visit, by which time exits nested in
            // the body must already be in this loop's list.
            if (StartLoopAnalyze(node))
                visitInfo.AfterNodeVisit += (_, _) => FinishLoopAnalyze(model, node, node.Condition, results);
        }

        public void VisitWhileStatement(SemanticModelAdapter model, VisitInfo visitInfo, WhileStatementSyntax node, AnalysisResults results)
        {
            // A condition that assigns, such as `while ((line = Read()) != null)`, skips the loop.
            if (node.Condition.DescendantNodesAndSelf().Any(x => x is AssignmentExpressionSyntax))
                return;

            if (StartLoopAnalyze(node))
                visitInfo.AfterNodeVisit += (_, _) => FinishLoopAnalyze(model, node, node.Condition, results);     
        }

        public void VisitDoStatement(SemanticModelAdapter model, VisitInfo visitInfo, DoStatementSyntax node, AnalysisResults results)
        {
            // Same assignment filter as the `while` case, applied to the trailing condition.
            if (node.Condition.DescendantNodesAndSelf().Any(x => x is AssignmentExpressionSyntax))
                return;

            if (StartLoopAnalyze(node))
                visitInfo.AfterNodeVisit += (_, _) => FinishLoopAnalyze(model, node, node.Condition, results);
        }

        public void VisitBreakStatement(SemanticModelAdapter model, VisitInfo visitInfo, BreakStatementSyntax node, AnalysisResults results)
        {
            // The sender is cast back to `VisitInfo` so `AddInterruptNodes` can read that node's
            // reachability tag.
            visitInfo.AfterNodeVisit += (s, _) => AddInterruptNodes((VisitInfo)s, node);
        }

        public void VisitReturnStatement(SemanticModelAdapter model, VisitInfo visitInfo, ReturnStatementSyntax node, AnalysisResults results)
        {
            visitInfo.AfterNodeVisit += (s, _) => AddInterruptNodes((VisitInfo)s, node);
        }

        public void VisitYieldStatement(SemanticModelAdapter model, VisitInfo visitInfo, YieldStatementSyntax node, AnalysisResults results)
        {
            visitInfo.AfterNodeVisit += (s, _) => AddInterruptNodes((VisitInfo)s, node);
        }

        public void VisitThrowStatement(SemanticModelAdapter model, VisitInfo visitInfo, ThrowStatementSyntax node, AnalysisResults results)
        {
            visitInfo.AfterNodeVisit += (s, _) => AddInterruptNodes((VisitInfo)s, node);
        }

        /// <summary>
        /// Returns false without pushing, so no finish handler is registered and the stack stays
        /// balanced.
        /// </summary>
        private bool StartLoopAnalyze(SyntaxNode node)
        {
            // Loops containing `goto` or an `unsafe` block are left alone.
            if (node.DescendantNodes().Any(x => x.IsKind(SyntaxKind.GotoStatement) || x.IsKind(SyntaxKind.UnsafeStatement)))
            {
                return false;
            }

            InterruptNodesInCycle.Push((node, new List<SyntaxNode>()));
            return true;
        }

        /// <summary>
        /// Decides which stacked loops an exit statement leaves and appends it to their lists;
        /// `Stack` enumerates from the innermost loop outward.
        /// </summary>
        private void AddInterruptNodes(VisitInfo visitInfo, SyntaxNode interruptNode)
        {
            // An exit outside any analysed loop has nothing to attach to.
            if (!InterruptNodesInCycle.Any())
                return;

            // Exits whose reachability tag holds a node are ignored.
            if (visitInfo.Tag.Get<SyntaxNode?>(visitInfo.ParentContainer.Walker.ReachabilityTagger) != null)
                return;

            if (interruptNode is BreakStatementSyntax)
            {
                // A `break` inside a `switch` only leaves the switch, so it is recorded for the
                // innermost loop only when the search, bounded by that loop, returns the `break`
                // itself rather than a switch.
                if (interruptNode.FirstAncestorOrSelf(
                        x => x is SwitchStatementSyntax,
                        x => !ReferenceEquals(x, InterruptNodesInCycle.Peek().Item1))
                    == interruptNode)
                    InterruptNodesInCycle.Peek().Item2.Add(interruptNode);

            }
            else if (interruptNode is ThrowStatementSyntax ||
                     interruptNode is ThrowExpressionSyntax)
            {
                // A throw is recorded for each enclosing loop unless a `try` lies between it and
                // that loop; the search stops at catch clauses, so a `try` whose catch holds the
                // throw does not count.
                foreach (var item in InterruptNodesInCycle)
                {
                    if (interruptNode.FirstAncestorOrSelf(
                            x => x is TryStatementSyntax,
                            x => !ReferenceEquals(x, item.Item1) && !(x is CatchClauseSyntax))
                        == interruptNode)
                        item.Item2.Add(interruptNode);
                }
            }
            else
            {
                // Any other exit (`return`, `yield`) is recorded for every loop on the stack.
                foreach (var item in InterruptNodesInCycle)
                {
                    item.Item2.Add(interruptNode);
                }
            }

        }

        /// <summary>
        /// Runs after the loop's subtree; the pop must follow the analysis because
        /// `AnalyzeCycleBody` reads the top entry.
        /// </summary>
        private void FinishLoopAnalyze(SemanticModelAdapter model, SyntaxNode cycle, ExpressionSyntax? cycleCondition, AnalysisResults results)
        {
            AnalyzeCycleBody(model, cycle, cycleCondition, results);
            InterruptNodesInCycle.Pop();
        }

        /// <summary>
        /// Gathers the loop condition and every `if`/`switch` test between each exit and the loop,
        /// drops literals, and reports when no gathered variable can change and each exit has at
        /// least one condition to account for it.
        /// </summary>
        private void AnalyzeCycleBody(SemanticModelAdapter model, SyntaxNode cycle, ExpressionSyntax? cycleCondition, AnalysisResults results)
        {
            List<ExpressionSyntax> analyzedExpressions = new List<ExpressionSyntax>();
            // `for (;;)` has no condition, so only guard conditions are collected.
            if(cycleCondition != null)
                analyzedExpressions.Add(cycleCondition);

            List<SyntaxNode> interruptNodes = InterruptNodesInCycle.Peek().Item2;
            foreach (var interruptNode in interruptNodes)
            {
                // Every exit except `break` counts as cancelling the iteration.
                bool isCanceledLoopIteration = interruptNode is not BreakStatementSyntax;
                // Walks the exit's ancestors up to the analysed loop; exits are recorded only for
                // enclosing loops, so the walk reaches `cycle`.
                for (var statement = interruptNode.Parent; !ReferenceEquals(statement, cycle); statement = statement!.Parent)
                {
                    // A non-break exit inside a nested `foreach`, `while` or `do` stops the whole
                    // analysis with no report.
                    if (isCanceledLoopIteration && (statement is ForEachStatementSyntax or WhileStatementSyntax or DoStatementSyntax))
                        return;

                    if (statement is IfStatementSyntax ifStatement)
                        analyzedExpressions.Add(ifStatement.Condition);
                    else if (statement is SwitchStatementSyntax switchStatement)
                        analyzedExpressions.Add(switchStatement.Expression);
                }
            }
            // Example: in `while (true) { if (x > 0) break; }` the literal `true` is dropped,
            // leaving only `x > 0`.
            analyzedExpressions.RemoveAll(x => x is LiteralExpressionSyntax);

            // One variable in any condition that may be updated is enough to skip the report.
            foreach (var exp in analyzedExpressions)
            {
                if (exp.DescendantNodesAndSelf().OfType<IdentifierNameSyntax>()
                    .Any(x => CheckExcludes(model, x, cycle)))
                    return;

                if (exp.DescendantNodesAndSelf().OfType<ElementAccessExpressionSyntax>()
                    .Any(x => CheckExcludes(model, x, cycle)))
                    return;
            }

            // An unconditional exit adds an exit but no condition, e.g. two exits under one `if`
            // plus a bare `return` give 3 exits against 2 expressions, so nothing is reported.
            if (!analyzedExpressions.Any()
                || interruptNodes.Any() && interruptNodes.Count() > analyzedExpressions.Count())
                return;
            // A `throw` statement with a catch clause among its ancestors suppresses the report;
            // the search only stops at `cycleCondition`.
            if(interruptNodes.Any(x => x is ThrowStatementSyntax &&
                                       x.FirstAncestorOrSelf(
                                               a => a is CatchClauseSyntax,
                                               d => !ReferenceEquals(d, cycleCondition)
                                           )
                                       is CatchClauseSyntax ))
                return;

            results.AppendError(this, cycle, AnalyzerResources.V3150Message);
        }

        /// <summary>
        /// Returns true when the node's variable may change during the loop (or cannot be judged),
        /// which suppresses the report; recurses through assigned values up to `MaxAnalyzeDepth`.
        /// </summary>
        private bool CheckExcludes(SemanticModelAdapter model, SyntaxNode iden, SyntaxNode cycleBody,int depth = 0)
        {
            if (depth > MaxAnalyzeDepth)
                return true;

            if (IsSymbolUpdating(model, iden, cycleBody))
                return true;

            if (IsIdenPassedToLocalFunc(model, iden))
                return true;

            var functionDecl = iden.GetContainingMemberBodyOrNull();
            // Without a containing member body the variable cannot be judged and is excluded.
            if (functionDecl == null)
                return true;

            // Picks deconstruction targets inside the loop, either `var (a, b)` designations or
            // tuple arguments, that sit on the left of an assignment.
            foreach (var n in cycleBody.DescendantNodes().Where(n => (n is SingleVariableDesignationSyntax || n is ArgumentSyntax && n.UpTo<TupleExpressionSyntax>() != null)
                                                                     && n.UpTo<AssignmentExpressionSyntax>() is { } assignmentExpression
                                                                     && assignmentExpression.Left.Contains(n)))
            {
                // Skips targets that are neither a tuple argument nor a designation naming the
                // same variable as `iden`.
                if (n is not ArgumentSyntax argument || !SyntaxNodeUtils.AreNodesTheSameVariable(model, argument.Expression, iden, SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways))
                    if (n is not VariableDesignationSyntax variable || !SyntaxNodeUtils.AreNodesTheSameVariable(model, variable, iden, SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways))
                        continue;
                if (TupleVarIsUpdate(model, cycleBody, n))
                    return true;
            }

            // Members longer than `SkipMethodLength` lines are not tracked in detail; any use of
            // the variable in the loop excludes it.
            if (functionDecl.GetEndingLineNumber() - functionDecl.GetLineNumber() > SkipMethodLength && cycleBody.DescendantNodes().OfType<IdentifierNameSyntax>().Any(x => SyntaxNodeUtils.AreNodesTheSameVariable(model, x, iden, SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways)))
                return true;

            // Only value-flow records whose node lies inside the loop are examined.
            foreach (var variable in model.GetAllVariableValueInfos(iden, true)
                         .Where(x => cycleBody.Contains(x.EnvironmentNode)))
            {
                // A last assignment whose node has an enclosing argument, found before a method
                // declaration, excludes the variable.
                if (variable.LastAssignments.Any(x => x.EnvironmentNode.FirstAncestorOrSelf(y => y is ArgumentSyntax, y => y is not MethodDeclarationSyntax) != x.EnvironmentNode))
                    return true;
                if (variable.LastTargets.Any(x => cycleBody.Contains(x.EnvironmentNode) && IsSymbolUpdating(model,x.EnvironmentNode, cycleBody)))
                    return true;

                // For a declared variable the initializer value is checked the same way.
                if (variable.EnvironmentNode is VariableDeclaratorSyntax envVariable)
                    if (IsSymbolUpdating(model, envVariable.Initializer?.Value, cycleBody)) return true;

                // `x++`, `--x` or a compound assignment such as `x += 1` on the variable inside
                // the loop excludes it; plain `=` is handled below.
                if (IsAssignee(variable.EnvironmentNode.FirstAncestorOrSelf(
                        x => x is AssignmentExpressionSyntax or PostfixUnaryExpressionSyntax or PrefixUnaryExpressionSyntax,
                        x => !ReferenceEquals(x, cycleBody))))
                    return true;
                
                // Examines each value assigned inside the loop.
                foreach (var assignment in variable.LastAssignments.Where(x => cycleBody.Contains(x.EnvironmentNode)))
                {
                    if (IsSymbolUpdating(model, assignment.EnvironmentNode, cycleBody)) return true;
                    // Assigning a literal keeps the value fixed, e.g. `done = false`.
                    if (assignment.EnvironmentNode is LiteralExpressionSyntax) continue;

                    var identifiers = assignment.EnvironmentNode.DescendantNodesAndSelf().OfType<IdentifierNameSyntax>();
                    // A non-literal value without identifiers, such as `1 + 2`, is treated as
                    // possibly changing.
                    if (!identifiers.Any())
                        return true;

                    // Self-referencing assignments such as `x = x + 1` exclude the variable.
                    if (identifiers.Any(x => model.AreNodesTheSameVariable(iden, x,SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways)))
                        return true;

                    // Nested assignments to the same variable inside the value are followed into
                    // their right-hand sides, recursing one level deeper.
                    var assignmentExpressions = assignment.EnvironmentNode.DescendantNodesAndSelf().OfType<AssignmentExpressionSyntax>().ToList()
                        .Where(x => SyntaxNodeUtils.AreNodesTheSameVariable(model, x.Left, iden, SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways));
                   
                    foreach (var ase in assignmentExpressions)
                    {
                        var assignmentIdentifiers = ase.Right.DescendantNodesAndSelf().OfType<IdentifierNameSyntax>();
                        if (assignmentIdentifiers.Any(x => CheckExcludes(model, x, cycleBody, depth + 1)))
                            return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// True for `++`/`--` in either position and for compound assignments; a simple `=` returns
        /// false.
        /// </summary>
        private bool IsAssignee(SyntaxNode? node) =>
            node?.Kind() is SyntaxKind.PreIncrementExpression
                or SyntaxKind.PreDecrementExpression
                or SyntaxKind.PostDecrementExpression
                or SyntaxKind.PostIncrementExpression
            || node is AssignmentExpressionSyntax and not { RawKind: (int)SyntaxKind.SimpleAssignmentExpression };

        /// <summary>
        /// Returns false only for locals, value-type parameters, type names and literals outside a
        /// declarator or tuple assignment; fields, properties, methods, reference-type parameters
        /// and unresolved symbols return true.
        /// </summary>
        private bool IsSymbolUpdating(SemanticModelAdapter model,SyntaxNode? iden, SyntaxNode cycleBody)
        {
            // A literal is kept as non-updating unless it sits in a declarator or an assignment
            // with a tuple right side, bounded by the loop; otherwise it falls through to the
            // symbol lookup.
            if (iden is LiteralExpressionSyntax)
            {
                if(iden.FirstAncestorOrSelf(x => x is VariableDeclaratorSyntax
                                                 || x is AssignmentExpressionSyntax { Right: TupleExpressionSyntax },
                       x => !ReferenceEquals(x, cycleBody)) != iden)
                    return false;
            }
            var symbol = model.GetSymbol(iden);
            if (symbol == null)
                return true;
            if (symbol.Kind == SymbolKind.Method)
                return true;
            if (symbol.Kind == SymbolKind.Parameter)
            {
                var type = model.GetTypeSymbol(iden!);
                if (type?.IsValueType != true)
                    return true;
            }
            else if (symbol.Kind == SymbolKind.NamedType)
                return false;
            else if (symbol.Kind != SymbolKind.Local)
                return true;
            return false;
        }

        /// <summary>
        /// True when a local function declared within the identifier's enclosing declaration refers
        /// to the same variable, first matching by name, then by variable identity.
        /// </summary>
        private bool IsIdenPassedToLocalFunc(SemanticModelAdapter model, SyntaxNode node)
        {
            if (node is not IdentifierNameSyntax identifier)
                return false;

            var sentence = BelraVex.ObmeRix.Analyzer.Core.Utils.SyntaxNodeExtensions.UpToDeclaration(identifier);
            if (sentence == null)
                return false;
            
            var funcDecls = sentence.DescendantNodes().Where(x => x.Kind().IsLocalMethod());
            foreach (var func in funcDecls)
            {
                if (func.DescendantNodes().Where(x => x is IdentifierNameSyntax && ((SimpleNameSyntax)x).Identifier.Text == identifier.Identifier.Text)
                    .Any(x => SyntaxNodeUtils.AreNodesTheSameVariable(model, identifier, x,SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways)))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Returns true when the tuple element assigned to this target may change; with no
        /// enclosing assignment it returns false.
        /// </summary>
        private bool TupleVarIsUpdate(SemanticModelAdapter model, SyntaxNode cycleBody, SyntaxNode tupleExpressionVariable)
        {
            var ase = tupleExpressionVariable.UpTo<AssignmentExpressionSyntax>();
            if (ase != null)
            {
                // Pairs the target with the right element at the same position: in `(a, b) = (b,
                // c)`, target `a` has index 0 and is checked against `b`.
                if (ase.Right is TupleExpressionSyntax tuple)
                {
                    int num;
                    // Tuple-argument targets take their index among the left tuple's arguments.
                    if (tupleExpressionVariable is ArgumentSyntax singleVariableDesignationSyntax)
                    {
                        if (tupleExpressionVariable.Parent is TupleExpressionSyntax tuple2)
                            num = tuple2.Arguments.IndexOf(singleVariableDesignationSyntax);
                        else
                            return false;
                    }
                    else if (tupleExpressionVariable is SingleVariableDesignationSyntax singleVariableDesignationSyntax2 &&
                            singleVariableDesignationSyntax2.Parent is ParenthesizedVariableDesignationSyntax parenthesizedVariableDesignationSyntax)
                        num = parenthesizedVariableDesignationSyntax.Variables.IndexOf(singleVariableDesignationSyntax2);
                    else
                        return false;
                    // `tuple.Arguments[num]` assumes both sides have the same arity.
                    if (IsSymbolUpdating(model, tuple.Arguments[num].Expression, cycleBody))
                        return true;
                }
                else
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Each entry pairs an analysed loop with the exit statements recorded for it; pushed in
        /// `StartLoopAnalyze` and popped in `FinishLoopAnalyze`.
        /// </summary>
        private Stack<(SyntaxNode, List<SyntaxNode>)> InterruptNodesInCycle = new();
    }
}
