/*
 * Evaluates a method body against the virtual values of one call's arguments to produce the values
 * that call returns. The constructor seeds the argument container, plus values for the receiver's
 * fields and properties, and Evaluate then walks the body through the base block evaluator. Each
 * visit of a return, throw, halt call, yield or await for which CalculateReachability reports
 * reachable as false appends an exit to JumpsOutOfInvocation. Switch records prune that list after
 * they are visited, and the first throw derives the state in which it is not reached. Evaluate
 * finally merges the recorded return containers and decides whether the method counts as halting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;

namespace BelraVex.ObmeRix.Core.VirtualValues;

public class InvocationVirtualValuesEvaluator : BlockVirtualValuesEvaluator
{
    public SyntaxNode MethodBody { get; }
    private SyntaxNode OriginalInvokingExpression { get; }
    private ITypeSymbol InvocationReturnType { get; }
    private ISymbol OriginalInvokingExpressionSymbol { get; }
    /// <summary>
    /// Exits in visit order: the return's container (null for throws, yields, awaits and halt
    /// calls), the shortcut kind from reachability, and the exiting node. Evaluate merges
    /// containers up to the first If or switch-section shortcut, and switch handlers remove entries
    /// from it.
    /// </summary>
    private List<(VirtualValuesContainer? virtualValues, CSharpRulesWalker.ShortcutType shortcutType, SyntaxNode node)> JumpsOutOfInvocation { get; } = [];
    /// <summary>
    /// When false, VisitReturnStatement ignores returns that IsInLambda places in a lambda; nested
    /// lambda, anonymous method and local function visits set it false for their duration and
    /// restore it afterwards.
    /// </summary>
    private bool IsLocalFunctionEvaluator { get; set; }
    public bool IgnoreInterprocCachesForTaintArgs { get; }
    public HashSet<IEvent> TrackedEvents => VirtualValuesProcessor.TrackedEvents;

    /// <summary>
    /// State at each exit: cloned containers at unreachable returns plus the first record's
    /// container at the end of EvaluateBlockInvocation; a container already present by equality is
    /// not added again.
    /// </summary>
    public List<(SyntaxNode node, VirtualValuesContainer virtualValues)> VirtualValueTerminalNodeStates { get; } = [];

    /// <summary>
    /// Containers holding the state on the false side of the condition guarding the first recorded
    /// throw or halt call, filled by CalculateThrowNegatedVars.
    /// </summary>
    public IList<VirtualValuesContainer> ThrowNegatedVariables { get; } = [];

    /// <summary>
    /// Invocation nodes treated like throws: VisitInvocationExpression routes them through
    /// ProcessHaltStatements and Evaluate counts them as halting exits. Nothing in this class adds
    /// to the list.
    /// </summary>
    public IList<ExpressionSyntax> HaltInvocations { get; } = new List<ExpressionSyntax>();

    public VirtualValuesContainer Evaluate(out bool isHaltMethod)
    {
        isHaltMethod = false;

        if (_disposed) throw new ObjectDisposedException(nameof(InvocationVirtualValuesEvaluator));
        EvaluateBlockInvocation(MethodBody);

        // With an #if directive anywhere in the body an empty container is returned and
        // isHaltMethod stays false, although the lists filled during the walk keep their entries.
        if (MethodBody.DescendantTrivia().Any(trivia => trivia.IsKind(SyntaxKind.IfDirectiveTrivia)))
            return new VirtualValuesContainer();

        var containers = new List<VirtualValuesContainer>();
        // Containers are taken in recorded order up to and including the first If or
        // switch-section shortcut, and null ones are skipped. E.g. exits [return NotAShortcut,
        // throw IfShortcut, return] yield only the first return's container.
        foreach (var res in JumpsOutOfInvocation)
        {
            var (virtualValues, nodeType, _) = res;
            if (virtualValues != null)
                containers.Add(virtualValues);
            if (nodeType is CSharpRulesWalker.ShortcutType.IfShortcut)
                break;
            if (nodeType is CSharpRulesWalker.ShortcutType.SwitchSectionShortcut)
                break;
        }

        // A halting method needs at least one exit, and every exit must be a throw or a listed
        // halt call.
        if (JumpsOutOfInvocation.Any()
            && JumpsOutOfInvocation.All(res => res.node is ThrowStatementSyntax or ThrowExpressionSyntax
                || HaltInvocations.Contains(res.node)))
        {
            // Any such exit under an If shortcut, an expression body, or a block whose last
            // statement is a throw makes the method halt outright.
            if (JumpsOutOfInvocation.Any(res => res.shortcutType == CSharpRulesWalker.ShortcutType.IfShortcut)
                || MethodBody is not BlockSyntax block
                || block.Statements.LastOrDefault() is ThrowStatementSyntax)
            {
                isHaltMethod = true;
            }
            else
            {
                // Otherwise the method halts only when one exit is itself a top-level statement of
                // the block, or the expression of one, so a throw nested deeper in the block does
                // not count.
                isHaltMethod = JumpsOutOfInvocation.Any(res => block.Statements.Any(statement =>
                    statement.SkipParenthesizeAndCast() == res.node
                    || (statement.SkipParenthesizeAndCast() is ExpressionStatementSyntax statementExpression
                        && statementExpression.Expression == res.node)));
            }
        }

        return VirtualValuesUtils.MergeMultipleContainers(containers, Model, true);
    }

    /// <summary>
    /// Adds variables for the receiver's members to the seed container, matching each key of
    /// memberValues to a member of the enclosing type by name and using that member's first
    /// declaring syntax as the variable's declaration.
    /// </summary>
    private void CreateVariablesForThisMembers(VirtualValuesContainer seedContainer, MemberContainingValue memberValues)
    {
        var containingType = MethodBody.FirstAncestorOrSelf<TypeDeclarationSyntax>();
        if (containingType is null)
            return;

        var members = Model.GetSymbol(containingType) is ITypeSymbol typeSymbol
            ? typeSymbol.GetAllMembers()
            : (System.Collections.Immutable.ImmutableArray<ISymbol>?)null;

        if (members?.Any() is not true)
            return;

        foreach (var (key, values) in memberValues.MemberValues)
        {
            SyntaxNode? memberDeclaration = null;

            foreach (var member in members.Value)
            {
                if (member.Name != key.MemberNodeText)
                    continue;

                // Only the first member with the key's name is tried: a member without source, or
                // a declaration that is neither a property nor a variable declarator, ends the
                // search with no declaration and the key is skipped.
                if (member.DeclaringSyntaxReferences.FirstOrDefault()?.GetSyntax() is not { } syntax)
                    break;

                if (syntax is PropertyDeclarationSyntax property)
                {
                    memberDeclaration = property;
                    break;
                }

                if (syntax is not VariableDeclaratorSyntax declarator)
                    break;

                memberDeclaration = declarator;
                break;
            }

            if (memberDeclaration == null)
                continue;

            foreach (var value in values)
            {
                var variable = VirtualValuesUtils.GetVariableForValue(value, memberDeclaration);
                seedContainer.Add(variable);
            }
        }
    }

    /// <summary>
    /// Rules are not run while a called body is evaluated, so rule visits do nothing here.
    /// </summary>
    protected override void VisitRules(Type typeRuleBase, SyntaxNode node,
        Action<IRule, VisitInfo> actionVisitRule, VisitInfo visitInfo)
    {
    }
    /// <summary>
    /// Saves the flag, clears it for the nested body and restores it, so returns of the anonymous
    /// method are skipped by VisitReturnStatement when they are in a lambda.
    /// </summary>
    public override void VisitAnonymousMethodExpression(AnonymousMethodExpressionSyntax node)
    {
        var isLocalFunc = IsLocalFunctionEvaluator;
        IsLocalFunctionEvaluator = false;
        base.VisitAnonymousMethodExpression(node);
        IsLocalFunctionEvaluator = isLocalFunc;
    }

    /// <summary>
    /// Same save, clear and restore as for anonymous methods.
    /// </summary>
    public override void VisitParenthesizedLambdaExpression(ParenthesizedLambdaExpressionSyntax node)
    {
        var isLocalFunc = IsLocalFunctionEvaluator;
        IsLocalFunctionEvaluator = false;
        base.VisitParenthesizedLambdaExpression(node);
        IsLocalFunctionEvaluator = isLocalFunc;
    }

    public override void VisitSimpleLambdaExpression(SimpleLambdaExpressionSyntax node)
    {
        var isLocalFunc = IsLocalFunctionEvaluator;
        IsLocalFunctionEvaluator = false;
        base.VisitSimpleLambdaExpression(node);
        IsLocalFunctionEvaluator = isLocalFunc;
    }

    /// <summary>
    /// Same save, clear and restore, applied to a local function declared inside the body.
    /// </summary>
    public override void VisitLocalFunctionStatement(LocalFunctionStatementSyntax node)
    {
        var isLocalFunc = IsLocalFunctionEvaluator;
        IsLocalFunctionEvaluator = false;
        base.VisitLocalFunctionStatement(node);
        IsLocalFunctionEvaluator = isLocalFunc;
    }

    public override void VisitYieldStatement(YieldStatementSyntax node)
    {
        base.VisitYieldStatement(node);
        // The last argument is true for yield break, as for throws and returns, and false for
        // yield return, as for awaits; the exit is recorded with no container.
        CalculateReachability(node, out var nodeType, out var reachable,
            node.Kind() == SyntaxKind.YieldBreakStatement);

        if (reachable) return;

        JumpsOutOfInvocation
            .Add((virtualValues: null, shortcutType: nodeType ?? 0, node));
    }

    public override void VisitAwaitExpression(AwaitExpressionSyntax node)
    {
        base.VisitAwaitExpression(node);

        CalculateReachability(node, out var nodeType, out var reachable, false);

        if (reachable) return;

        JumpsOutOfInvocation
            .Add((virtualValues: null, shortcutType: nodeType ?? 0, node));
    }

    public override void VisitThrowStatement(ThrowStatementSyntax node)
    {
        base.VisitThrowStatement(node);
        ProcessHaltStatements(node);
    }

    public override void VisitThrowExpression(ThrowExpressionSyntax node)
    {
        base.VisitThrowExpression(node);
        ProcessHaltStatements(node);
    }

    /// <summary>
    /// Records an unreachable throw or halt call as an exit; because the list is checked before the
    /// add, only the first exit in the list triggers CalculateThrowNegatedVars.
    /// </summary>
    private void ProcessHaltStatements(SyntaxNode node)
    {
        CalculateReachability(node, out var nodeType, out var reachable, true);

        if (reachable) return;

        var any = JumpsOutOfInvocation.Any();
        
        JumpsOutOfInvocation.Add((virtualValues: null, shortcutType: nodeType ?? 0, node));
        
        if (!any)
            CalculateThrowNegatedVars();
    }
    
    public override void VisitInvocationExpression(InvocationExpressionSyntax node)
    {
        base.VisitInvocationExpression(node);
        if (HaltInvocations.Contains(node))
            ProcessHaltStatements(node);
    }

    // add negation to virtual values
    private void CalculateThrowNegatedVars()
    {
        // Walks the visit records in reverse order; c counts the records walked, so Skip(c) gives
        // those still ahead.
        var invContVisInfo = VisitInfoContainer.Reverse();

        ExpressionSyntax? throwCondition = null;

        var c = 0;

        // we consider case: if (a) { throw b; } else { do something}
        foreach (var visitInfo in invContVisInfo)
        {
            c++;

            // A switch, loop or try met on the walk means no negated state is derived.
            if (visitInfo.Node is SwitchStatementSyntax or ForStatementSyntax
                or ForEachStatementSyntax or WhileStatementSyntax or DoStatementSyntax
                or TryStatementSyntax)
                return;

            if (visitInfo is not IfVisitInfo)
                continue;

            // The tag holds the if's evaluated result: known false aborts, known true takes its
            // condition, and a later known-true if overwrites it, so the last one walked wins. An
            // unknown result is accepted only if no IfVisitInfo is left ahead in the walk;
            // otherwise nothing is derived.
            var isTrue = visitInfo.Tag.GetNullable<bool>(EvaluationResultTagger);

            if (isTrue.HasValue)
            {
                if (isTrue == false)
                    return;
                throwCondition = (visitInfo.Node as IfStatementSyntax)!.Condition;
            }
            else if (!invContVisInfo.Skip(c).Any(vi => vi is IfVisitInfo))
                throwCondition = (visitInfo.Node as IfStatementSyntax)!.Condition;
            else
                return;
        }

        if (throwCondition != null)
        {
            // The condition is re-evaluated against the last record that has virtual values, and
            // its false container is the state in which the throw is not reached; e.g. for if (a)
            // throw b; it holds the values with a false.
            var container = VisitInfoContainer.Last(vi => vi.VirtualValues != null).VirtualValues;
            var evaluator = new VirtualValuesEvaluator(Model, throwCondition, container!, TimeoutAndGlobalCancellationToken);
            var negatedContainer = evaluator.GetFalseContainer(false);

            foreach (var variable in negatedContainer)
            {
                // Only set values, or integers whose value is unknown, are considered; those whose
                // expression contract comes from this very condition are relabelled as Throw
                // contracts, except integer values without ranges.
                if (variable.GetValue().State != VirtualState.Set
                    && variable is not IntegerVariable { Value.State: VirtualState.Unknown })
                    continue;
                if (variable.GetValue().ContractType == ContractType.Expression
                    && variable.GetValue().ContractExpression == throwCondition
                    && (variable.GetValue() is not IntegerVirtualValue intVal
                        || intVal.GetRanges().Any()))
                    variable.GetValue().SetContract(throwCondition, ContractType.Throw);
            }

            ThrowNegatedVariables.Add(negatedContainer);
        }
    }


    public override void VisitReturnStatement(ReturnStatementSyntax node)
    {
        // A null node is ignored, and returns inside lambdas are skipped unless this evaluates a
        // local function.
        if (node is null || !IsLocalFunctionEvaluator
                         && node.IsInLambda())
            return;

        VirtualValuesContainer? virtualValuesContainer = null;

        // The returned value is read before the base visit; a return with no expression records an
        // exit without a container.
        if (node.Expression is not null)
        {
            var returnType = InvocationReturnType.GetSpecialType();
            // The expression's values are found in the current visit records and recast into a
            // container keyed on the call node.
            var visitor = new VirtualValuesFinder(Model, VisitInfoContainer, TimeoutAndGlobalCancellationToken);
            var rightValues = visitor.GetVirtualValuesContainer(node.Expression);
            virtualValuesContainer = GetVirtualValuesContainer(node.Expression, returnType, rightValues);
        }

        // called after the visiting of the statement, 
        // so that all the virtual values tags are already at the tree
        base.VisitReturnStatement(node);

        CalculateReachability(node, out var nodeType, out var reachable, true);

        if (reachable) return;

        if (virtualValuesContainer != null)
            JumpsOutOfInvocation.Add((virtualValues: virtualValuesContainer, nodeType ?? 0, node));
        else
            JumpsOutOfInvocation.Add((virtualValues: null, nodeType ?? 0, node));

        // A clone of the state found at the return is stored as a terminal state unless an equal
        // container is already listed, and its lost assigned flags are then restored.
        var containerForReturn = VirtualValuesProcessor.VirtualValuesFinder.GetVirtualValuesContainer(node).Clone(true);

        if (!VirtualValueTerminalNodeStates.Select(item => item.virtualValues).Contains(containerForReturn))
            VirtualValueTerminalNodeStates.Add((node: node, virtualValues: containerForReturn));

        RestoreAssignedIfLost(containerForReturn);
    }

    // if (x!= null) throw new ...; x.GetValue();
    private void RestoreAssignedIfLost(VirtualValuesContainer parentContainer)
    {
        // Marks a snapshot variable assigned when another visit record's container holds a
        // matching variable that is assigned, e.g. one assigned in an outer scope but not flagged
        // in the return's state.
        if (parentContainer.AllVariables == null) return;

        foreach (var variable in parentContainer.AllVariables)
        {
            if (VisitInfoContainer == null || variable.GetValue().Assigned) continue;

            foreach (var container in VisitInfoContainer)
            {
                if (container?.VirtualValues?.AllVariables == null) continue;
                // The snapshot itself is skipped by reference, so a variable cannot count as its
                // own match.
                if (!ReferenceEquals(container.VirtualValues, parentContainer))
                    if (VirtualValuesUtils.FindVirtualVariable(Model, container.VirtualValues,
                            variable)?.GetValue().Assigned == true)
                    {
                        variable.GetValue().Assigned = true;
                        break;
                    }
            }
        }
    }

    protected override void AfterVisitInfoCreated(VisitInfo visitInfo)
    {
        base.AfterVisitInfoCreated(visitInfo);

        // An expression body starts from the call's container itself, as a block body does (see
        // BeforeProcessBlock), so that the uses of the parameters inside it stay on their values.
        if (visitInfo.Node == MethodBody && MethodBody is ArrowExpressionClauseSyntax && visitInfo.VirtualValues == null)
            visitInfo.VirtualValues = VisitInfoContainer.First().VirtualValues;

        // Each switch record gets a handler that prunes the recorded exits once the switch has
        // been visited.
        if (visitInfo is SwitchVisitInfo switchVisitInfo)
            switchVisitInfo.AfterNodeVisit += SwitchVisitInfo_AfterBlockVisit;
    }

    private void SwitchVisitInfo_AfterBlockVisit(object? sender, AfterBlockVisitEventArgs e)
    {
        var fr = (e.VisitInfo as SwitchVisitInfo)!;

        // Sections are taken in order until the first reachable one: an unreachable section drops
        // the exits inside it, and a reachable one drops every exit outside it, including those
        // recorded before the switch. E.g. with sections A (unreachable) then B (reachable), exits
        // in A go, then all but B's go, and the loop stops.
        foreach (var kvp in fr.SectionReachability)
        {
            // Walked backwards so RemoveAt leaves the indices still to visit valid.
            for (var i = JumpsOutOfInvocation.Count - 1; i >= 0; i--)
            {
                var res = JumpsOutOfInvocation[i];
                // if node could be reached we should force skip all the returns exits
                // in other branches
                if (kvp.Key.Contains(res.node) != kvp.Value)
                    JumpsOutOfInvocation.RemoveAt(i);
            }

            if (kvp.Value) break;
        }
    }

    // in order to maintain the same variables at the level of composite calls
    // we recreate the virtual values container
    private VirtualValuesContainer GetVirtualValuesContainer(ExpressionSyntax expression,
        SpecialType returnType, VirtualValuesContainer parentContainer)
    {
        // Every variable is keyed on the original invoking expression, so the caller finds the
        // returned value under the call node.
        var virtualValuesContainer = new VirtualValuesContainer();

        // A boolean return gets an Explicit value when the evaluator resolves it, otherwise an
        // unknown one; either way it carries the expression's annotations.
        if (returnType == SpecialType.System_Boolean)
        {
            // The container given is the scope's: a return statement finds it through the visit
            // records, and an expression body, which has no record yet, is given the call's.
            var scopeVirtualValuesContainer = parentContainer;
                
            var virtualValuesEvaluator = new BooleanVirtualValuesEvaluator(Model, expression,
                scopeVirtualValuesContainer, true, false, TimeoutAndGlobalCancellationToken);

            var res = virtualValuesEvaluator.Evaluate();
            var annotations = VirtualValuesUtils
                .GetBooleanVirtualValue(Model, scopeVirtualValuesContainer, expression, true, 
                    TimeoutAndGlobalCancellationToken, true)!.Annotations.ToList();
            var virtualValue = res != null
                ? new BooleanVirtualValue(res.Value, contractType: ContractType.Explicit, annotations: annotations)
                : new BooleanVirtualValue(annotations: annotations);
            var variable = new BooleanVariable(OriginalInvokingExpression, null, virtualValue);
            virtualValuesContainer.AddBooleanVariable(variable);
        }

        if (returnType.IsIntegerType())
        {
            // Integer returns keep the range value computed for the expression in the given scope.
            var integerVirtualValue = VirtualValuesUtils.GetIntegerVirtualValue(Model, parentContainer, expression,
                true, TimeoutAndGlobalCancellationToken, true, true, true)!;
            virtualValuesContainer.AddIntegerVariable(new IntegerVariable(OriginalInvokingExpression,
                null, integerVirtualValue));
        }

        if (returnType == SpecialType.System_String)
        {
            var stringVirtualValue = VirtualValuesUtils.GetStringVirtualValue(Model, parentContainer, expression,
                true, TimeoutAndGlobalCancellationToken, true, true);
            virtualValuesContainer.AddStringVariable(new StringVariable(OriginalInvokingExpression,
                null, stringVirtualValue));
        }

        // The checks are independent, so one return can get more than one variable, such as a
        // string and a reference one when both checks pass.
        if (InvocationReturnType.IsReferenceTypeOrNullable())
        {
            var referenceVirtualValue = VirtualValuesUtils.GetReferenceVirtualValue(Model, parentContainer, expression,
                true, TimeoutAndGlobalCancellationToken, true)!;
            // Access and null-check nodes are cleared, so the caller's variable carries no node
            // from inside the callee.
            referenceVirtualValue.LastAccessNode = null;
            referenceVirtualValue.LastNullCheck = null;
            virtualValuesContainer.AddReferenceVariable(new ReferenceVariable(OriginalInvokingExpression,
                null, referenceVirtualValue));
        }

        return virtualValuesContainer;
    }
    
    
    /// <summary>
    /// Walks a statement body directly; an expression body is handled as one implicit return.
    /// </summary>
    private void EvaluateBlockInvocation(SyntaxNode node)
    {
        if (node is StatementSyntax)
        {
            Visit(node);
        }
        else if (node is ArrowExpressionClauseSyntax arrowFunction)
        {
            // An expression body has no return statement, so its value is taken from the first
            // visit record's container before the walk and recorded as a NotAShortcut exit after
            // it.
            var returnType = InvocationReturnType.GetSpecialType();
            var arrowFunctionVirtualValuesContainer =
                GetVirtualValuesContainer(arrowFunction.Expression, returnType,
                    VisitInfoContainer.First().VirtualValues!);
            // The body is walked as a block's statements are, after its value is taken as a
            // return's is, so that the uses of the parameters inside it are recorded.
            Visit(arrowFunction);

            // A throw body records the throw expression as the exit node, so Evaluate's all-throws
            // check can mark the method as halting.
            var returnNode = arrowFunction.Expression is ThrowExpressionSyntax throwExpression
                ? (SyntaxNode)throwExpression
                : arrowFunction;
            JumpsOutOfInvocation.Add((virtualValues: arrowFunctionVirtualValuesContainer,
                shortcutType: CSharpRulesWalker.ShortcutType.NotAShortcut, node: returnNode));
        }

        // The first record with values is stored as the state at the last exit unless that exit
        // was an If shortcut; with no exits, LastOrDefault gives a default tuple whose node is
        // null.
        var successFirstContainer = VisitInfoContainer.FirstOrDefault(vi => vi.VirtualValues != null);
        if (JumpsOutOfInvocation.LastOrDefault().shortcutType
            != CSharpRulesWalker.ShortcutType.IfShortcut && successFirstContainer != null)
        {
            if (!VirtualValueTerminalNodeStates.Select(item => item.virtualValues).Contains(successFirstContainer.VirtualValues!))
                VirtualValueTerminalNodeStates.Add((node: JumpsOutOfInvocation.LastOrDefault().node,
                    virtualValues: successFirstContainer.VirtualValues!));
        }
    }
    
    /// <summary>
    /// The walk is rooted at the body's parent; the argument container seeds the base evaluator,
    /// and receiver member values are added to that same container before any visit.
    /// </summary>
    public InvocationVirtualValuesEvaluator(SemanticModelAdapter model, SyntaxNode methodBody,
        VirtualValuesContainer parameterValues, SyntaxNode originalInvokingExpression,
        ISymbol originalInvokingExpressionSymbol, ITypeSymbol invocationReturnType, bool isLocalFunctionEvaluator,
        MemberContainingValue? thisValue, CancellationToken cancellationToken, bool ignoreInterprocCachesForTaintArgs)
        : base(model, methodBody.Parent!, cancellationToken, parameterValues)
    {
        // The processor shares this evaluator's visit records and is what TrackedEvents reads
        // from.
        VirtualValuesProcessor = new VirtualValuesProcessor(model, VisitInfoContainer, false, this);
        MethodBody = methodBody;
        OriginalInvokingExpression = originalInvokingExpression;
        InvocationReturnType = invocationReturnType;
        IsLocalFunctionEvaluator = isLocalFunctionEvaluator;
        OriginalInvokingExpressionSymbol = originalInvokingExpressionSymbol;
        IgnoreInterprocCachesForTaintArgs = ignoreInterprocCachesForTaintArgs;
        if (thisValue is { MembersCount: > 0 })
            CreateVariablesForThisMembers(parameterValues, thisValue);
    }
}
