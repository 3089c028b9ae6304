/*
 * Tracks abstract values of local variables and records optimization events while a walker visits
 * C# syntax, through paired Before/After hooks that the walker calls for declarators, conditional
 * expressions, conditional accesses, arrow clauses and assignments. Declarators seed boolean,
 * integer, string and reference values in the container that VirtualValuesFinder returns, and add
 * contracts, origins and relation annotations to them. Events such as boxing and string
 * concatenation go through AppendEvent. It drops events in rarely executed code and events at
 * unreachable nodes, and it caps how many events of each type are kept. Before hooks push
 * frequency calculators and rare-code contexts, and the matching After hooks pop or remove them,
 * so each pair must bracket the same node.
 */
using System.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Annotations;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Core.Utils;

namespace BelraVex.ObmeRix.Core.VirtualValues
{
    public partial class VirtualValuesProcessor
    {
        /// <summary>
        /// Per-type cap checked in AppendEvent: once TrackedEvents holds more than this many events
        /// of one runtime type, new events of that type are dropped.
        /// </summary>
        public const int MaxEventsForEachType = 5;
        private SemanticModelAdapter Model { get; }
        public VisitInfoContainer VisitInfoContainer { get; }

        public VirtualValuesFinder VirtualValuesFinder { get; }
        /// <summary>
        /// Filled only through AppendEvent. Being a HashSet, an event equal to one already tracked
        /// is not added twice.
        /// </summary>
        public HashSet<IEvent> TrackedEvents { get; private set; } = new();

        /// <summary>
        /// When false, declarators and assignments inside a for-statement declaration are skipped
        /// by the hooks that check it.
        /// </summary>
        private bool ProcessForDeclaration { get; }

        private CSharpRulesWalker Walker { get; }

        /// <summary>
        /// Backing stack for EventFrequencyCalculators. Use the wrapper property so Peek never sees
        /// an empty stack.
        /// </summary>
        private Stack<InterproceduralEventFrequencyCalculator> _eventFrequencyCalculators { get; } = new();
        /// <summary>
        /// Lazily seeds one calculator whenever the stack is empty, so Peek in the hooks never
        /// throws. This also holds after an arrow clause pops the last one.
        /// </summary>
        private Stack<InterproceduralEventFrequencyCalculator> EventFrequencyCalculators
        {
            get
            {
                if (_eventFrequencyCalculators.Count == 0)
                {
                    _eventFrequencyCalculators.Push(new InterproceduralEventFrequencyCalculator());
                }
                return _eventFrequencyCalculators;
            }
        }

        /// <summary>
        /// The constructor can push lists supplied by another processor here. The list object
        /// itself is pushed, so entries added through this stack are visible to that caller.
        /// </summary>
        private Stack<List<VirtualValuesContainer>> BreakContainers { get; } = new();
        private Stack<List<VirtualValuesContainer>> ContinueContainers { get; } = new();
        private List<ExpressionSyntax> AssignedLoopVariables { get; } = new();
        private List<StatementSyntax> ProcessedLoopStatements { get; set; } = new();
        private Stack<AssignedValToConditionRelationData> AssignedValToConditionRelationInfo { get; } = new();

        /// <summary>
        /// Holds the nodes marked as RarelyExecutedCode. Events whose site lies inside such a node
        /// are dropped by AppendEvent.
        /// </summary>
        public ContextManager _contextManager = new();

        /// <summary>
        /// The optional lists let one processor inherit loop state from another. Assigned loop
        /// variables are copied into this processor's own list. The break and continue lists are
        /// pushed by reference. The processed-statements list replaces the default one, so both
        /// processors share it.
        /// </summary>
        public VirtualValuesProcessor(SemanticModelAdapter model,
                                      VisitInfoContainer visitInfoContainer,
                                      bool processForDeclaration,
                                      CSharpRulesWalker walker,
                                      List<ExpressionSyntax>? assignedLoopVariables = null,
                                      List<VirtualValuesContainer>? breakContainers = null,
                                      List<VirtualValuesContainer>? continueContainers = null,
                                      List<StatementSyntax>? processedLoopStatements = null)
        {
            Model = model;
            Walker = walker;
            VisitInfoContainer = visitInfoContainer;
            // The finder is given the walker's timeout and cancellation token, so container
            // lookups stop when the walk is cancelled.
            VirtualValuesFinder = new VirtualValuesFinder(model, visitInfoContainer, Walker.TimeoutAndGlobalCancellationToken);
            ProcessForDeclaration = processForDeclaration;

            if (assignedLoopVariables != null)
            {
                AssignedLoopVariables.AddRange(assignedLoopVariables);
            }
            if (breakContainers != null)
            {
                BreakContainers.Push(breakContainers);
            }
            if (continueContainers != null)
            {
                ContinueContainers.Push(continueContainers);
            }
            if (processedLoopStatements != null)
            {
                ProcessedLoopStatements = processedLoopStatements;
            }
        }

        public void AfterProcessTupleExpression(TupleExpressionSyntax tupleExpression)
        {
            var container = VirtualValuesFinder.GetVirtualValuesContainer(tupleExpression);
            VirtualValuesCountHelper.AppendRefTransferAnnotationIfCollection(Model, tupleExpression, container);
        }

        /// <summary>
        /// Seeds the virtual value of a newly declared local. The type checks are separate ifs, not
        /// else-ifs, so a type that passes several of them is seeded in each matching branch.
        /// Non-locals, and symbols with no type, leave nothing behind.
        /// </summary>
        public void BeforeProcessVariableDeclarator(VariableDeclaratorSyntax declarator)
        {
            if (!ProcessForDeclaration && declarator.IsInsideForDeclaration())
            {
                return;
            }

            var symbol = Model.GetSymbol(declarator) as ILocalSymbol;

            if (symbol == null || symbol.Type == null)
            {
                return;
            }

            var symbolType = symbol.Type.GetSpecialType();

            var equalsValue = declarator.Initializer;
            var container = VirtualValuesFinder.GetVirtualValuesContainer(declarator);
            VirtualValuesCountHelper.AppendRefTransferAnnotationIfCollection(Model, declarator, container);
            // A ref local such as ref int x = ref arr[0] is analysed through its referenced
            // expression arr[0], not the ref wrapper.
            var initExpression = equalsValue?.Value is RefExpressionSyntax refExpressionSyntax ? refExpressionSyntax.Expression : equalsValue?.Value;

            if (symbolType == SpecialType.System_Boolean)
            {
                var virtualValue = VirtualValuesUtils.GetOrCreateBooleanVirtualValue(Model, container, declarator);

                if (equalsValue != null)
                {
                    var booleanVirtualValuesEvaluator =
                        new BooleanVirtualValuesEvaluator(Model, initExpression,
                                                           container,
                                                           true,
                                                           true,
                                                           Walker.TimeoutAndGlobalCancellationToken);
                    // When the initializer folds to a constant, that constant is stored with an
                    // explicit contract. Otherwise the value falls back to its default, unknown
                    // state.
                    var evaluatedValue = booleanVirtualValuesEvaluator.Evaluate();

                    if (evaluatedValue.HasValue)
                    {
                        virtualValue.SetConstant(evaluatedValue.Value, contractType: ContractType.Explicit);
                    }
                    else
                    {
                        virtualValue.ResetToDefault();
                    }

                    // Assigned means the initializer is not a compile-time constant: bool b = true
                    // gives false, bool b = Check() gives true. The null-forgiving operator holds
                    // because Roslyn always gives an initializer a value.
                    virtualValue.Assigned = Model.GetConstantValue(initExpression!).HasValue == false;
                    virtualValue.SetContract(declarator, ContractType.Explicit);
                }
                else
                {
                    // An uninitialized bool is modelled as the constant false and marked not
                    // assigned.
                    virtualValue.SetConstant(false, contractType: ContractType.Explicit);
                    virtualValue.Assigned = false;
                    virtualValue.SetContract(declarator, ContractType.Explicit);
                }

                if (declarator.Initializer != null)
                {
                    // Runs only with an initializer, so relations are derived from initExpression
                    // and never from the missing-initializer default.
                    UpdateRelationsForBooleanValue(virtualValue, initExpression!, container, declarator);
                }
            }

            if (symbolType.IsIntegerType())
            {
                var integerVirtualValue = VirtualValuesUtils.GetOrCreateIntegerVirtualValue(Model, container, declarator);

                if (equalsValue != null)
                {
                    // The initializer's integer value is computed in the same container and
                    // copied, so the declarator starts with the initializer's range and
                    // annotations.
                    var initValue = VirtualValuesUtils.GetIntegerVirtualValue(Model, container, initExpression!, true, Walker.TimeoutAndGlobalCancellationToken, true, true, true);
                    integerVirtualValue.CopyFrom(initValue);
                    integerVirtualValue.Assigned = Model.GetConstantValue(initExpression!).HasValue == false;
                    integerVirtualValue.SetContract(declarator, ContractType.Explicit);

                    // byte.MinValue is 0 here. A ComparedToZero annotation is kept only if 0 is
                    // still a possible value: int n = 5 gives the range [5,5], so the annotation
                    // is removed.
                    if (integerVirtualValue.ContainsAnnotation(UtilizationEventType.ComparedToZero)
                        && !integerVirtualValue.IsInRange(byte.MinValue))
                    {
                        integerVirtualValue.RemoveAnnotations(UtilizationEventType.ComparedToZero);
                    }

                    // The predicate only decides which nodes are descended into. Descent continues
                    // only through binary, prefix and postfix nodes, after stripping parentheses,
                    // casts and as. For x + f(y), the nodes x and f(y) are yielded but y is not,
                    // because the invocation is not opened.
                    var initDescendants = initExpression!.DescendantNodesAndSelf(n =>
                    {
                        var node = n.SkipParenthesizeCastAndAs();
                        return node is BinaryExpressionSyntax or PostfixUnaryExpressionSyntax or PrefixUnaryExpressionSyntax;
                    });

                    foreach (var node in initDescendants)
                    {
                        // Each local, field, parameter or property operand gets
                        // IntegersRelation(false, declarator), and the declarator itself gets
                        // IntegersRelation(true, declarator). For int total = a + b, a and b get
                        // the false form and total gets the true form.
                        if (Model.TryGetSymbol<ISymbol>(node, out var nodeSymbol) && nodeSymbol.IsKindEqual(SymbolKind.Local, SymbolKind.Field, SymbolKind.Parameter, SymbolKind.Property))
                        {
                            var variable = VirtualValuesUtils.FindVirtualVariable<IntegerVariable>(Model, container.IntegerVariables, node);

                            if (variable != null)
                            {
                                variable.Value.AppendAnnotations(new IVariableAnnotation[] { new IntegersRelation(false, declarator) });
                            }
                        }
                    }

                    integerVirtualValue.AppendAnnotations(new IVariableAnnotation[] { new IntegersRelation(true, declarator) });
                }
                else
                {
                    // An uninitialized integer is modelled as the constant 0 and marked not
                    // assigned.
                    integerVirtualValue.SetConstant(0, contractType: ContractType.Explicit);
                    integerVirtualValue.Assigned = false;
                    integerVirtualValue.SetContract(declarator, ContractType.Explicit);
                }
            }

            if (symbolType == SpecialType.System_String)
            {
                var stringVirtualValue = VirtualValuesUtils.GetOrCreateStringVirtualValue(Model, container, declarator);

                if (equalsValue != null)
                {
                    var initValue = VirtualValuesUtils.GetStringVirtualValue(Model, container, initExpression!, true, Walker.TimeoutAndGlobalCancellationToken, true, true);
                    stringVirtualValue.CopyFrom(initValue);
                    stringVirtualValue.Assigned = Model.GetConstantValue(initExpression!).HasValue == false;
                    stringVirtualValue.SetContract(declarator, ContractType.Explicit);
                }
                else
                {
                    // An uninitialized string gets a null constant appended and is marked not
                    // assigned.
                    stringVirtualValue.AppendConstant(null, contractType: ContractType.Explicit);
                    stringVirtualValue.Assigned = false;
                    stringVirtualValue.SetContract(declarator, ContractType.Explicit);
                }
            }

            if (symbol.Type.IsReferenceTypeOrNullable())
            {
                var referenceVirtualValue = VirtualValuesUtils.GetOrCreateReferenceVirtualValue(Model, container, declarator);

                if (equalsValue != null)
                {
                    var initValue = VirtualValuesUtils.GetReferenceVirtualValue(Model, container, initExpression!, true, Walker.TimeoutAndGlobalCancellationToken, true, true);

                    // Only a value with a settled state gets an explicit contract pinned to the
                    // initializer node.
                    if (initValue.State == VirtualState.Set)
                    {
                        initValue.SetContract(initExpression!, ContractType.Explicit);
                    }

                    var declaratorVariable = VirtualValuesUtils.FindVirtualVariable<ReferenceVariable>(Model, container.ReferenceVariables, declarator);
                    var initValueVariable = VirtualValuesUtils.FindVirtualVariable<ReferenceVariable>(Model, container.ReferenceVariables, initExpression!);

                    // For var x = obj?.Prop when the result is not settled, the receiver obj is
                    // evaluated. If obj is unsettled or not proven non-null, the result becomes
                    // NullCondition with an unknown null state. That state is also copied into the
                    // initializer's own variable, if one is found.
                    if (initValue.State != VirtualState.Set && initExpression is ConditionalAccessExpressionSyntax caes)
                    {
                        var caesValue = VirtualValuesUtils.GetReferenceVirtualValue(Model, container, caes.Expression, true, Walker.TimeoutAndGlobalCancellationToken, true, true);

                        if (caesValue.State != VirtualState.Set || caesValue.IsNull != false)
                        {
                            initValue = new ReferenceVirtualValue(VirtualState.NullCondition, NullState.Unknown);
                            initValueVariable?.Value.CopyFrom(initValue);
                        }
                    }

                    // Transfers the initializer's value into the declarator's variable. Both
                    // variables are passed so that a link between them can be recorded.
                    VirtualValuesUtils.ApplyAssignment(declaratorVariable, initValue, initValueVariable, container, declarator, Model);

                    // ReAssigned and Assigned are set together, both true only for a non-constant
                    // initializer.
                    referenceVirtualValue.ReAssigned = referenceVirtualValue.Assigned = Model.GetConstantValue(initExpression!).HasValue == false;
                    referenceVirtualValue.SetContract(declarator, ContractType.Explicit);

                    // This test and the conditional-access test below use the raw initializer, not
                    // the ref-unwrapped initExpression. Both repeat the declarator lookup to pass
                    // the variable on to the relation helpers.
                    if (equalsValue.Value is ConditionalExpressionSyntax ces)
                    {
                        var ceVariable = VirtualValuesUtils.FindVirtualVariable<ReferenceVariable>(Model, container.ReferenceVariables, declarator);
                        UpdateRelationsForConditionalExpression(ces, declarator, ceVariable, container);
                    }

                    if (equalsValue.Value is ConditionalAccessExpressionSyntax conditionalAccess)
                    {
                        var caesVariable = VirtualValuesUtils.FindVirtualVariable<ReferenceVariable>(Model, container.ReferenceVariables, declarator);
                        UpdateRelationsForConditionalAccess(conditionalAccess, declarator, caesVariable, container);
                    }
                }
                else
                {
                    referenceVirtualValue.SetConstant(false);
                    referenceVirtualValue.ReAssigned = referenceVirtualValue.Assigned = false;
                    referenceVirtualValue.SetContract(declarator, ContractType.Explicit);
                }
            }

            // Every virtual variable matched to the declarator gets a Value origin, unless it
            // already has one. An existing origin is kept and never duplicated.
            foreach (var virtualVariable in VirtualValuesUtils.FindVirtualVariables(Model, container.AllVariables, declarator))
            {
                var virtualValue = virtualVariable.GetValue();
                
                if (virtualValue.FindAnnotation<OriginType>(OriginType.Value) == null)
                {
                    virtualValue.AppendOrigin(declarator, OriginType.Value);
                }
            }
        }

        /// <summary>
        /// Runs after the declarator's value exists. It reports boxing and then handles increment
        /// and decrement operators inside the initializer.
        /// </summary>
        public void AfterProcessVariableDeclarator(VariableDeclaratorSyntax declarator)
        {
            if (!ProcessForDeclaration && declarator.IsInsideForDeclaration())
            {
                return;
            }

            if (declarator.Initializer == null)
            {
                return;
            }

            if (declarator.Parent is VariableDeclarationSyntax declaration)
            {
                var variableType = Model?.GetTypeSymbol(declaration.Type);
                var initializerValueType = Model.GetTypeSymbol(declarator.Initializer.Value);

                // Boxing is reported when the declared type is a reference type and the
                // initializer is a value type, as in object o = 42. With var o = 42 the declared
                // type binds to int, so no event is raised.
                if (variableType?.IsReferenceType == true && initializerValueType is { IsValueType: true })
                {
                    AppendEvent(new BoxingEvent(declarator,
                                                  EventFrequencyCalculators.Peek().CalculateFrequency(declarator),
                                                  initializerValueType));
                }
            }

            ProcessIncrementAndDecrement(declarator.Initializer.Value);
        }

        /// <summary>
        /// True when the node lies inside any node that was registered with the RarelyExecutedCode
        /// context.
        /// </summary>
        private bool IsRarelyExecutedCode(SyntaxNode node)
        {
            return _contextManager.IsNodeInsideContext(node, context => context == StaticContext.RarelyExecutedCode);
        }

        /// <summary>
        /// Marks each branch that CodeFrequencyUtils judges rare as rarely executed code, so events
        /// inside that branch are dropped. It then tells the current frequency calculator that a
        /// conditional has been entered.
        /// </summary>
        public void BeforeProcessConditionalExpression(ConditionalExpressionSyntax node)
        {
            var container = VirtualValuesFinder.GetVirtualValuesContainer(node);
            VirtualValuesCountHelper.AppendRefTransferAnnotationIfCollection(Model, node, container);
            CodeFrequencyUtils.CheckBranchesFrequency(node, Model, out var isWhenTrueRare, out var isWhenFalseRare);

            if (isWhenTrueRare)
            {
                _contextManager.AddNodeContext(node.WhenTrue, StaticContext.RarelyExecutedCode);
            }

            if (isWhenFalseRare)
            {
                _contextManager.AddNodeContext(node.WhenFalse, StaticContext.RarelyExecutedCode);
            }
            EventFrequencyCalculators.Peek().OnEnteringConditionExpression(node, container, Model);
        }

        /// <summary>
        /// Mirrors the Before hook. The calculator leaves the conditional and both branch contexts
        /// are removed, so code after the conditional no longer counts as rare.
        /// </summary>
        internal void AfterProcessConditionalExpression(ConditionalExpressionSyntax node)
        {
            EventFrequencyCalculators.Peek().OnExitingConditionExpression(node);

            _contextManager.RemoveNodeContexts(node.WhenTrue);
            _contextManager.RemoveNodeContexts(node.WhenFalse);
        }


        /// <summary>
        /// Runs after a ?. or ?[] access has been visited and annotates its receiver: a null check,
        /// out-of-range index data, disposal state and a possible dispose through an invoked
        /// method.
        /// </summary>
        public void AfterProcessConditionalAccessExpression(ConditionalAccessExpressionSyntax node)
        {
            var container = VirtualValuesFinder.GetVirtualValuesContainer(node);

            VirtualValuesUtils.SetLastNullCheck(Model, node, container, false);

            // Only the first SwitchVisitInfo in the container is examined.
            var switchStatement = VisitInfoContainer
                        .FirstOrDefault(visitInfo => visitInfo is SwitchVisitInfo) as SwitchVisitInfo;

            if (switchStatement is not null && switchStatement.Node is SwitchStatementSyntax switchNode)
            {
                var conditionNode = switchNode.Expression;
                // For switch (obj?.Kind), the receiver obj gets its constant excluded with an
                // explicit contract.
                if (conditionNode.Contains(node))
                {
                    var referenceVariable = VirtualValuesUtils.FindVirtualVariable<IVirtualVariable>(Model, container.AllVariables, node.Expression) as ReferenceVariable;
                    referenceVariable?.Value.ExcludeConstant(contractType: ContractType.Explicit);
                }
            }

            // For arr?[i], the receiver arr and the index arguments are passed on for an
            // out-of-bounds annotation.
            if (node.WhenNotNull is ElementBindingExpressionSyntax elementBindingExpressionSyntax)
            {
                SetOutOfBoundsIndexAnnotation(node.Expression, container, elementBindingExpressionSyntax.ArgumentList);
            }

            SetDisposedAnnotationForProperty(node, container);

            // Only the first invocation found among the access's descendants is checked, and
            // trivia is not searched.
            var invocationExpression = node.DescendantNodes(null, false).
                        OfType<InvocationExpressionSyntax>().FirstOrDefault();

            SetPotentiallyDisposedAnnotation(invocationExpression, container);

            void SetPotentiallyDisposedAnnotation(InvocationExpressionSyntax? invocationExpression, VirtualValuesContainer container)
            {
                if (invocationExpression is null)
                    return;

                var caller = invocationExpression.GetCaller();
                var methodAnnotation = Model.GetMethodAnnotation(invocationExpression);

                if (methodAnnotation == null)
                    return;

                // For a call such as stream?.Dispose() whose method annotation marks it as
                // disposing, the caller's reference value gets a PotentiallyDisposed event. A
                // clone of that value is stored as a snapshot with the event.
                if (methodAnnotation.Disposing == true)
                {
                    var referenceValue = VirtualValuesUtils.GetReferenceVirtualValue(Model, container, caller, true, default, true, true);
                    referenceValue.AppendUtilizationEvent(caller, UtilizationEventType.PotentiallyDisposed, invocationExpression,
                                                                    (IVirtualValue)referenceValue.Clone(false));
                }
            }
        }

        /// <summary>
        /// Filters out events in rarely executed code before the shared cap and reachability checks
        /// run.
        /// </summary>
        private void AppendEvent(OptimizationEvent newEvent)
        {
            if (IsRarelyExecutedCode(newEvent.Site))
            {
                return;
            }
            // The cast selects the IEvent overload. Without it, overload resolution would pick
            // this same method and recurse forever.
            AppendEvent((IEvent)newEvent);
        }

        private void AppendEvent(IEvent interprocEvent)
        {
            var currentEventType = interprocEvent.GetType();

            // The cap counts tracked events of exactly the same runtime type. Subtypes are counted
            // separately.
            if (TrackedEvents.Where(@event => @event.GetType() == currentEventType).CountGreaterThan(MaxEventsForEachType))
            {
                return;
            }

            // Events at unreachable sites are dropped and do not count toward the cap.
            if (Walker.IsNodeReachable(interprocEvent.Site))
            {
                TrackedEvents.Add(interprocEvent);
            }
        }

        /// <summary>
        /// Each expression-bodied member gets its own frequency calculator, so its frequencies stay
        /// separate from those of the enclosing code. AfterProcessArrowExpressionClause pops it, so
        /// the two calls must be paired.
        /// </summary>
        public void BeforeProcessArrowExpressionClause(ArrowExpressionClauseSyntax arrow)
        {
            EventFrequencyCalculators.Push(new InterproceduralEventFrequencyCalculator());
        }

        public void AfterProcessArrowExpressionClause(ArrowExpressionClauseSyntax arrow)
        {
            EventFrequencyCalculators.Pop();
        }

        public void BeforeProcessAssignment(AssignmentExpressionSyntax assignment)
        {
            // For x ??= y, the right side is marked rare when the left side is judged rarely null.
            // This happens before the for-declaration check, so the mark is added even when the
            // rest of the hook is skipped.
            if (assignment.Kind() == SyntaxKind.CoalesceAssignmentExpression &&
                    CodeFrequencyUtils.IsRightPartOfCoalescingExecutedRarely(assignment.Left, assignment.Right, Model, false))
            {
                _contextManager.AddNodeContext(assignment.Right, StaticContext.RarelyExecutedCode);
            }
            if (!ProcessForDeclaration && assignment.IsInsideForDeclaration())
            {
                return;
            }

            var container = VirtualValuesFinder.GetVirtualValuesContainer(assignment);

            // Only = and += are checked for boxing and for string concatenation. Any such
            // assignment whose target is a string records a StringConcatinationEvent, whether it
            // is = or +=.
            if (assignment.IsKind(SyntaxKind.SimpleAssignmentExpression) || assignment.IsKind(SyntaxKind.AddAssignmentExpression))
            {
                var rightType = Model.GetTypeSymbol(assignment.Right);
                var leftType = Model.GetTypeSymbol(assignment.Left);

                if (BoxingUtils.IsOptimizableBoxingPerformedOnAssignment(assignment, leftType, rightType, Model))
                {
                    AppendEvent(new BoxingEvent(assignment,
                                                  EventFrequencyCalculators.Peek().CalculateFrequency(assignment),
                                                  rightType));
                }

                if (Model.GetTypeSymbol(assignment.Left)?.SpecialType == SpecialType.System_String)
                {
                    AppendEvent(new StringConcatinationEvent(assignment, EventFrequencyCalculators.Peek().CalculateFrequency(assignment)));
                }
            }
            VirtualValuesCountHelper.AppendRefTransferAnnotationIfCollection(Model, assignment, container);
            // Runs last, after events have been recorded and after the collection ref-transfer
            // annotation, resetting variables on the left-hand side in the current container.
            VirtualValuesUtils.ResetChangedVariables(Model, assignment.Left, container, true, true);
        }
    }
}
