/*
 * Finds the container of virtual values that applies at a syntax node by locating the right entry
 * in a stack of visit infos built by a walker. The static Create overloads choose how. A node
 * inside a for declaration, foreach expression, while condition or do-while condition gets a
 * ContainerVirtualValuesFinder over a container prepared for that loop. Any other node gets a
 * plain finder that searches VisitInfoContainer on every call. Loop containers for for, while and
 * do statements are looked up and stored on the SemanticModelAdapter through GetLoopContainer and
 * AddLoopContainer, using the statement, the values entering it and a flag. Catch clauses get
 * their own containers, kept per clause on the enclosing try's visit info.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Core.VirtualValues {
    /// <summary>
    /// An instance answers lookups against VisitInfoContainer, whose entries are enumerated in
    /// Stack order; the loop factories also build plain instances just to read the container at a
    /// loop statement's parent.
    /// </summary>
    public class VirtualValuesFinder {
        private CancellationToken _cancellationToken;

        public SemanticModelAdapter Model { get; }
        public VisitInfoContainer VisitInfoContainer { get; }

        public VirtualValuesFinder(SemanticModelAdapter model, VisitInfoContainer visitInfoContainer,
            CancellationToken cancellationToken = default(CancellationToken)) {
            Model = model;
            VisitInfoContainer = visitInfoContainer;
            _cancellationToken = cancellationToken;
        }

        /// <summary>
        /// Uses the container that holds visitInfo, so the lookup runs over the same stack the
        /// walker built around it.
        /// </summary>
        public static VirtualValuesFinder Create(SemanticModelAdapter model, VisitInfo visitInfo, SyntaxNode node) {
            return Create(model, visitInfo.ParentContainer, node);
        }

        /// <summary>
        /// Takes the cancellation token from the container's walker, so callers only need the
        /// model, the stack and the node.
        /// </summary>
        public static VirtualValuesFinder Create(SemanticModelAdapter model, VisitInfoContainer visitInfoContainer,
            SyntaxNode node) {
            return Create(model, visitInfoContainer, node, visitInfoContainer.Walker.TimeoutAndGlobalCancellationToken);
        }

        public static VirtualValuesFinder Create(SemanticModelAdapter model, VisitInfoContainer visitInfoContainer,
            SyntaxNode node, CancellationToken cancellationToken) {
            VirtualValuesFinder resultFinder;
            // The checks run in this order and the first match wins; a node matching none of them
            // gets a plain finder that searches the visit stack.
            if (node.IsInsideForDeclaration()) {
                resultFinder = CreateForVirtualValuesFinder(model, visitInfoContainer, node, cancellationToken);
            } else if (node.IsInsideForEachExpression()) {
                resultFinder = CreateForEachVirtualValuesFinder(model, visitInfoContainer, node, cancellationToken);
            } else if (node.IsInsideWhileCondition()) {
                resultFinder = CreateWhileVirtualValuesFinder(model, visitInfoContainer, node, cancellationToken);
            } else if (node.IsInsideDoWhileCondition()) {
                resultFinder = CreateDoWhileVirtualValuesFinder(model, visitInfoContainer, node, cancellationToken);
            } else {
                resultFinder = new VirtualValuesFinder(model, visitInfoContainer, cancellationToken);
            }
            // A loop factory returns null when its upward search reaches a Block before the loop
            // statement; that case becomes this exception instead of a null finder.
            if (resultFinder == null) {
                throw new InvalidOperationException("Unable to create VirtualValuesFinder.");
            }
            return resultFinder;
        }

        private static VirtualValuesFinder CreateForVirtualValuesFinder(SemanticModelAdapter model,
            VisitInfoContainer container, SyntaxNode node, CancellationToken cancellationToken) {
            // Searches upward from node itself for the for statement; reaching a Block ends the
            // search with null, so a node separated from the loop by a Block does not match.
            SyntaxNode current = node;
            while (current != null) {
                if (current.IsKind(SyntaxKind.ForStatement)) {
                    break;
                }

                current = current.Parent;
                if (current.IsKind(SyntaxKind.Block)) {
                    current = null;
                }
            }

            ForStatementSyntax forStatement = current as ForStatementSyntax;
            if (forStatement == null) {
                return null;
            }

            current = forStatement.Parent;
            // True when one of the incrementors contains node; it is part of the cache lookup and
            // store, and it decides below whether the container is narrowed by the condition.
            bool isNotInIncrementor = forStatement.Incrementors.Any(incrementor => incrementor.Contains(node));
            // Values in effect where the for statement stands, read through a plain finder from
            // the statement's parent, i.e. before any part of the loop header runs.
            VirtualValuesContainer container_ =
                new VirtualValuesFinder(model, container, cancellationToken).GetVirtualValuesContainer(current);
            // Snapshot of the entering values; a null result from SelectOrNull becomes an empty
            // list. It goes to both GetLoopContainer and AddLoopContainer along with the statement
            // and the flag, so a stored container is found again only for the same inputs.
            List<IVirtualValue> values = container_.SelectOrNull(var => var.GetValue())
                                             ?? Enumerable.Empty<IVirtualValue>().ToList();
            VirtualValuesContainer forLoopContainer;
            // GetLoopContainer and AddLoopContainer get ForStatementSyntax,
            // because the declaration does not belong to the tree when the first method is called
            if (model.GetLoopContainer(forStatement, values, isNotInIncrementor, out forLoopContainer)) {
                // Cache hit: the finder gets a Clone of the stored container rather than the
                // stored instance itself.
                return new ContainerVirtualValuesFinder(model, forLoopContainer.Clone(false));
            }

            // The loop state starts as a Clone of the entering container, and the header
            // evaluation below changes it.
            forLoopContainer = container_.Clone(false);
            // Evaluator should be destroyed as soon as possible, so that no extra variables remain in scopes
            // (e.g., 'i' from `for ( I ..; ..; ..)`).
            bool isConditionIsNull;
            using (ForVirtualValuesEvaluator forEvaluator =
                   new ForVirtualValuesEvaluator(model, forStatement, forLoopContainer, default(CancellationToken))) {
                if (forStatement.Declaration != null) {
                    forEvaluator.Evaluate(forStatement.Declaration);
                }

                foreach (ExpressionSyntax initializer in forStatement.Initializers) {
                    forEvaluator.Evaluate(initializer);
                }
            }

            // isConditionIsNull ends up true when the body may run: there is no condition, or the
            // BooleanVirtualValuesEvaluator returns null (undecided) or true. When it returns
            // false, the body and incrementor steps are skipped, and the state keeps only the
            // values from the declaration and initializers.
            isConditionIsNull = forStatement.Condition == null;
            if (!isConditionIsNull) {
                BooleanVirtualValuesEvaluator booleanEvaluator = new BooleanVirtualValuesEvaluator(model,
                    forStatement.Condition, forLoopContainer, false, false, cancellationToken);
                bool? result = booleanEvaluator.Evaluate();
                isConditionIsNull = result == null || result.Value;
            }

            if (isConditionIsNull) {
                // afterContainer is built by GetForContainer from the entering values. It is
                // merged with the loop state once before the incrementors run on it and once
                // after, so both the state before the incrementors and the state after them are
                // combined with forLoopContainer.
                VirtualValuesContainer afterContainer =
                    VirtualValuesUtils.GetForContainer(model, forStatement, container_, cancellationToken);
                VirtualValuesUtils.MergeVirtualValuesContainers(
                    model,
                    afterContainer,
                    forLoopContainer, false);
                using (ForVirtualValuesEvaluator afterEvaluator = new ForVirtualValuesEvaluator(model, forStatement,
                           afterContainer, default(CancellationToken))) {
                    foreach (ExpressionSyntax incrementor in forStatement.Incrementors) {
                        afterEvaluator.Evaluate(incrementor);
                    }
                }

                VirtualValuesUtils.MergeVirtualValuesContainers(
                    model,
                    afterContainer,
                    forLoopContainer, false);
                // Only for a node inside an incrementor, and only when a condition exists, the
                // loop state is replaced by the container in which the condition holds, taken from
                // GetTrueContainer.
                if (forStatement.Condition != null && isNotInIncrementor) {
                    VirtualValuesEvaluator conditionEvaluator =
                        new VirtualValuesEvaluator(model, forStatement.Condition, forLoopContainer, cancellationToken);
                    forLoopContainer = conditionEvaluator.GetTrueContainer(true);
                }
            }

            // Value should not be computed before, because at this point initialisation
            // and initial declaration should not be present in scope
            // GetLoopContainer and AddLoopContainer get ForStatementSyntax,
            // because the declaration does not belong to the tree when the first method is called
            model.AddLoopContainer(forStatement, values, isNotInIncrementor, forLoopContainer);
            return new ContainerVirtualValuesFinder(model, forLoopContainer.Clone(false));
        }

        /// <summary>
        /// Foreach loops get no caching and no evaluation: the finder wraps a Clone of the
        /// container in effect at the statement's parent.
        /// </summary>
        private static VirtualValuesFinder CreateForEachVirtualValuesFinder(SemanticModelAdapter model,
            VisitInfoContainer container, SyntaxNode node, CancellationToken cancellationToken) {
            SyntaxNode current = node;
            while (current != null) {
                if (current.IsKind(SyntaxKind.ForEachStatement) || current.IsKind(SyntaxKind.ForEachVariableStatement)) {
                    break;
                }

                current = current.Parent;
                if (current.IsKind(SyntaxKind.Block)) {
                    current = null;
                }
            }

            CommonForEachStatementSyntax stmt = current as CommonForEachStatementSyntax;
            if (stmt == null) {
                return null;
            }

            current = stmt.Parent;

            VirtualValuesContainer container_ =
                new VirtualValuesFinder(model, container, cancellationToken).GetVirtualValuesContainer(current);
            return new ContainerVirtualValuesFinder(model, container_.Clone(false));
        }

        /// <summary>
        /// Same lookup and caching as the for case, with the flag fixed to false and no header to
        /// evaluate. The condition is tested on a Clone of the entering container, and the
        /// container from GetWhileContainer is merged in only if the result is unknown or true. A
        /// condition known to be false leaves the entering values as the loop state, and that state
        /// is cached too.
        /// </summary>
        private static VirtualValuesFinder CreateWhileVirtualValuesFinder(SemanticModelAdapter model,
            VisitInfoContainer container, SyntaxNode node, CancellationToken cancellationToken) {
            SyntaxNode current = node;
            while (current != null) {
                if (current.IsKind(SyntaxKind.WhileStatement)) {
                    break;
                }

                current = current.Parent;
                if (current.IsKind(SyntaxKind.Block)) {
                    current = null;
                }
            }

            WhileStatementSyntax stmt = current as WhileStatementSyntax;
            if (stmt == null) {
                return null;
            }

            current = stmt.Parent;
            VirtualValuesContainer container_ =
                new VirtualValuesFinder(model, container, cancellationToken).GetVirtualValuesContainer(current);
            List<IVirtualValue> values = container_.SelectOrNull(var => var.GetValue())
                                             ?? Enumerable.Empty<IVirtualValue>().ToList();
            VirtualValuesContainer whileLoopContainer = null;
            if (model.GetLoopContainer(stmt, values, false, out whileLoopContainer)) {
                return new ContainerVirtualValuesFinder(model, whileLoopContainer.Clone(false));
            }

            whileLoopContainer = container_.Clone(false);
            BooleanVirtualValuesEvaluator whileEvaluator =
                new BooleanVirtualValuesEvaluator(model, stmt.Condition, whileLoopContainer, false, false, cancellationToken);
            bool? result = whileEvaluator.Evaluate();
            if (!result.HasValue || result.Value) {
                VirtualValuesContainer afterContainer =
                    VirtualValuesUtils.GetWhileContainer(model, stmt, container_, cancellationToken);
                VirtualValuesUtils.MergeVirtualValuesContainers(
                    model,
                    afterContainer,
                    whileLoopContainer, false);
            }

            model.AddLoopContainer(stmt, values, false, whileLoopContainer);

            return new ContainerVirtualValuesFinder(model, whileLoopContainer.Clone(false));
        }

        /// <summary>
        /// Unlike the while case, nothing is tested before merging, since a do body always runs at
        /// least once; the merged state is then run through a LoopVirtualValuesEvaluator over the
        /// body.
        /// </summary>
        private static VirtualValuesFinder CreateDoWhileVirtualValuesFinder(SemanticModelAdapter model,
            VisitInfoContainer container, SyntaxNode node, CancellationToken cancellationToken) {
            SyntaxNode current = node;
            while (current != null) {
                if (current.IsKind(SyntaxKind.DoStatement)) {
                    break;
                }

                current = current.Parent;
                if (current.IsKind(SyntaxKind.Block)) {
                    current = null;
                }
            }

            DoStatementSyntax stmt = current as DoStatementSyntax;
            if (stmt == null) {
                return null;
            }

            current = stmt.Parent;
            VirtualValuesContainer container_ =
                new VirtualValuesFinder(model, container, cancellationToken).GetVirtualValuesContainer(current);
            List<IVirtualValue> values = container_.SelectOrNull(var => var.GetValue())
                                             ?? Enumerable.Empty<IVirtualValue>().ToList();
            VirtualValuesContainer doWhileLoopContainer = null;
            if (model.GetLoopContainer(stmt, values, false, out doWhileLoopContainer)) {
                return new ContainerVirtualValuesFinder(model, doWhileLoopContainer.Clone(false));
            }

            doWhileLoopContainer = container_.Clone(false);
            VirtualValuesContainer afterContainer =
                VirtualValuesUtils.GetDoWhileContainer(model, stmt, container_, cancellationToken);
            VirtualValuesUtils.MergeVirtualValuesContainers(
                model,
                afterContainer,
                doWhileLoopContainer, false);
            using (LoopVirtualValuesEvaluator loopEvaluator = new LoopVirtualValuesEvaluator(model, stmt, stmt.Statement,
                       doWhileLoopContainer, cancellationToken, null, true, false)) {
                loopEvaluator.Evaluate(stmt.Statement);
                // The evaluator's LoopContainer replaces the merged container, and each container
                // recorded at a continue is merged with it, because continue reaches the condition
                // carrying that state.
                doWhileLoopContainer = loopEvaluator.LoopContainer;
                foreach (VirtualValuesContainer continueContainer in loopEvaluator.ContinueContainers) {
                    VirtualValuesUtils.MergeVirtualValuesContainers(
                        model,
                        continueContainer,
                        doWhileLoopContainer, false);
                }
                model.AddLoopContainer(stmt, values, false, doWhileLoopContainer);
            }

            return new ContainerVirtualValuesFinder(model, doWhileLoopContainer.Clone(false));
        }

        /// <summary>
        /// Walks the visit stack in enumeration order. Entries before startFrom only update iter,
        /// so iter holds the entry just before startFrom when startFrom is reached. From there, the
        /// first branch entry (if, else, switch, switch arm or section, when clause, lambda) is
        /// returned; otherwise, if the preceding entry was a Block or arrow clause, that preceding
        /// entry is returned; otherwise a loop or try entry is returned. Example: for entries
        /// [Block B, statement S, ...] and startFrom S, the result is B. Returns null if the end is
        /// reached.
        /// </summary>
        private VisitInfo FindVisitInfo(VisitInfo startFrom) {
            bool start = false;
            VisitInfo iter = null;
            foreach (var visitInfo in VisitInfoContainer) {
                if (!start) {
                    start = visitInfo == startFrom;
                }
                if (!start) {
                    iter = visitInfo;
                } else {
                    SyntaxKind kind = visitInfo.Node.Kind();
                    if (kind == SyntaxKind.IfStatement || kind == SyntaxKind.ElseClause ||
                        kind == SyntaxKind.SwitchExpressionArm || kind == SyntaxKind.SwitchSection ||
                        kind == SyntaxKind.SwitchStatement || kind == SyntaxKind.WhenClause || kind.IsLambda()) {
                        return visitInfo;
                    }

                    if (iter != null) {
                        if (iter.Node.IsKind(SyntaxKind.Block) ||
                            iter.Node.IsKind(SyntaxKind.ArrowExpressionClause)) {
                            return iter;
                        }
                    }

                    if (kind == SyntaxKind.ForStatement || kind == SyntaxKind.ForEachStatement ||
                        kind == SyntaxKind.ForEachVariableStatement || kind == SyntaxKind.WhileStatement ||
                        kind == SyntaxKind.DoStatement || kind == SyntaxKind.TryStatement) {
                        return visitInfo;
                    }
                    iter = visitInfo;
                }
            }

            return null;
        }

        /// <summary>
        /// Each catch clause gets one container, created on first request as a Clone of the try's
        /// VirtualValues and stored in CatchContainers, so later calls return the same instance.
        /// Without a matching try visit info, a new empty container is returned each time and
        /// nothing is stored.
        /// </summary>
        public VirtualValuesContainer GetCatchClauseVirtualValuesContainer(CatchClauseSyntax catchClause) {
            var tryVisitInfo = FindTryVisitInfo(catchClause);
            if (tryVisitInfo?.CatchContainers.ContainsKey(catchClause) == true) {
                return tryVisitInfo.CatchContainers[catchClause];
            }

            var virtualValuesContainer = tryVisitInfo?.VirtualValues.Clone(false) ?? new VirtualValuesContainer();
            tryVisitInfo?.CatchContainers.Add(catchClause, virtualValuesContainer);
            return virtualValuesContainer;
        }

        /// <summary>
        /// Uses node itself if it is a try statement, otherwise its nearest try ancestor, then
        /// takes the first visit info for that node on the stack. The result is null when no entry
        /// matches or when the matching entry is not a TryVisitInfo.
        /// </summary>
        public TryVisitInfo FindTryVisitInfo(SyntaxNode node) {
            SyntaxNode tryNode = null;
            if (node.IsKind(SyntaxKind.TryStatement)) {
                tryNode = node;
            } else {
                for (SyntaxNode current = node.Parent; current != null; current = current.Parent) {
                    if (current.IsKind(SyntaxKind.TryStatement)) {
                        tryNode = current;
                        break;
                    }
                }
            }

            TryVisitInfo visitInfo = null;
            foreach (var vi in VisitInfoContainer) {
                if (vi.Node == tryNode) {
                    visitInfo = vi as TryVisitInfo;
                    break;
                }
            }

            if (visitInfo == null) {
                return null;
            }

            return visitInfo;
        }

        /// <summary>
        /// DebuggerStepThrough makes the debugger step over this method instead of into it.
        /// </summary>
        [DebuggerStepThrough]
        public virtual VirtualValuesContainer GetVirtualValuesContainer(SyntaxNode node) {
            // Climbs from node to the nearest Block or switch statement. If the climb enters an if
            // statement through its condition, the lookup target becomes the if's parent, so a
            // node in an if condition is resolved outside the if's branches; otherwise the target
            // stays node itself.
            SyntaxNode lastIfOrCond = node;
            SyntaxNode iter = node;
            SyntaxNode iterParent;
            for (iterParent = node.Parent; iterParent != null; iterParent = iterParent.Parent) {
                SyntaxKind kind = iterParent.Kind();
                if (kind == SyntaxKind.Block) {
                    break;
                }
                if (kind == SyntaxKind.SwitchStatement) {
                    break;
                }
                if (kind == SyntaxKind.IfStatement && (iterParent as IfStatementSyntax)?.Condition == iter) {
                    lastIfOrCond = iterParent.Parent;
                    break;
                }
                iter = iterParent;
            }

            // Starts from the top entry; the scan moves to another entry only if an entry for the
            // target node comes before any Block, lambda or switch statement entry.
            var currInfo = VisitInfoContainer.First();
            foreach (var visitInfo in VisitInfoContainer) {
                if (visitInfo.Node == lastIfOrCond) {
                    currInfo = visitInfo;
                    break;
                }
                SyntaxKind kind = visitInfo.Node.Kind();
                if (kind == SyntaxKind.Block || kind.IsLambda()) {
                    break;
                }
                if (kind == SyntaxKind.SwitchStatement) {
                    break;
                }
            }

            // When no enclosing scope is found, a fresh empty container is returned and not stored
            // anywhere.
            VisitInfo foundVisitInfo = FindVisitInfo(currInfo);
            if (foundVisitInfo == null) {
                return new VirtualValuesContainer();
            }

            // An else entry takes the WhenFalseVirtualValues of the entry enumerated right after
            // it. That entry must be an IfVisitInfo, or the cast throws. The else entry then
            // shares that container with the if.
            if (foundVisitInfo.Node.IsKind(SyntaxKind.ElseClause)) {
                Stack<VisitInfo>.Enumerator iter1 = VisitInfoContainer.GetEnumerator();
                while (iter1.MoveNext()) {
                    if (iter1.Current == foundVisitInfo) {
                        break;
                    }
                }
                iter1.MoveNext();
                IfVisitInfo parentIf = (IfVisitInfo)iter1.Current;
                foundVisitInfo.VirtualValues = parentIf.WhenFalseVirtualValues;
            }

            // Created on demand and stored on the entry, so repeated calls for the same scope
            // return the same instance; the entry's own container is returned, not a clone.
            if (foundVisitInfo.VirtualValues == null) {
                foundVisitInfo.VirtualValues = new VirtualValuesContainer();
            }

            return foundVisitInfo.VirtualValues;
        }
    }

    /// <summary>
    /// Finder bound to one fixed container: it passes null to the base as its visit stack, and
    /// GetVirtualValuesContainer ignores the node it is given.
    /// </summary>
    public class ContainerVirtualValuesFinder : VirtualValuesFinder {
        private VirtualValuesContainer Container { get; set; }

        public ContainerVirtualValuesFinder(SemanticModelAdapter model, VirtualValuesContainer container) : base(model, null) {
            Container = container;
        }

        public override VirtualValuesContainer GetVirtualValuesContainer(SyntaxNode node) {
            return Container;
        }
    }
}
