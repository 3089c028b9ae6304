using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;

namespace BelraVex.ObmeRix.Core.VirtualValues;

public static partial class VirtualValuesUtils
{
    /// <summary>
    /// The object whose member or element the expression reads: a in a.b, a[i], a?.b and a.M().
    /// A plain name or any other expression has no owner (null).
    /// </summary>
    public static ExpressionSyntax? GetOwner(SyntaxNode? node)
    {
        switch (node.SkipParenthesize())
        {
            case MemberAccessExpressionSyntax memberAccess:
                return memberAccess.Expression.SkipParenthesize();
            case ElementAccessExpressionSyntax elementAccess:
                return elementAccess.Expression.SkipParenthesize();
            case ConditionalAccessExpressionSyntax conditionalAccess:
                return conditionalAccess.Expression.SkipParenthesize();
            case InvocationExpressionSyntax invocation:
                return GetOwner(invocation.Expression);
            case MemberBindingExpressionSyntax or ElementBindingExpressionSyntax:
                return node.GetExpression().SkipParenthesize();
            default:
                return null;
        }
    }

    /// <summary>
    /// True when the expression reads a volatile field (for an element access, the field that
    /// holds the collection): another thread may change it between two reads.
    /// </summary>
    public static bool IsVolatile(SemanticModelAdapter model, SyntaxNode node)
    {
        var target = node is ElementAccessExpressionSyntax elementAccess ? elementAccess.Expression : node;
        return TypeUtils.IsVolatileField(model.GetSymbol(target));
    }

    /// <summary>
    /// True for the kinds of node that leave the code after them. Return, throw and yield break
    /// leave the method (ProceduralJumps, InterProceduralJumps). Break, goto case and goto default
    /// leave a switch section (SwitchJumps, with the first group). AllJumps is the first group with
    /// continue and goto to a label; a break is not one of them, because the state at a break is
    /// taken by the loop or switch it leaves (BreakContainers) and the section's end is merged by
    /// the switch (AfterProcessSwitchStatement counts "return, continue or a non-break jump").
    /// </summary>
    public static bool IsJumpKind(this SyntaxKind kind, JumpKind jumpKind)
    {
        var leavesMethod = kind is SyntaxKind.ReturnStatement or SyntaxKind.ThrowStatement or SyntaxKind.ThrowExpression
            or SyntaxKind.YieldBreakStatement;
        return jumpKind switch
        {
            JumpKind.ProceduralJumps or JumpKind.InterProceduralJumps => leavesMethod,
            JumpKind.SwitchJumps => leavesMethod || kind is SyntaxKind.BreakStatement or SyntaxKind.GotoCaseStatement or SyntaxKind.GotoDefaultStatement,
            _ => leavesMethod || kind is SyntaxKind.ContinueStatement or SyntaxKind.GotoStatement,
        };
    }

    public static VirtualValuesContainer GetWhileContainer(SemanticModelAdapter model, WhileStatementSyntax whileStatement, VirtualValuesContainer container,
        CancellationToken cancellationToken, List<StatementSyntax>? processedLoopStatements = null, bool isLoopWalker = false)
        => GetLoopContainer(model, whileStatement, whileStatement.Statement, whileStatement.Condition, container, cancellationToken,
            processedLoopStatements, isLoopWalker, null);

    public static VirtualValuesContainer GetDoWhileContainer(SemanticModelAdapter model, DoStatementSyntax doStatement, VirtualValuesContainer container,
        CancellationToken cancellationToken, List<StatementSyntax>? processedLoopStatements = null, bool isLoopWalker = false)
        => GetLoopContainer(model, doStatement, doStatement.Statement, null, container, cancellationToken,
            processedLoopStatements, isLoopWalker, null);

    public static VirtualValuesContainer GetForEachContainer(SemanticModelAdapter model, CommonForEachStatementSyntax forEachStatement, VirtualValuesContainer container,
        CancellationToken cancellationToken, List<StatementSyntax>? processedLoopStatements = null, bool isLoopWalker = false)
        => GetLoopContainer(model, forEachStatement, forEachStatement.Statement, null, container, cancellationToken,
            processedLoopStatements, isLoopWalker, null);

    /// <summary>
    /// As GetWhileContainer; after the body the incrementors run before the condition again. They
    /// run in a loop evaluator, as the body does, so that i++ covers every iteration at once.
    /// </summary>
    public static VirtualValuesContainer GetForContainer(SemanticModelAdapter model, ForStatementSyntax forStatement, VirtualValuesContainer container,
        CancellationToken cancellationToken, List<StatementSyntax>? processedLoopStatements = null, bool isLoopWalker = false)
        => GetLoopContainer(model, forStatement, forStatement.Statement, forStatement.Condition, container, cancellationToken,
            processedLoopStatements, isLoopWalker, afterBody =>
            {
                using var evaluator = new LoopVirtualValuesEvaluator(model, forStatement, forStatement.Statement, afterBody, cancellationToken,
                    processedLoopStatements, true, false);
                foreach (var incrementor in forStatement.Incrementors)
                {
                    evaluator.Evaluate(incrementor);
                }
                return evaluator.LoopContainer;
            });

    /// <summary>
    /// The state at the head of a loop: the state before it, joined with the state at the end of
    /// its body (and of every continue), the body being walked once from the state where the
    /// condition holds. The loop evaluator leaves the variables assigned in the body unknown, so
    /// one walk covers every iteration; a value first tracked in the body (a call's result, a
    /// parameter first read there) is unknown at the head, as the first iteration has not set it.
    /// A loop walked already within the evaluation of an outer loop is not walked again.
    /// </summary>
    private static VirtualValuesContainer GetLoopContainer(SemanticModelAdapter model, StatementSyntax loopStatement, StatementSyntax body,
        ExpressionSyntax? condition, VirtualValuesContainer container, CancellationToken cancellationToken,
        List<StatementSyntax>? processedLoopStatements, bool isLoopWalker, Func<VirtualValuesContainer, VirtualValuesContainer>? afterBody)
    {
        var head = container.Clone(false);
        if (processedLoopStatements is not null)
        {
            if (isLoopWalker && processedLoopStatements.Contains(body))
            {
                return head;
            }

            if (!processedLoopStatements.Contains(body))
            {
                processedLoopStatements.Add(body);
            }
        }

        var entry = condition is null
            ? head.Clone(false)
            : new VirtualValuesEvaluator(model, condition, head.Clone(false), cancellationToken).GetTrueContainer();

        using var loopEvaluator = new LoopVirtualValuesEvaluator(model, loopStatement, body, entry, cancellationToken, processedLoopStatements);
        loopEvaluator.Evaluate(body);
        var endOfBody = loopEvaluator.LoopContainer;
        foreach (var continueContainer in loopEvaluator.ContinueContainers)
        {
            MergeVirtualValuesContainers(model, continueContainer, endOfBody, false);
        }

        if (afterBody is not null)
        {
            endOfBody = afterBody(endOfBody);
        }
        MergeVirtualValuesContainers(model, endOfBody, head, true);
        return head;
    }

    /// <summary>
    /// Every loop is walked by a loop evaluator when the walk reaches it (GetLoopContainer), so
    /// no loop needs the increments in it taken straight to their bounds.
    /// </summary>
    public static bool ShouldOptimizeLoopEvaluation(SyntaxNode loop) => false;

    /// <summary>
    /// A call may change the fields and properties that the code around it sees (those of this
    /// object and static ones); their values become unknown. With forceReset also those the
    /// container has assigned here.
    /// </summary>
    public static void ResetOuterScopeVariables(SemanticModelAdapter model, SyntaxNode invocation, VirtualValuesContainer container, bool forceReset = true)
    {
        foreach (var variable in container)
        {
            if (!forceReset && variable.GetValue().Assigned)
            {
                continue;
            }

            if (IsOuterScopeVariable(model, variable))
            {
                variable.GetValue().ResetToDefault();
            }
        }
    }

    /// <summary>
    /// Between two yield returns the code that enumerates may change the fields and properties;
    /// their values become unknown.
    /// </summary>
    public static void ResetOuterScopeVariablesForYield(SemanticModelAdapter model, VirtualValuesContainer container)
    {
        foreach (var variable in container)
        {
            if (IsOuterScopeVariable(model, variable))
            {
                variable.GetValue().ResetToDefault();
            }
        }
    }

    /// <summary>
    /// A field or property reached by its name, through this or base, or through a static type.
    /// </summary>
    private static bool IsOuterScopeVariable(SemanticModelAdapter model, IVirtualVariable variable)
    {
        if (variable.GetNode() is not ExpressionSyntax expression)
        {
            return false;
        }

        var symbol = model.GetSymbol(expression);
        if (symbol is not (IFieldSymbol or IPropertySymbol) || symbol is IFieldSymbol { IsConst: true } or IFieldSymbol { IsReadOnly: true })
        {
            return false;
        }

        var owner = GetOwner(expression);
        return owner is null or ThisExpressionSyntax or BaseExpressionSyntax || symbol.IsStatic;
    }

    /// <summary>
    /// True when the two nodes stand in the same member declaration.
    /// </summary>
    private static bool HasCommonParent(SyntaxNode? first, SyntaxNode? second)
        => first is not null && second is not null && first.UpToDeclaration() is { } declaration && declaration == second.UpToDeclaration();

    /// <summary>
    /// True when the expression runs only in some cases within its statement: in the right side
    /// of ?? (and of &amp;&amp; and ||, unless ignoreAndOr), in a branch of ?:, or after ?.
    /// </summary>
    private static bool IsInsideShortCircuitOperator(SyntaxNode expression, bool ignoreAndOr)
    {
        for (var current = expression; current.Parent is not null and not StatementSyntax; current = current.Parent)
        {
            switch (current.Parent)
            {
                case BinaryExpressionSyntax binary when binary.Right == current
                    && (binary.IsKind(SyntaxKind.CoalesceExpression)
                        || !ignoreAndOr && binary.Kind() is SyntaxKind.LogicalAndExpression or SyntaxKind.LogicalOrExpression):
                    return true;
                case ConditionalExpressionSyntax conditional when conditional.Condition != current:
                    return true;
                case ConditionalAccessExpressionSyntax conditionalAccess when conditionalAccess.WhenNotNull == current:
                    return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The state of the parameters of the method declared at definitionNode, taken from the
    /// state at one exit of that method: its variables that stand for the parameters. Null when
    /// the method is not known.
    /// </summary>
    public static VirtualValuesContainer? GetOuterChainsFromContainerIfNotConflictWithCurrentOuterChain(VirtualValuesContainer container,
        SyntaxNode? definitionNode, SyntaxNode invocation)
    {
        if (definitionNode is null)
        {
            return null;
        }

        var parameters = definitionNode.DescendantNodes().OfType<ParameterSyntax>().ToList();
        return new VirtualValuesContainer(container.Where(variable => parameters.Contains(variable.GetNode())).Select(variable => variable.Clone()));
    }

    /// <summary>
    /// True for an expression whose value can be tracked as a variable: a name, this, or a
    /// member or element access.
    /// </summary>
    public static bool ExpressionCanBeValuable(ExpressionSyntax? expression)
        => expression.SkipParenthesize() is IdentifierNameSyntax or ThisExpressionSyntax or MemberAccessExpressionSyntax or ElementAccessExpressionSyntax;
}
