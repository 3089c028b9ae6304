/*
 * Reports local reference-type variables whose newly created IDisposable objects are neither
 * disposed nor handed off before the variable's declaring block ends. Each tracked local gets a
 * VarTag in VarTags that holds every value expression assigned to it, each with a VarTagValue
 * state. Declarations and assignments add values. Visits of invocations, member, element and
 * conditional accesses, casts, object creations, using statements and return, throw, goto and
 * yield statements then move those states to used, disposed or returned. Lambdas, anonymous
 * methods and using declarations that mention a variable clear its tag's Success flag so it is not
 * reported. VisitBlock attaches an after-visit handler that, when the declaring block finishes,
 * reports values still new or returned and drops their tags, so the other visits only have an
 * effect on nodes reached before that event fires.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Annotations;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using EvbenorReportsLibrary.AnalyzerReport.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using DisposableRulesUtils = BelraVex.ObmeRix.Rules.RulesUtils.DisposableRulesUtils;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
    /// <summary>
    /// All Visit methods share the mutable VarTags list, so the outcome of each visit depends on
    /// the visits made before it in the same walk.
    /// </summary>
    public class V3114CSharpRule : ISingleErrorCodeRule,
                                          IVisitLocalDeclarationStatementRule,
                                          IVisitAssignmentExpressionRule,
                                          IVisitBlockRule,
                                          IVisitInvocationExpressionRule,
                                          IVisitReturnStatementRule,
                                          IVisitThrowStatementRule,
                                          IVisitGotoStatementRule,
                                          IVisitUsingStatementRule,
                                          IVisitMemberAccessExpressionRule,
                                          IVisitElementAccessExpressionRule,
                                          IVisitConditionalAccessExpressionRule,
                                          IVisitSimpleLambdaExpressionRule,
                                          IVisitParenthesizedLambdaExpressionRule,
                                          IVisitAnonymousMethodExpressionRule,
                                          IVisitObjectCreationExpressionRule,
                                          IVisitAnonymousObjectCreationExpressionRule,
                                          IDisableableRule,
                                          IVisitCastExpressionRule,
                                          IVisitYieldStatementRule

    {

        /// <summary>
        /// A tracked local variable: its symbol, its declarator and the value expressions assigned
        /// to it, each keyed by its expression node.
        /// </summary>
        private class VarTag
        {            
            public ISymbol Symbol { get; set; }
            public VariableDeclaratorSyntax Declaration { get; set; }
            /// <summary>
            /// Usually keyed by the right-hand expression of a declaration or assignment;
            /// SetUsedState in VisitAssignmentExpression keys by the assignment's left node
            /// instead.
            /// </summary>
            public Dictionary<ExpressionSyntax, VarTagValue> Values { get; set; } = new Dictionary<ExpressionSyntax, VarTagValue>();
            /// <summary>
            /// Cleared when the variable is captured by a lambda or anonymous method, or mentioned
            /// in a using statement's declaration; ShowError then skips the whole tag.
            /// </summary>
            public bool Success { get; set; } = true;
            /// <summary>
            /// The block whose end triggers reporting; VisitBlock compares it with the finished
            /// block. If the container found by ParentFirstBlock isn't a BlockSyntax this is null,
            /// and no finished block matches it.
            /// </summary>
            public BlockSyntax Owner => Declaration.ParentFirstBlock() as BlockSyntax;        

            public override string ToString()
            {
                return Declaration.ToString();
            }

            /// <summary>
            /// Called when the variable gets a new value. The first value still in NewUsingValue
            /// whose using body contains the new expression drops to NewDisposableValue, and that
            /// using body is returned so the caller records the new value as the using value
            /// instead. Returns null when no such value exists.
            /// </summary>
            public SyntaxNode UpdateUsingValuesReassignedStatus(SyntaxNode assignedNewValue)
            {
                foreach (var val in Values.Values)
                {
                    if (val.State == VarTarValueState.NewUsingValue && val.UsingBlock.Contains(assignedNewValue))
                    {
                        val.State = VarTarValueState.NewDisposableValue;
                        return val.UsingBlock;
                    }
                }

                return null;
            }

            /// <summary>
            /// Moves value states to the given state for a use or disposal seen at contextNode.
            /// Values are grouped by the context node recorded when each was assigned, and in each
            /// group only the newest value, or the newest per branch of an if chain, is updated.
            /// Returns true once any state assignment was made, even if the setter kept the old
            /// state.
            /// </summary>
            public bool UpdateStateOfValuesFromContext(VarTarValueState state, SyntaxNode contextNode)
            {
                bool isUpdated = false;

                // Holds one entry per distinct ContextNode; a value expression is listed under
                // every context that contains it, so nested contexts share values.
                var nodesFromValuesInContext = new Dictionary<SyntaxNode, List<ExpressionSyntax>>();
                foreach (var context in this.Values.Select(kvp => kvp.Value.ContextNode))
                {
                    if (!nodesFromValuesInContext.ContainsKey(context))
                    {
                        nodesFromValuesInContext.Add(context, new List<ExpressionSyntax>());
                    }
                }

                foreach (var val in this.Values.Keys)
                {
                    foreach (var context in nodesFromValuesInContext.Keys)
                    {
                        if (context.Contains(val))
                        {
                            nodesFromValuesInContext[context].Add(val);
                        }
                    }
                }

                ExpressionSyntax lastUpdatedValue = null;
                void DisposeValuesFromContext(List<ExpressionSyntax> valueExpressions)
                {
                    // The last expression in insertion order is the most recently assigned value
                    // in this group.
                    var lastValue = valueExpressions.Last();

                    // Skips the group when a value already updated in an earlier group ends at or
                    // after this value's start, that is, when this group's newest value is not
                    // later in the text, so an older value is not updated after a newer one.
                    if (lastUpdatedValue is not null
                        && lastUpdatedValue.Span.End >= lastValue.Span.Start)
                    {
                        return;
                    }

                    // Finds the outermost if statement around the value that still lies inside
                    // contextNode. The flag is set when the value was assigned in a then-branch
                    // but the use is in that if's else-branch, where the value cannot be the one
                    // held by the variable.
                    var mainIfStatement = TryGetMainIfStatementFromExpression(lastValue, contextNode, out bool isElseDisposeWithoutAssignment);

                    if (isElseDisposeWithoutAssignment)
                    {
                        return;
                    }
                    else if (mainIfStatement is null)
                    {
                        // No enclosing if inside the context, so the single newest value is the
                        // one that reaches the use.
                        Values[lastValue].State = state;
                        isUpdated = true;
                        lastUpdatedValue = lastValue;
                    }
                    else
                    {
                        // Walks if statements breadth-first from the outermost. For each one,
                        // going from newest to oldest value, the newest value in its then-branch
                        // and the newest in its else-branch are updated if that if is their
                        // nearest one, while a value in a nested if queues that nested if.
                        // Example: v1 in the then-branch and v2 in the else-branch both get the
                        // state; with v1 and v2 both in the then-branch, only v2 does.
                        var mainStatements = new List<IfStatementSyntax>() { mainIfStatement };
                        while (mainStatements.Any())
                        {
                            bool elseStatementHadUpdatedValue = false;
                            bool updatedValues = false;
                            foreach (var value in valueExpressions.AsEnumerable().Reverse())
                            {
                                var smainIf = value.UpTo<IfStatementSyntax>();
                                // elseStatementHadUpdatedValue guards the then-branch: once one
                                // value there was handled, older values in the same branch are
                                // skipped.
                                if (!elseStatementHadUpdatedValue && mainStatements.First().Statement?.Contains(value) == true)
                                {
                                    if (mainStatements.First() == smainIf)
                                    {
                                        Values[value].State = state;
                                        isUpdated = true;
                                        lastUpdatedValue = value;
                                        elseStatementHadUpdatedValue = true;
                                        continue;
                                    }
                                    else
                                    {
                                        mainStatements.Add(TryGetMainIfStatementFromExpression(value, mainStatements.First().Statement, out _));
                                        elseStatementHadUpdatedValue = true;
                                        continue;
                                    }
                                }

                                // updatedValues plays the same role for the else-branch.
                                if (!updatedValues && mainStatements.First().Else?.Contains(value) == true)
                                {
                                    if (mainStatements.First() == smainIf)
                                    {
                                        Values[value].State = state;
                                        isUpdated = true;
                                        lastUpdatedValue = value;
                                        updatedValues = true;
                                    }
                                    else
                                    {
                                        mainStatements.Add(TryGetMainIfStatementFromExpression(value, mainStatements.First().Else, out _));
                                        updatedValues = true;
                                        continue;
                                    }
                                }

                                // Both branches are handled, so older values cannot reach the use
                                // and the scan stops.
                                if (elseStatementHadUpdatedValue && updatedValues)
                                {
                                    break;
                                }
                            }

                            // Dequeues the if just processed; nested ifs added during the scan are
                            // handled in later passes.
                            mainStatements.RemoveAt(0);
                        }
                    }
                }

                // Groups are processed in source order of their context node, which keeps
                // lastUpdatedValue moving forward through the text.
                foreach (var exprList in nodesFromValuesInContext.OrderBy(kvp => kvp.Key.Span.Start).Select(kvp => kvp.Value))
                {
                    // Skipping empty groups matters because DisposeValuesFromContext calls Last(),
                    // which throws on an empty list.
                    if (exprList.Count == 0)
                    {
                        continue;
                    }

                    DisposeValuesFromContext(exprList);
                }

                return isUpdated;
            }
        }

        /// <summary>
        /// The state of one assigned value and where it was assigned. ContextNode is the branch or
        /// block that ProcessVarsFromNode computed for the assignment; UsingBlock is the body of
        /// the using statement that assigned it, if any.
        /// </summary>
        private class VarTagValue
        {
            private VarTarValueState _state;

            public SyntaxNode ContextNode;
            public SyntaxNode UsingBlock;
            /// <summary>
            /// The setter changes the state only while it is still NewDisposableValue or
            /// NewUsingValue, so once a value is disposed, returned, used or marked AnyValue, later
            /// assignments are ignored. The backing field starts as NewDisposableValue, the enum's
            /// zero member, so the first assignment in an object initializer always takes effect.
            /// </summary>
            public VarTarValueState State
            {
                get => _state;
                set
                {
                    if (_state == VarTarValueState.NewDisposableValue || _state == VarTarValueState.NewUsingValue)
                    {
                        _state = value;
                    }
                }
            }
        }

        /// <summary>
        /// A list of tags with at most one entry per symbol, compared with EqualsSymbol.
        /// </summary>
        private class VarTagCollection : List<VarTag>
        {
            /// <summary>
            /// Returns the new tag, or null without changing anything when the symbol is already
            /// tracked, so the existing tag and its values are kept.
            /// </summary>
            public VarTag Add(VariableDeclaratorSyntax declaration, ISymbol symbol)
            {
                VarTag result = null;
                var element = Find(symbol);
                if (element is null)
                {
                    result = new VarTag()
                    {
                        Declaration = declaration,
                        Symbol = symbol
                    };

                    base.Add(result);
                }

                return result;
            }

            public VarTag Find(ISymbol symbol)
            {
                return this.FirstOrDefault(x => x.Symbol.EqualsSymbol(symbol));
            }
        }

        /// <summary>
        /// ShowError reports NewDisposableValue and ReturnedValue. NewUsingValue is a new value
        /// owned by a using statement, UsedValue means ownership may have passed elsewhere,
        /// AnyValue marks an assigned value that isn't newly created, and DisposedValue marks a
        /// disposal.
        /// </summary>
        private enum VarTarValueState
        {
            NewDisposableValue,
            DisposedValue,
            ReturnedValue,
            UsedValue,
            AnyValue,
            NewUsingValue
        }

        /// <summary>
        /// The kind of exit statement passed to TrackExitOperator; yield statements use Return.
        /// </summary>
        private enum TrackExitReason
        {
            Return,
            Throw,
            Goto
        }

        /// <summary>
        /// Returns the outermost if statement that encloses valueExpression and still lies inside
        /// contextNode, or null when the value is in no if or contextNode is null. Example: with
        /// the method body as context and the value in if (a) { if (b) { x = new A(); } }, the
        /// inner if is found first, the walk climbs to if (a), and with no if above it, if (a) is
        /// returned.
        /// </summary>
        private static IfStatementSyntax TryGetMainIfStatementFromExpression(SyntaxNode valueExpression, SyntaxNode contextNode, out bool isElseDisposeWithoutAssignment)
        {
            isElseDisposeWithoutAssignment = false;

            if (valueExpression.UpToKind(SyntaxKind.IfStatement) is not IfStatementSyntax mainIfStatement
                || contextNode is null)
            {
                return null;
            }

            // The value was assigned in the then-branch and the use is in the else-branch of the
            // same if, so the value can't be live there and callers leave it alone.
            if (mainIfStatement.Else?.Contains(contextNode) == true
                && mainIfStatement.Statement.Contains(valueExpression))
            {
                isElseDisposeWithoutAssignment = true;
                return null;
            }

            IfStatementSyntax previosMainStatement = null;

            // When the context and the if are in separate subtrees, the context is widened to its
            // first ancestor that contains the if, so the climb below has a common root.
            if (!contextNode.Contains(mainIfStatement) && !mainIfStatement.Contains(contextNode))
            {
                while (!contextNode.Contains(mainIfStatement))
                {
                    contextNode = contextNode.Parent;
                }
            }

            // Climbs outward from if to enclosing if while the context still contains it;
            // previosMainStatement ends as the last if inside the context.
            while (mainIfStatement is not null && contextNode.Contains(mainIfStatement))
            {
                previosMainStatement = mainIfStatement;
                mainIfStatement = mainIfStatement.Parent.UpToKind(SyntaxKind.IfStatement) as IfStatementSyntax;
            }

            return previosMainStatement;
        }

        public AnalyzerType AnalyzerType => AnalyzerType.CSharp;

        public string ErrorCode => "V3114";

        public uint Level => 2;

        /// <summary>
        /// CWE-404 is improper resource shutdown or release.
        /// </summary>
        public uint CWEId => 404;

        /// <summary>
        /// The variables currently tracked: added in VisitLocalDeclarationStatement and removed,
        /// after reporting, when their owner block finishes.
        /// </summary>
        private VarTagCollection VarTags { get; set; } = new VarTagCollection();

        /// <summary>
        /// New objects of these types, or of types derived from them, are not tracked. Names are
        /// compared with the created type's full name and with each base type's full name,
        /// case-sensitively under the invariant culture.
        /// </summary>
        private string[] ExceptedTypes = new string[]
        {
                typeof(System.Threading.Tasks.Task).FullName,
                typeof(System.Diagnostics.Process).FullName,
                "System.Windows.Forms.Control",
                "System.Windows.Controls.Control",
                typeof(System.ComponentModel.Component).FullName,
                typeof(System.Threading.CancellationTokenSource).FullName,
                typeof(System.Threading.ManualResetEventSlim).FullName,
                typeof(System.ComponentModel.MarshalByValueComponent).FullName
        };

        /// <summary>
        /// Methods that count as disposing their receiver when they form a using expression, as in
        /// await using (x.ConfigureAwait(false)), where disposing the configured wrapper disposes
        /// x.
        /// </summary>
        private (Type type, string memberName)[] _exceptionalUsingMethods = new (Type type, string memberName)[]
        {
            (typeof(IAsyncDisposable), "ConfigureAwait"),
        };

        /// <summary>
        /// Set while visiting a block that IsInsideUnitTestMarked accepts, and cleared when that
        /// block's visit ends.
        /// </summary>
        public bool Disable { get; set; }

        /// <summary>
        /// Reports each value of the tag still in NewDisposableValue or ReturnedValue at that
        /// value's expression, naming the variable in the verbose text. A tag with Success cleared
        /// produces nothing.
        /// </summary>
        private void ShowError(VarTag tag, AnalysisResults results)
        {

            if (!tag.Success)
            {
                return;
            }

            foreach (var val in tag.Values)
            {
                var state = val.Value.State;

                if (state == VarTarValueState.ReturnedValue || state == VarTarValueState.NewDisposableValue)
                {
                    var message = AnalyzerResources.V3114Message;
                    var verbose = string.Format(
                                AnalyzerResources.V3114VerboseMessage,
                                tag.Declaration.Identifier.Text
                            );

                    // Each offending value gets its own report, so one variable can produce
                    // several.
                    results.AppendError(this, val.Key, message, verbose, null, null, "", new string[] { "SEC-LEAKS" });
                }
            }
        }

        /// <summary>
        /// Marks tracked variables as used when an occurrence inside the given nodes flows into an
        /// invocation, object creation, anonymous object creation or block, and returns true if any
        /// tag reported an update. Example: in Foo(x), the climb from x passes the argument and
        /// argument list to the invocation, so x's newest value becomes UsedValue. In x.Bar(), the
        /// first ancestor is a member access and the climb stops with no change.
        /// </summary>
        private bool ProcessVarUsing(Dictionary<SyntaxNode, (VarTag tag, SyntaxNode contextNode)> varsInfo, params SyntaxNode[] nodes)
        {
            if (nodes is null)
            {
                return false;
            }

            var res = 0;

            foreach (var par in nodes)
            {
                if (par is null)
                {
                    continue;
                }

                foreach (var info in varsInfo.Keys)
                {
                    if (par.Contains(info))
                    {
                        var top = info.Parent;

                        // The climb ends at the first ancestor that IsDeclaration accepts. Each
                        // qualifying ancestor on the way repeats the update, which has no further
                        // effect once the setter has frozen the value.
                        while (top != null && !SyntaxNodeUtils.IsDeclaration(top.Kind()))
                        {
                            if (top.IsKind(SyntaxKind.InvocationExpression)
                                || top.IsKind(SyntaxKind.ObjectCreationExpression)
                                || top.IsKind(SyntaxKind.AnonymousObjectCreationExpression)
                                || top.IsKind(SyntaxKind.Block))
                            {
                                if (varsInfo[info].tag.UpdateStateOfValuesFromContext(VarTarValueState.UsedValue, varsInfo[info].contextNode))
                                {
                                    ++res;
                                }
                            }

                            // A member, conditional or element access, or a using statement, stops
                            // the climb: the variable is then the receiver of an access rather
                            // than a value handed on.
                            if (top is MemberAccessExpressionSyntax
                                || top is ConditionalAccessExpressionSyntax
                                || top is ElementAccessExpressionSyntax
                                || top is UsingStatementSyntax)
                            {
                                break;
                            }

                            top = top.Parent;
                        }
                    }
                }
            }

            return res > 0;
        }

        /// <summary>
        /// Decides whether an expression creates a fresh object: an object creation (implicit new
        /// included), or an invocation whose method annotation says it returns a new value. For ?:,
        /// ?? and ?. the parts are checked recursively, so c ? new A() : y counts as new.
        /// </summary>
        private bool IsNodeANewObject(SemanticModelAdapter model, ExpressionSyntax node)
        {
            if (node is ConditionalExpressionSyntax)
            {
                var conditionalOperator = node as ConditionalExpressionSyntax;
                return IsNodeANewObject(model, conditionalOperator.WhenTrue)
                    || IsNodeANewObject(model, conditionalOperator.WhenFalse);
            }
            else if (node.Kind() == SyntaxKind.CoalesceExpression)
            {
                var coalescing = (BinaryExpressionSyntax)node;
                return IsNodeANewObject(model, coalescing.Left) || IsNodeANewObject(model, coalescing.Right);
            }
            else if (node is ConditionalAccessExpressionSyntax)
            {
                var conditionalAccessExpressionSyntax = node as ConditionalAccessExpressionSyntax;
                return IsNodeANewObject(model, conditionalAccessExpressionSyntax.WhenNotNull);
            }
            else if (node is InvocationExpressionSyntax)
            {
                if (model.GetMethodAnnotation(node as InvocationExpressionSyntax, customValues: true)?.IsReturnsNewValue == true)
                {
                    return true;
                }
            }
            else if (node is BaseObjectCreationExpressionSyntax) { return true; }

            return false;
        }

        /// <summary>
        /// Maps every node under node whose symbol is a tracked variable to its tag and a context
        /// node. The context is the nearest branch-like ancestor in which that occurrence runs,
        /// such as an if body, else clause, catch clause, try block, switch section or arm, while
        /// body, ?: branch, or the right side of ?? or ??=. When none is met, it is the last
        /// ancestor below the enclosing declaration, typically the method body.
        /// </summary>
        private Dictionary<SyntaxNode, (VarTag tag, SyntaxNode contextNode)> ProcessVarsFromNode(SyntaxNode node, SemanticModelAdapter model)
        {
            Dictionary<SyntaxNode, (VarTag tag, SyntaxNode contextNode)> varsInfo = new Dictionary<SyntaxNode, (VarTag tag, SyntaxNode contextNode)>();
            SyntaxNode contextNode = null;
            foreach (var info in VarTags)
            {
                foreach (var desc in node.DescendantNodesAndSelf())
                {
                    var symbol = model.GetSymbol(desc);

                    if (info.Symbol.Equals(symbol))
                    {
                        // Retrieve context in which the variable is used by getting its parent(s)
                        foreach (var ancestor in desc.Ancestors(ascendOutOfTrivia: true))
                        {
                            if (SyntaxNodeUtils.IsDeclaration(ancestor.Kind()))
                            {
                                break;
                            }

                            contextNode = ancestor;
                            // A try is a context boundary unless the occurrence is in its finally
                            // clause, which runs on every path, so the climb goes on past the try.
                            if (ancestor is TryStatementSyntax tryStatementSyntax)
                            {
                                if (tryStatementSyntax.Finally?.Contains(desc) == true)
                                {
                                    continue;
                                }

                                contextNode = tryStatementSyntax.Block;
                                break;
                            }
                            else if (ancestor is CatchClauseSyntax)
                            {
                                break;
                            }

                            // Reaching an if from its then-branch makes the then-statement the
                            // context. Occurrences in the else-branch already stopped at the
                            // ElseClause, and occurrences in the condition keep climbing.
                            if (ancestor is IfStatementSyntax ifStatementSyntax && !ifStatementSyntax.Condition.Contains(desc))
                            {
                                contextNode = ifStatementSyntax.Statement;
                                break;
                            }

                            if (ancestor is ElseClauseSyntax)
                            {
                                break;
                            }

                            // Only the right operand of ?? runs conditionally; an occurrence on
                            // the left keeps climbing.
                            if (ancestor.IsKind(SyntaxKind.CoalesceExpression))
                            {
                                var binaryExpressionSyntax = ancestor as BinaryExpressionSyntax;
                                if (binaryExpressionSyntax != null && !binaryExpressionSyntax.Left.Contains(desc))
                                {
                                    contextNode = binaryExpressionSyntax.Right;
                                    break;
                                }
                            }

                            if (ancestor.IsKind(SyntaxKind.CoalesceAssignmentExpression))
                            {
                                // Filter write
                                var assignmentExpressionSyntax = ancestor as AssignmentExpressionSyntax;
                                if (assignmentExpressionSyntax != null && !assignmentExpressionSyntax.Left.Contains(desc))
                                {
                                    contextNode = assignmentExpressionSyntax.Right;
                                    break;
                                }
                            }

                            // For ?: the branch holding the occurrence becomes the context; an
                            // occurrence in the condition keeps climbing.
                            var conditionalExpressionSyntax = ancestor as ConditionalExpressionSyntax;
                            if (conditionalExpressionSyntax != null && !conditionalExpressionSyntax.Condition.Contains(desc))
                            {
                                if (conditionalExpressionSyntax.WhenTrue.Contains(desc))
                                {
                                    contextNode = conditionalExpressionSyntax.WhenTrue;
                                    break;
                                }

                                if (conditionalExpressionSyntax.WhenFalse.Contains(desc))
                                {
                                    contextNode = conditionalExpressionSyntax.WhenFalse;
                                    break;
                                }

                                break;
                            }

                            // A while body is a context; occurrences in the condition keep
                            // climbing.
                            var whileStatement = ancestor as WhileStatementSyntax;
                            if (whileStatement != null && !whileStatement.Condition.Contains(desc))
                            {
                                contextNode = whileStatement.Statement;
                                break;
                            }


                            // A switch section or switch-expression arm ends the climb with that
                            // section or arm as the context.
                            if (ancestor is SwitchSectionSyntax)
                            {
                                break;
                            }

                            if (ancestor is SwitchExpressionArmSyntax)
                            {
                                break;
                            }
                        }

                        // Keyed by the occurrence node itself, so each mention of a variable gets
                        // its own context.
                        varsInfo.Add(desc, (info, contextNode));
                    }
                }
            }
            return varsInfo;
        }

        /// <summary>
        /// Adds a VarTagValue for a new disposable object assigned to the variable and returns
        /// true. Returns false, adding nothing, when the value isn't a new object, when its type is
        /// in ExceptedTypes or derives from one, or when its type doesn't implement IDisposable.
        /// </summary>
        private bool _isNewUsingValueFromAssigment(SemanticModelAdapter model, VarTag tag, ExpressionSyntax newValNode,
                                                   (VarTag tag, SyntaxNode contextNode) varInfo, SyntaxNode usingBlock)
        {
            if (IsNodeANewObject(model, newValNode))
            {
                var typeSymbol = model.GetTypeSymbol(newValNode);

                if (ExceptedTypes.Any(t =>
                    t.Equals(typeSymbol?.FullName(), StringComparison.InvariantCulture)
                    || (typeSymbol?.GetAllBaseType().Any(y => y.FullName().Equals(t, StringComparison.InvariantCulture)) ?? false)))
                {
                    return false;
                }

                // A value assigned by the expression of a using statement starts as NewUsingValue,
                // which TrackExitOperator skips and ShowError doesn't report.
                var value = new VarTagValue
                {
                    ContextNode = varInfo.contextNode,
                    UsingBlock = usingBlock,
                    State = usingBlock is null
                        ? VarTarValueState.NewDisposableValue
                        : VarTarValueState.NewUsingValue
                };

                // An IDisposable argument anywhere in the expression, as in new
                // StreamReader(stream), makes the value UsedValue, and the setter then ignores the
                // state assignments further below.
                if (newValNode
                        .DescendantNodesAndSelf()
                        .OfType<ArgumentListSyntax>()
                        .Any(x => IsNodeHasDisposableArguments(model, x)))
                {
                    value.State = VarTarValueState.UsedValue;
                }

                // Types that IsFictionalDisposeClass accepts, directly or through a base type, are
                // stored as already disposed, so the value is tracked but not reported.
                if (typeSymbol?.IsSubclassOf(model, typeof(System.IDisposable), true) != true)
                {
                    return false;
                }
                else if (DisposableRulesUtils.IsFictionalDisposeClass(typeSymbol?.FullName())
                            || (typeSymbol?.GetAllBaseType().Any(type => DisposableRulesUtils
                                                                        .IsFictionalDisposeClass(type.FullName())) ?? false))
                {
                    value.State = VarTarValueState.DisposedValue;
                    tag.Values.Add(newValNode, value);
                    return true;
                }

                // When an earlier value lies in a branch exclusive to this one, and this value's
                // context is an else clause or the body of an else-if, a using value is turned
                // into a plain NewDisposableValue.
                if (tag.Values.Any(x => IsNodesInCoupleStatement(newValNode, x.Key)))
                {
                    if (value.ContextNode is ElseClauseSyntax
                        || (value.ContextNode.Parent is IfStatementSyntax && value.ContextNode.Parent.Parent is ElseClauseSyntax))
                    {
                        value.State = VarTarValueState.NewDisposableValue;
                        tag.Values.Add(newValNode, value);
                        return true;
                    }
                }

                tag.Values.Add(newValNode, value);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Handles a declaration initializer or an assignment: it either records the new value in
        /// the variable's tag or marks the variables used on the right side as handed off. It
        /// returns early when the value lies beneath an invocation, when the target isn't tracked,
        /// and for ??= once the variable already has values. It also returns early when passing a
        /// tracked variable into a call or creation on the right updated it, so y = new B(x) marks
        /// x used and records nothing for y.
        /// </summary>
        private void OnAssignmentNewValue(SemanticModelAdapter model, SyntaxNode assigmentNode, ISymbol varSymbol,
                                          SyntaxNode varNode, ExpressionSyntax newValNode, SyntaxNode usingBlock = null)
        {
            if (newValNode is null)
            {
                return;
            }

            // An assignment anywhere beneath an invocation, such as inside an argument, is
            // skipped.
            if (newValNode.Ancestors(ascendOutOfTrivia: true).Any(x => x.IsKind(SyntaxKind.InvocationExpression)))
            {
                return;
            }

            var varsInfo = ProcessVarsFromNode(assigmentNode, model);

            if (ProcessVarUsing(varsInfo, newValNode))
            {
                return;
            }

            if (varSymbol is null)
            {
                return;
            }

            var tag = VarTags.Find(varSymbol);
            if (tag is null)
            {
                return;
            }

            // ??= assigns only when the variable is null, so once it holds a tracked value the
            // right side is not treated as a new value.
            if (tag.Values.Count > 0 && assigmentNode.IsKind(SyntaxKind.CoalesceAssignmentExpression))
            {
                return;
            }

            // Without an explicit using statement, an assignment inside the body of a using that
            // owns an earlier value takes over that using block.
            if (usingBlock is null)
            {
                usingBlock = tag.UpdateUsingValuesReassignedStatus(newValNode);
            }

            // Finds the occurrence that is the assignment target, which for declarations is the
            // declarator itself, to get its context.
            foreach (var varInfo in varsInfo)
            {
                if (varInfo.Key.Contains(varNode))
                {
                    bool isNewUsingValueFromAssigment = _isNewUsingValueFromAssigment(model, tag, newValNode, varInfo.Value, usingBlock);
                    // Nothing more is recorded when the value was added above, when this is the
                    // first value and it isn't new, or when the target is an element access such
                    // as x[i] = y, which doesn't replace x.
                    if (isNewUsingValueFromAssigment
                        || tag.Values.Count == 0
                        || varNode is ElementAccessExpressionSyntax)
                    {
                        break;
                    }

                    // Any other value replaces the variable's content. AnyValue is never reported
                    // and can't change later, while earlier values keep their states, so a new
                    // value left undisposed before this overwrite is still reported.
                    var value = new VarTagValue()
                    {
                        ContextNode = varInfo.Value.contextNode,
                        State = VarTarValueState.AnyValue
                    };
                    tag.Values.Add(newValNode, value);

                    return;
                }
            }
        }

        /// <summary>
        /// Follows a chain such as a = b = c = new X() to its rightmost operand, and sets the out
        /// flag when any intermediate target isn't a tracked variable, for example the field in a =
        /// this.f = new X().
        /// </summary>
        private ExpressionSyntax GetMostRightObject(AssignmentExpressionSyntax node, out bool containsClassFieldInChainAssignment, SemanticModelAdapter model)
        {
            containsClassFieldInChainAssignment = false;
            var expr = node.Right.SkipParenthesize();

            while (expr is AssignmentExpressionSyntax asExpr)
            {
                if (!containsClassFieldInChainAssignment)
                {
                    var leftExpr = asExpr.Left;
                    var symbol = model.GetSymbol(leftExpr);
                    if (VarTags.Find(symbol) is null)
                    {
                        containsClassFieldInChainAssignment = true;
                    }
                }

                expr = asExpr.Right;
            }

            return expr;
        }


        /// <summary>
        /// Removes surrounding parentheses; null in gives null out.
        /// </summary>
        private ExpressionSyntax SkipSubnodes(ExpressionSyntax node)
        {
            if (node is null) { return null; }

            return node.RetrieveExpression(WrappingExpressions.Parenthesize);
        }

        /// <summary>
        /// Applies a return, throw, goto or yield to values assigned before it in the enclosing
        /// block. Tracked values that aren't using values, in each statement up to and including
        /// the one holding the exit, become ReturnedValue for a throw or for a return of no or
        /// non-disposable expression. They become DisposedValue for a return of a disposable or
        /// internal expression, and UsedValue for a goto.
        /// </summary>
        private void TrackExitOperator(SemanticModelAdapter model, VisitInfo visitInfo, SyntaxNode node, TrackExitReason reason)
        {
            // Nested bare blocks collapse to the outermost block in the chain. When the parent
            // isn't a block, as for an if without braces, that parent is scanned instead.
            SyntaxNode block = node.ParentSkippingParenthesized();
            while (block is BlockSyntax && block.Parent is BlockSyntax)
            {
                block = block.Parent as BlockSyntax;
            }

            if (block is null)
            {
                return;
            }

            var varsInfo = ProcessVarsFromNode(node, model);

            // For return Wrap(x) and similar hand-offs, processing ends once ProcessVarUsing has
            // marked the variable used.
            if (reason == TrackExitReason.Return && ProcessVarUsing(varsInfo, node))
            {
                return;
            }

            // Exits within a catch clause (except throws), or anywhere within the main block of a
            // try statement, are not tracked.
            if (block.AncestorsAndSelf(ascendOutOfTrivia: true).Any(x => (reason != TrackExitReason.Throw && x.IsKind(SyntaxKind.CatchClause))
                                                                   || (x.IsKind(SyntaxKind.Block) &&
                                                                       x.ParentSkippingParenthesized().IsKind(SyntaxKind.TryStatement))))
            {
                return;
            }

            foreach (var child in block.ChildNodes())
            {
                foreach (var var in VarTags)
                {
                    foreach (var value in var.Values)
                    {
                        // Through the setter, these states take effect only on values still
                        // NewDisposableValue, since using values are excluded here.
                        if (child.Contains(value.Key) && value.Value.State != VarTarValueState.NewUsingValue)
                        {
                            if (reason == TrackExitReason.Return)
                            {
                                // For a yield statement the cast gives null, so the values in
                                // these statements become ReturnedValue.
                                var expression = (node as ReturnStatementSyntax)?.Expression;
                                if (expression is null || !IsNodeReturnDisposableOrInternal(model, expression))
                                {
                                    value.Value.State = VarTarValueState.ReturnedValue;
                                }
                                else
                                {
                                    value.Value.State = VarTarValueState.DisposedValue;
                                }
                            }
                            else if (reason == TrackExitReason.Throw)
                            {
                                // ShowError reports ReturnedValue, so a new value still live at a
                                // throw is reported.
                                value.Value.State = VarTarValueState.ReturnedValue;
                            }
                            else if (reason == TrackExitReason.Goto)
                            {
                                // A goto counts as a use, so values before it are not reported.
                                value.Value.State = VarTarValueState.UsedValue;
                            }
                        }
                    }
                }

                // Scanning stops at the exit statement. When the exit is nested inside a child
                // statement, that child has just been scanned and the method returns.
                if (child == node)
                {
                    break;
                }
                else if (child.Contains(node))
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Tells whether first and second lie in mutually exclusive parts of a statement enclosing
        /// first: the then and else branches of an if, two sections of a switch, or two parts among
        /// a try block and its catch clauses. Example: x = new A() in the try block and x = new B()
        /// in a catch gives true; both in the same try block gives false.
        /// </summary>
        private bool IsNodesInCoupleStatement(SyntaxNode first, SyntaxNode second)
        {
            bool isInCoupleStatement = false;
            foreach (var node in first.Ancestors(ascendOutOfTrivia: true))
            {
                if (node is IfStatementSyntax)
                {
                    var ifStatement = (IfStatementSyntax)node;
                    isInCoupleStatement = isInCoupleStatement
                                          || (ifStatement.Statement?.Contains(first) == true
                                              && ifStatement.Else?.Contains(second) == true);
                    isInCoupleStatement = isInCoupleStatement
                                          || (ifStatement.Else?.Contains(first) == true
                                              && ifStatement.Statement?.Contains(second) == true);
                }
                else if (node is SwitchStatementSyntax)
                {
                    var ifStatement = node as SwitchStatementSyntax;
                    if (ifStatement?.Sections != null)
                    {
                        var firstInSection = false;
                        var secondInSection = false;

                        // Each flag needs a section holding one node but not the other; both flags
                        // set means the nodes are in different sections.
                        foreach (var section in ifStatement.Sections)
                        {
                            firstInSection = firstInSection || (section.Contains(first) && !section.Contains(second));
                            secondInSection = secondInSection || (section.Contains(second) && !section.Contains(first));
                        }
                        isInCoupleStatement = isInCoupleStatement || (firstInSection && secondInSection);
                    }
                }
                else if (node is TryStatementSyntax)
                {
                    var tryStatement = node as TryStatementSyntax;
                    if (tryStatement?.Catches != null)
                    {
                        List<SyntaxNode> tryParts = new List<SyntaxNode>() { tryStatement.Block };
                        tryParts.AddRange(tryStatement.Catches);

                        var firstInBlock = false;
                        var secondInBlock = false;

                        foreach (var part in tryParts)
                        {
                            firstInBlock = firstInBlock || (part.Contains(first) && !part.Contains(second));
                            secondInBlock = secondInBlock || (part.Contains(second) && !part.Contains(first));
                        }
                        isInCoupleStatement = isInCoupleStatement || (firstInBlock && secondInBlock);
                    }
                }
            }

            return isInCoupleStatement;
        }

        /// <summary>
        /// Tells whether an expression's result is disposable or internal and flows on into an
        /// argument, assignment, initializer or return. The first such ancestor decides; a member
        /// access ancestor (the result is dereferenced further) or a block reached first gives
        /// false, and with neither the result's type decides. For a member access that is itself
        /// invoked, the type of the invocation result is used.
        /// </summary>
        private bool IsNodeReturnDisposableOrInternal(SemanticModelAdapter model, SyntaxNode node)
        {
            if (node is null) { return false; }

            ITypeSymbol typeSymbol = (node is MemberAccessExpressionSyntax && node.Parent is InvocationExpressionSyntax)
                                     ? model.GetTypeSymbol(node.Parent)
                                     : model.GetTypeSymbol(node);

            if (typeSymbol is null) { return false; }

            foreach (var ancestor in node.Ancestors(ascendOutOfTrivia: true))
            {
                if (ancestor is MemberAccessExpressionSyntax)
                {
                    return false;
                }

                if (ancestor is ArgumentSyntax
                    || ancestor is BaseArgumentListSyntax
                    || ancestor is AssignmentExpressionSyntax
                    || ancestor is EqualsValueClauseSyntax
                    || ancestor is ReturnStatementSyntax)
                {
                    if (typeSymbol.IsReferenceType)
                    {
                        // An invoked, reference-typed result also counts when the method is
                        // annotated as returning internal data, or when its returns resolve to the
                        // This or Field kind; otherwise the IDisposable check below decides.
                        if (node is InvocationExpressionSyntax invokeExpressionSyntax)
                        {
                            // if disposing returner
                            if (model.CheckMethodAnnotation(invokeExpressionSyntax, (annotaion) => annotaion.IsReturnsInternal))
                            {
                                return true;
                            }

                            // if e.g. "this.collection"
                            if (SyntaxNodeUtils.GetVariableValueInfosFromReturns(model, invokeExpressionSyntax).Any(info => info.IsKind(VariableKind.This | VariableKind.Field)))
                            {
                                return true;
                            }

                        }

                    }
                    return typeSymbol.IsSubclassOf(model, typeof(System.IDisposable), true);
                }
                else if (ancestor is BlockSyntax)
                {
                    return false;
                }
            }

            return typeSymbol.IsSubclassOf(model, typeof(System.IDisposable), true);
        }

        /// <summary>
        /// True when any argument's static type implements IDisposable; callers use it to treat a
        /// call or creation as taking over a disposable argument.
        /// </summary>
        private bool IsNodeHasDisposableArguments(SemanticModelAdapter model, BaseArgumentListSyntax args)
        {
            if (args is null) { return false; }

            foreach (var arg in args.Arguments)
            {
                if (model.GetTypeSymbol(arg.Expression).IsSubclassOf(model, typeof(System.IDisposable), true))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Clears Success on every tag whose variable is mentioned anywhere under baseNode; Success
        /// is not set back, so these variables are never reported.
        /// </summary>
        private void CheckForIgnoreInNode(SemanticModelAdapter model, SyntaxNode baseNode)
        {
            if (VarTags.Count == 0)
            {
                return;
            }

            foreach (var node in baseNode.DescendantNodesAndSelf())
            {
                var symbol = model.GetSymbol(node);
                if (symbol is null)
                    continue;
                foreach (var tag in VarTags)
                {
                    if (tag.Symbol.EqualsSymbol(symbol))
                    {
                        tag.Success = false; // Ignore
                    }
                }
            }
        }


        /// <summary>
        /// Tracked variables passed as arguments are marked used first. Then the receiver at the
        /// left of the member-access chain is resolved, and if it is tracked, its newest values are
        /// marked used when the call returns a Task or a subtype, returns a disposable or internal
        /// result that flows on, or is a source-defined method given a disposable argument.
        /// Otherwise, when the method's annotation says it disposes, they are marked disposed.
        /// </summary>
        public void VisitInvocationExpression(SemanticModelAdapter model, VisitInfo visitInfo, InvocationExpressionSyntax node, AnalysisResults results)
        {
            Dictionary<SyntaxNode, (VarTag tag, SyntaxNode contextNode)> varsInfo = ProcessVarsFromNode(node, model);
            // With no argument list the array is null, and ProcessVarUsing returns false.
            ProcessVarUsing(varsInfo, node.ArgumentList?.Arguments.ToArray());

            var exp = SkipSubnodes(node.Expression?.GetExpression());

            if (exp is null) { return; }

            varsInfo = ProcessVarsFromNode(exp, model);

            // Repeatedly replaces a member access, seen through casts, as-casts, element accesses
            // and parentheses, with its receiver, leaving the leftmost receiver of the chain.
            while (exp.RetrieveExpression(WrappingExpressions.Cast
                                          | WrappingExpressions.CastAs
                                          | WrappingExpressions.ElementAccess
                                          | WrappingExpressions.Parenthesize) is MemberAccessExpressionSyntax memberAccess)
            {
                exp = memberAccess.GetExpression();
            }

            // Takes the first tracked occurrence containing that receiver; when there is none, the
            // default tuple has a null tag and the call is ignored.
            var varInfo = varsInfo.FirstOrDefault(kvp => kvp.Key.Contains(exp)).Value;
            if (varInfo.tag is null) { return; }

            // b = new ...; b.ToString();
            if (model.GetSymbol(node) is not IMethodSymbol method) { return; }

            string taskName = typeof(System.Threading.Tasks.Task).FullName;
            // Task-returning calls on the receiver count as uses rather than as leaks.
            var bInterfaces = (method.ReturnType?.FullName().Equals(taskName, StringComparison.InvariantCulture) == true)
                || (method.ReturnType?.GetAllBaseType().Any(y => y.FullName().Equals(taskName, StringComparison.InvariantCulture)) ?? false);

            if (((  method.DeclaringSyntaxReferences.Length > 0
                 && IsNodeHasDisposableArguments(model, node.ArgumentList))
                 || IsNodeReturnDisposableOrInternal(model, node))
                 || bInterfaces)
            {
                varInfo.tag.UpdateStateOfValuesFromContext(VarTarValueState.UsedValue, varInfo.contextNode);
                return;
            }

            // b = new ... ; a.Dispose()
            var annotation = model.GetMethodAnnotation(node, customValues: true);
            // Continues only when an annotation exists and its Disposing flag isn't false.
            if (annotation is null || annotation.Disposing == false)
            {
                return;
            }

            // A dispose call inside a catch clause that doesn't also contain the newest value (or
            // the declaration, if there is no value yet) runs only on an exception, so it doesn't
            // count as disposing a value created outside it.
            if (((SyntaxNode)node).AncestorsAndSelf(ascendOutOfTrivia: true).Any(x => x.IsKind(SyntaxKind.CatchClause)
                                                                && !(varInfo.tag.Values.Any()
                                                                    ? x.Contains(varInfo.tag.Values.Last().Key)
                                                                    : x.Contains(varInfo.tag.Declaration))))
            {
                return;
            }

            varInfo.tag.UpdateStateOfValuesFromContext(VarTarValueState.DisposedValue, varInfo.contextNode);
        }

        /// <summary>
        /// For a block that IsInsideUnitTestMarked accepts, the rule stays disabled until the
        /// block's visit ends. Otherwise, a handler is attached that reports and removes every tag
        /// whose Owner is the finished block given in the event.
        /// </summary>
        public void VisitBlock(SemanticModelAdapter model, VisitInfo visitInfo, BlockSyntax node, AnalysisResults results)
        {
            if (node.IsInsideUnitTestMarked(model))
            {
                Disable = true;

                visitInfo.AfterNodeVisit += delegate (object sender, AfterBlockVisitEventArgs e)
                {
                    Disable = false;
                };
            }
            else
            {
                visitInfo.AfterNodeVisit += delegate (object sender, AfterBlockVisitEventArgs e)
                {
                    VarTags.RemoveAll(x =>
                    {
                        if (x.Owner == e.Node)
                        {
                            ShowError(x, e.Results);
                            return true;
                        }
                        return false;
                    });
                };
            }
        }

        public void VisitLocalDeclarationStatement(SemanticModelAdapter model, VisitInfo visitInfo, LocalDeclarationStatementSyntax node, AnalysisResults results)
        {
            // A set UsingKeyword marks a using declaration (using var x = ...), whose object C#
            // disposes at the end of its scope.
            if (node?.Declaration?.Variables == null || node.Declaration.Type == null || node.UsingKeyword.IsKind(SyntaxKind.UsingKeyword))
            {
                return;
            }

            // Value types aren't tracked; an unresolved type also stops here, because the
            // null-conditional check gives null, not true.
            if (model.GetTypeSymbol(node.Declaration.Type)?.IsReferenceType != true)
            {
                return;
            }

            foreach (var varDec in node.Declaration.Variables)
            {
                var symbol = model.GetSymbol(varDec);
                if (varDec is null || symbol is null) { continue; }

                // Tracking starts even without an initializer, so later assignments can attach
                // values; a symbol already tracked keeps its existing tag.
                VarTags.Add(varDec, symbol);

                // A declarator without an initializer passes null, which OnAssignmentNewValue
                // ignores.
                OnAssignmentNewValue(model, assigmentNode: varDec, varSymbol: symbol, varNode: varDec, SkipSubnodes(varDec.Initializer?.Value));
            }
        }

        /// <summary>
        /// Inner links of an assignment chain, and chains through untracked targets, record a
        /// UsedValue for their target. Other assignments go to OnAssignmentNewValue, with the using
        /// body attached when the assignment is the expression of a using statement.
        /// </summary>
        public void VisitAssignmentExpression(SemanticModelAdapter model, VisitInfo visitInfo, AssignmentExpressionSyntax assignment, AnalysisResults results)
        {
            // Adds a UsedValue entry keyed by node to the tag of each occurrence under node whose
            // symbol matches nodeSymbol.
            void SetUsedState(ExpressionSyntax node, ISymbol nodeSymbol, SemanticModelAdapter g)
            {
                if (nodeSymbol is null) { return; }

                var varsInfo = ProcessVarsFromNode(node, g);

                // Update states of value
                foreach (var varInfo in varsInfo)
                {
                    if (varInfo.Value.tag.Symbol.Equals(nodeSymbol))
                    {
                        var value = new VarTagValue()
                        {
                            ContextNode = varInfo.Value.contextNode,
                            State = VarTarValueState.UsedValue
                        };
                        varInfo.Value.tag.Values.Add(node, value);
                    }
                }
            }

            SyntaxNode usingBlock = null;
            if (assignment.ParentSkippingParenthesized() is UsingStatementSyntax)
            {
                var usingStatement = (UsingStatementSyntax)assignment.ParentSkippingParenthesized();
                usingBlock = usingStatement.Statement;
            }

            var left = SkipSubnodes(assignment.Left);
            if (left is null) { return; }

            var symbol = model.GetSymbol(left);
            // In a = b = new X(), the inner b = new X() lands here: b gets a UsedValue, and the
            // new object is attributed to the outermost target a.
            if (assignment.ParentSkippingParenthesized() is AssignmentExpressionSyntax)
            {
                SetUsedState(left, symbol, model);
                return;
            }

            ExpressionSyntax newValNode = GetMostRightObject(assignment, out bool containsClassFieldInChainAssignment, model);
            // A chain that stores the object in a field or another untracked target hands it off,
            // so the outer variable only gets a UsedValue.
            if (containsClassFieldInChainAssignment)
            {
                SetUsedState(left, symbol, model);
                return;
            }

            OnAssignmentNewValue(model, assigmentNode: assignment, varSymbol: symbol, varNode: left, newValNode, usingBlock);
        }

        public void VisitReturnStatement(SemanticModelAdapter model, VisitInfo visitInfo, ReturnStatementSyntax node, AnalysisResults results)
        {
            TrackExitOperator(model, visitInfo, node, TrackExitReason.Return);
        }

        public void VisitThrowStatement(SemanticModelAdapter model, VisitInfo visitInfo, ThrowStatementSyntax node, AnalysisResults results)
        {
            TrackExitOperator(model, visitInfo, node, TrackExitReason.Throw);
        }

        public void VisitGotoStatement(SemanticModelAdapter model, VisitInfo visitInfo, GotoStatementSyntax node, AnalysisResults results)
        {
            TrackExitOperator(model, visitInfo, node, TrackExitReason.Goto);
        }

        /// <summary>
        /// yield return and yield break both go through the Return path, where the yielded
        /// expression isn't inspected.
        /// </summary>
        public void VisitYieldStatement(SemanticModelAdapter model, VisitInfo visitInfo, YieldStatementSyntax node, AnalysisResults results)
        {
            TrackExitOperator(model, visitInfo, node, TrackExitReason.Return);
        }

        /// <summary>
        /// A using statement with a declaration stops reporting of any tracked variable mentioned
        /// in it. With an expression, a ConfigureAwait call on an IAsyncDisposable disposes all of
        /// the receiver's values, and a tracked variable used directly as the expression has its
        /// newest value, or newest per if branch, marked disposed.
        /// </summary>
        public void VisitUsingStatement(SemanticModelAdapter model, VisitInfo visitInfo, UsingStatementSyntax node, AnalysisResults results)
        {
            // Runs the same if-chain walk as DisposeValuesFromContext, applied to the tag's newest
            // value, with the using statement's parent as the context and DisposedValue as the
            // state.
            void SetDisposeState(VarTag x)
            {
                var mainIfStatement = TryGetMainIfStatementFromExpression(x.Values.Last().Key, node.Parent, out bool isElseDisposeWithoutAssignment);
                if (isElseDisposeWithoutAssignment)
                {
                    return;
                }
                else if (mainIfStatement is null)
                {
                    x.Values.Last().Value.State = VarTarValueState.DisposedValue;
                }
                else
                {
                    var mainStatements = new List<IfStatementSyntax>() { mainIfStatement };
                    while (mainStatements.Any())
                    {
                        bool elseStatementHadUpdatedValue = false;
                        bool updatedValues = false;
                        foreach (var value in x.Values.Keys.Reverse())
                        {
                            var mainIf = value.UpTo<IfStatementSyntax>();
                            if (!elseStatementHadUpdatedValue && mainStatements.First().Statement?.Contains(value) == true)
                            {
                                if (mainStatements.First() == mainIf)
                                {
                                    x.Values[value].State = VarTarValueState.DisposedValue;
                                    elseStatementHadUpdatedValue = true;
                                    continue;
                                }
                                else
                                {
                                    mainStatements.Add(TryGetMainIfStatementFromExpression(value, mainStatements.First().Statement, out _));
                                    elseStatementHadUpdatedValue = true;
                                    continue;
                                }
                            }

                            if (!updatedValues && mainStatements.First().Else?.Contains(value) == true)
                            {
                                if (mainStatements.First() == mainIf)
                                {
                                    x.Values[value].State = VarTarValueState.DisposedValue;
                                    updatedValues = true;
                                }
                                else
                                {
                                    mainStatements.Add(TryGetMainIfStatementFromExpression(value, mainStatements.First().Else, out _));
                                    updatedValues = true;
                                    continue;
                                }
                            }

                            if (elseStatementHadUpdatedValue && updatedValues)
                            {
                                break;
                            }
                        }

                        mainStatements.RemoveAt(0);
                    }
                }
            
            }

            if (node.Declaration?.SkipParenthesize() is not null)
            {
                foreach (var dec in node.Declaration.Variables)
                {
                    foreach (var desc in dec.DescendantNodesAndSelf())
                    {
                        var var = VarTags.Find(model.GetSymbol(desc));
                        if (var != null)
                        {
                            var.Success = false; // Ignore
                        }
                    }
                }
            }
            else
            {
                var exp = node.Expression.SkipParenthesize();

                // using (assignment.Dispose())
                if (exp is InvocationExpressionSyntax invExp)
                {
                    // The receiver of ConfigureAwait is looked up, and every value it holds, not
                    // just the newest, becomes DisposedValue.
                    if (SyntaxNodeUtils.IsCalleeMethodAnyOf(invExp, model, _exceptionalUsingMethods) == true)
                    {
                        var memberAccessExpr = (invExp.Expression as MemberAccessExpressionSyntax)?.Expression;
                        var varSymbol = model.GetSymbol(memberAccessExpr);
                        if (varSymbol != null)
                        {
                            var variable = VarTags.Find(varSymbol);
                            if (variable != null)
                            {
                                foreach (var val in variable.Values)
                                {
                                    val.Value.State = VarTarValueState.DisposedValue;
                                }
                            }
                        }
                    }
                }

                // The loop breaks after its first element, which is exp itself, so a tracked
                // variable is matched only when it is the whole using expression.
                foreach (var desc in exp.DescendantNodesAndSelf())
                {
                    var symbol = model.GetSymbol(desc);

                    // SetDisposeState reads Values.Last(), so tags without values are left out.
                    VarTags.ForEach(x =>
                    {
                        if (x.Values.Any() && x.Symbol.EqualsSymbol(symbol))
                        {
                            SetDisposeState(x);
                        }
                    });
                    break;
                }
            }
        }

        /// <summary>
        /// When x.P has a disposable or internal result that flows on, the newest value of each
        /// tracked variable among the expressions GetAllExpressions yields for the chain is marked
        /// used.
        /// </summary>
        public void VisitMemberAccessExpression(SemanticModelAdapter model, VisitInfo visitInfo, MemberAccessExpressionSyntax node, AnalysisResults results)
        {
            if (!IsNodeReturnDisposableOrInternal(model, node))
            {
                return;
            }

            var vars = node.GetAllExpressions(WrappingExpressions.None, AllExpressionsOptions.ReturnFirstElement).Select(x => VarTags.Find(model.GetSymbol(x))).Where(x => x != null).ToArray();
            foreach (var x in vars)
            {
                if (x.Values.Any())
                {
                    x.Values.Last().Value.State = VarTarValueState.UsedValue;
                }
            }
        }

        /// <summary>
        /// x[i] counts as a use of x's newest value when the indexer is source-defined and takes a
        /// disposable argument, or when its result is disposable or internal and flows on.
        /// </summary>
        public void VisitElementAccessExpression(SemanticModelAdapter model, VisitInfo visitInfo, ElementAccessExpressionSyntax node, AnalysisResults results)
        {
            if (node.Expression is null || VarTags.Find(model.GetSymbol(node.Expression)) is not VarTag tag)
            {
                return;
            }

            if ((model.GetSymbol(node)?.DeclaringSyntaxReferences.Length > 0 && IsNodeHasDisposableArguments(model, node.ArgumentList))
                || IsNodeReturnDisposableOrInternal(model, node))
            {
                if (tag.Values.Any())
                {
                    tag.Values.Last().Value.State = VarTarValueState.UsedValue;
                }
                return;
            }
        }

        /// <summary>
        /// x?.M marks x's newest value used when the part after ?. yields a disposable or internal
        /// result that flows on.
        /// </summary>
        public void VisitConditionalAccessExpression(SemanticModelAdapter model,
                                                     VisitInfo visitInfo,
                                                     ConditionalAccessExpressionSyntax node,
                                                     AnalysisResults results)
        {
            VarTag tag = null;
            if (node.Expression is null || ((tag = VarTags.Find(model.GetSymbol(node.Expression))) is null
                                            || !IsNodeReturnDisposableOrInternal(model, node.WhenNotNull)))
            {
                return;
            }

            if (tag.Values.Any())
            {
                tag.Values.Last().Value.State = VarTarValueState.UsedValue;
            }
        }

        /// <summary>
        /// Capturing a tracked variable in a lambda stops it from being reported.
        /// </summary>
        public void VisitSimpleLambdaExpression(SemanticModelAdapter model, VisitInfo visitInfo, SimpleLambdaExpressionSyntax node, AnalysisResults results)
        {
            CheckForIgnoreInNode(model, node);
        }

        public void VisitParenthesizedLambdaExpression(SemanticModelAdapter model, VisitInfo visitInfo, ParenthesizedLambdaExpressionSyntax node, AnalysisResults results)
        {
            CheckForIgnoreInNode(model, node);
        }

        public void VisitAnonymousMethodExpression(SemanticModelAdapter model, VisitInfo visitInfo, AnonymousMethodExpressionSyntax node, AnalysisResults results)
        {
            CheckForIgnoreInNode(model, node);
        }

        /// <summary>
        /// Passing a tracked variable to a constructor marks its newest value used; with no
        /// argument list, args is null and nothing happens.
        /// </summary>
        public void VisitObjectCreationExpression(SemanticModelAdapter model,
                                                  VisitInfo visitInfo,
                                                  ObjectCreationExpressionSyntax node,
                                                  AnalysisResults results)
        {
            ArgumentListSyntax arguments = node.ArgumentList;
            // Track new Test(a, result)
            var args = node.ArgumentList?.Arguments.Select(x => x.Expression);
            ProcessVarsUsingAsArgs(arguments, args, model);
        }

        /// <summary>
        /// Members of an anonymous object initializer, as in new { Res = x }, count as hand-offs of
        /// the variables they mention.
        /// </summary>
        public void VisitAnonymousObjectCreationExpression(SemanticModelAdapter model,
                                                           VisitInfo visitInfo,
                                                           AnonymousObjectCreationExpressionSyntax node,
                                                           AnalysisResults results)
        {
            ProcessVarsUsingAsArgs(node, node.Initializers.Select(n => n.Expression), model);
        }

        /// <summary>
        /// Finds tracked occurrences under node and lets ProcessVarUsing check them against each
        /// argument expression; the climb from an occurrence reaches the creation node and marks
        /// the value used.
        /// </summary>
        private void ProcessVarsUsingAsArgs(SyntaxNode node, IEnumerable<ExpressionSyntax> args, SemanticModelAdapter model)
        {
            if (args != null)
            {
                var nodesFromVars = ProcessVarsFromNode(node, model);
                ProcessVarUsing(nodesFromVars, args.ToArray());
            }
        }

        /// <summary>
        /// Casting a tracked variable, as in (Stream)x, marks its newest value used; nested casts,
        /// as-casts and parentheses are looked through first.
        /// </summary>
        public void VisitCastExpression(SemanticModelAdapter model, VisitInfo visitInfo, CastExpressionSyntax node, AnalysisResults results)
        {
            ISymbol symbol = null;
            var exp = node.Expression?.RetrieveExpression(WrappingExpressions.Cast
                                                           | WrappingExpressions.CastAs
                                                           | WrappingExpressions.Parenthesize);
            if (exp != null && (symbol = model.GetSymbol(exp)) != null)
            {
                foreach (var tag in VarTags)
                {
                    if (symbol.EqualsSymbol(tag.Symbol) && tag.Values.Any())
                    {
                        tag.Values.Last().Value.State = VarTarValueState.UsedValue;
                    }
                }
            }
        }
    }
}
