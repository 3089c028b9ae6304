/*
 * Tracks one frequently executed method at a time in instance state. OriginFrequentlyCalledMethod,
 * RuleIssues and NodesWithInterproceduralEvents are set when VisitMethodDeclaration accepts a
 * method and are cleared by the AfterNodeVisit handler it subscribes. Every other Visit entry
 * point first checks that its node lies inside that method, so the walker must visit the method
 * declaration before the nodes within it. Creations, invocations and property reads also call
 * CollectInterproceduralEvents, which stores the callee's matching events together with
 * EstimateFrequency of the calling node.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.Core.VirtualValues;

namespace BelraVex.ObmeRix.Rules.Base;

/// <summary>
/// Base of the optimization rules. A frequently executed method is a per-frame message method
/// (Update, FixedUpdate, LateUpdate, OnGUI …) of a class derived from the game engine's
/// MonoBehaviour. While such a method is walked, the nodes inside it are handed to the
/// Visit…IfFrequent hooks, which add events to RuleIssues; the calls, constructions and property
/// reads that reach source code in other members bring the events that the data-flow engine
/// tracked there (NodesWithInterproceduralEvents). When the method has been walked, ApplyRule and
/// ApplyRuleInterprocedurally report.
/// </summary>
public abstract class FrequentlyExecutedCodeRuleBase<T> : IRule,
    IVisitMethodDeclarationRule,
    IVisitVariableDeclarationRule,
    IVisitObjectCreationExpressionRule,
    IVisitImplicitObjectCreationExpressionRule,
    IVisitInvocationExpressionRule,
    IVisitAssignmentExpressionRule,
    IVisitBinaryExpressionRule,
    IVisitInterpolatedStringExpressionRule,
    IVisitCastExpressionRule,
    IVisitIsPatternExpressionRule,
    IVisitSimpleLambdaExpressionRule,
    IVisitParenthesizedLambdaExpressionRule,
    IVisitAnonymousMethodExpressionRule,
    IVisitMemberAccessExpressionRule
    where T : OptimizationEvent
{
    /// <summary>
    /// Compared with ToDisplayString of each base type, so only the fully qualified name matches.
    /// </summary>
    private const string MonoBehaviourTypeName = "UnityEngine.MonoBehaviour";

    /// <summary>
    /// The engine calls these once per frame or more often.
    /// </summary>
    private static readonly HashSet<string> FrequentlyCalledMethodNames = new HashSet<string>
    {
        "Update", "FixedUpdate", "LateUpdate", "OnGUI",
        "OnPreCull", "OnPreRender", "OnPostRender", "OnRenderObject", "OnWillRenderObject", "OnRenderImage",
        "OnAnimatorMove", "OnAnimatorIK",
    };

    /// <summary>
    /// How many times a loop body is taken to run per run of the code around it, and the share of
    /// runs that take one branch of a condition or a catch clause.
    /// </summary>
    private const float LoopFrequencyFactor = 10f;
    /// <summary>
    /// Share of runs that enter one arm of an if, switch, conditional or ?? right operand; every
    /// arm gets the same share, however many arms there are.
    /// </summary>
    private const float BranchFrequencyFactor = 0.5f;
    /// <summary>
    /// Share of runs that reach a catch clause.
    /// </summary>
    private const float CatchFrequencyFactor = 0.1f;

    /// <summary>
    /// Filled by the hooks of derived rules for the method being walked; emptied when a method
    /// starts and again after ApplyRuleInterprocedurally.
    /// </summary>
    protected List<T> RuleIssues { get; } = new List<T>();

    /// <summary>
    /// One entry per creation, invocation or property read whose source callee yielded at least one
    /// appropriate event.
    /// </summary>
    protected List<InterproceduralNodeEventsInfo> NodesWithInterproceduralEvents { get; } = new List<InterproceduralNodeEventsInfo>();

    /// <summary>
    /// The frequently executed method being walked, or null outside of one.
    /// </summary>
    protected MethodDeclarationSyntax OriginFrequentlyCalledMethod { get; private set; }

    /// <summary>
    /// Null outside a frequently executed method, because OriginFrequentlyCalledMethod is null
    /// there.
    /// </summary>
    protected string OriginFrequentlyCalledMethodName => OriginFrequentlyCalledMethod?.Identifier.ValueText;

    /// <summary>
    /// Called first when the method's walk ends, while RuleIssues still holds that method's events.
    /// </summary>
    protected abstract void ApplyRule(SemanticModelAdapter model, VisitInfo visitInfo, AnalysisResults results);

    /// <summary>
    /// Called second, after ApplyRule, while NodesWithInterproceduralEvents still holds the
    /// collected callee events.
    /// </summary>
    protected abstract void ApplyRuleInterprocedurally(SemanticModelAdapter model, VisitInfo visitInfo, AnalysisResults results);

    /// <summary>
    /// Whether an event tracked in a callee belongs to this rule.
    /// </summary>
    protected abstract bool IsAppropriateEvent(IEvent @event, SemanticModelAdapter model);

    /// <summary>
    /// Clears the rule's own state at the start of each frequently executed method.
    /// </summary>
    protected virtual void Reset()
    {
    }

    public void VisitMethodDeclaration(SemanticModelAdapter model, VisitInfo visitInfo, MethodDeclarationSyntax node, AnalysisResults results)
    {
        // While one method is tracked, any other method declaration is ignored until the handler
        // clears the field, so two walks never share the lists.
        if (OriginFrequentlyCalledMethod != null || !IsFrequentlyCalledMethod(model, node))
            return;

        // Setting this field is what opens every Visit…IfFrequent hook; nodes outside this
        // declaration's span stay filtered out.
        OriginFrequentlyCalledMethod = node;
        RuleIssues.Clear();
        NodesWithInterproceduralEvents.Clear();
        // Reset runs only here, at the start; the handler below clears the base lists but does not
        // call Reset.
        Reset();

        // The lambda captures this rule instance and receives the model, visit info and results
        // through the event arguments, not through the parameters of this call.
        visitInfo.AfterNodeVisit += (sender, e) =>
        {
            // The finally block clears state even when a rule throws, otherwise the guard at the
            // top of this method would block every later frequently executed method.
            try
            {
                ApplyRule(e.Model, e.VisitInfo, e.Results);
                ApplyRuleInterprocedurally(e.Model, e.VisitInfo, e.Results);
            }
            finally
            {
                // Reopens the guard in VisitMethodDeclaration, and makes
                // IsInFrequentlyCalledMethod false for any node until the next method is accepted.
                OriginFrequentlyCalledMethod = null;
                RuleIssues.Clear();
                NodesWithInterproceduralEvents.Clear();
            }
        };
    }

    private static bool IsFrequentlyCalledMethod(SemanticModelAdapter model, MethodDeclarationSyntax node)
    {
        // Only the name is checked, not the parameters, so an overload such as Update(int) also
        // counts; static methods never count.
        if (!FrequentlyCalledMethodNames.Contains(node.Identifier.ValueText) || node.Modifiers.Any(SyntaxKind.StaticKeyword))
            return false;

        // Only methods declared directly in a class qualify; a method in a struct, record or
        // interface fails the pattern.
        if (node.Parent is not ClassDeclarationSyntax classDeclaration || model.GetSymbol(classDeclaration) is not INamedTypeSymbol type)
            return false;

        // Starts from the base type, so any depth of inheritance from MonoBehaviour qualifies, but
        // the class itself being MonoBehaviour does not.
        for (var baseType = type.BaseType; baseType != null; baseType = baseType.BaseType)
        {
            if (baseType.ToDisplayString() == MonoBehaviourTypeName)
                return true;
        }

        return false;
    }

    private bool IsInFrequentlyCalledMethod(SyntaxNode node)
    {
        // The tree check comes first because spans from different syntax trees can overlap by
        // position alone.
        return OriginFrequentlyCalledMethod != null
            && node.SyntaxTree == OriginFrequentlyCalledMethod.SyntaxTree
            && OriginFrequentlyCalledMethod.Span.Contains(node.Span);
    }

    /// <summary>
    /// How often the node runs per run of the frequently executed method: 1 in its straight-line
    /// code, times LoopFrequencyFactor for each loop body around the node and times the branch or
    /// catch factor for each condition branch or catch clause around it. A null node never runs.
    /// </summary>
    protected float EstimateFrequency(SyntaxNode node, SemanticModelAdapter model)
    {
        // A null node counts as never run, so an absent node contributes nothing.
        if (node == null)
            return 0f;

        float frequency = 1f;
        SyntaxNode child = node;
        // Walks upward from the node; each ancestor's case is decided by which child on the path
        // it came through.
        foreach (var ancestor in node.Ancestors())
        {
            // Stops at the first member declaration, the enclosing method. Lambdas and local
            // functions are not members, so loops around them still multiply.
            if (ancestor is MemberDeclarationSyntax)
                break;

            switch (ancestor)
            {
                // In a for loop the body, condition and incrementors repeat, while the initializer
                // runs once; in foreach only the body repeats, since the collection expression is
                // evaluated once.
                case ForStatementSyntax forStatement when child == forStatement.Statement || child == forStatement.Condition
                                                          || forStatement.Incrementors.Contains(child):
                case ForEachStatementSyntax forEach when child == forEach.Statement:
                case WhileStatementSyntax whileStatement when child == whileStatement.Statement || child == whileStatement.Condition:
                case DoStatementSyntax doStatement when child == doStatement.Statement || child == doStatement.Condition:
                    frequency *= LoopFrequencyFactor;
                    break;
                // Both the then-statement and the else clause get 0.5, while the condition runs
                // every time. In an else-if chain the inner if's body gets 0.5 through the outer
                // else and 0.5 again for itself, so 0.25.
                case IfStatementSyntax ifStatement when child != ifStatement.Condition:
                case SwitchSectionSyntax:
                case SwitchExpressionArmSyntax:
                case ConditionalExpressionSyntax conditional when child != conditional.Condition:
                // Only the right operand of a ?? runs conditionally; the left operand is always
                // evaluated.
                case BinaryExpressionSyntax coalesce when coalesce.IsKind(SyntaxKind.CoalesceExpression) && child == coalesce.Right:
                    frequency *= BranchFrequencyFactor;
                    break;
                // Example: a node inside a catch clause within a foreach body gets 1 × 10 × 0.1 =
                // 1, and within two nested for bodies 1 × 10 × 10 = 100.
                case CatchClauseSyntax:
                    frequency *= CatchFrequencyFactor;
                    break;
            }

            // Moves the child up one level so the next ancestor is compared against the node
            // directly beneath it on the path.
            child = ancestor;
        }

        return frequency;
    }

    /// <summary>
    /// Records the events that the data-flow engine tracked in the source member that the node
    /// reaches, with the node's own frequency.
    /// </summary>
    private void CollectInterproceduralEvents(SemanticModelAdapter model, VisitInfo visitInfo, ExpressionSyntax node)
    {
        var callee = model.GetSymbol(node);
        // Skips unresolved symbols and members with no source declaration, such as library
        // methods, because the data-flow engine holds no events for them.
        if (callee == null || callee.DeclaringSyntaxReferences.Length == 0)
            return;

        // The visit info of an expression holds no values of its own: the values at the node are
        // found through the enclosing statements.
        var container = VirtualValuesFinder.Create(model, visitInfo, node).GetVirtualValuesContainer(node);
        // Uses the walker's timeout and cancellation token. A null result is kept null by ?. and
        // then treated as having no events.
        var events = VirtualValuesUtils.FindInterproceduralEvents(node, model, container,
                                                                   visitInfo.ParentContainer.Walker.TimeoutAndGlobalCancellationToken)
                                       ?.Where(@event => IsAppropriateEvent(@event, model))
                                       .ToList();
        if (events == null || events.Count == 0)
            return;

        // The frequency of the calling node is estimated here, at the point of the call inside the
        // frequently executed method.
        NodesWithInterproceduralEvents.Add(new InterproceduralNodeEventsInfo(node, events, EstimateFrequency(node, model)));
    }

    #region Visit hooks
    /// <summary>
    /// Empty defaults: a derived rule overrides only the hooks it needs, and each hook is reached
    /// only for nodes inside the tracked method.
    /// </summary>
    protected virtual void VisitVariableDeclarationIfFrequent(SemanticModelAdapter model, VisitInfo visitInfo, VariableDeclarationSyntax node, AnalysisResults results) { }
    protected virtual void VisitObjectCreationExpressionIfFrequent(SemanticModelAdapter model, VisitInfo visitInfo, ObjectCreationExpressionSyntax node, AnalysisResults results) { }
    protected virtual void VisitImplicitObjectCreationExpressionIfFrequent(SemanticModelAdapter model, VisitInfo visitInfo, ImplicitObjectCreationExpressionSyntax node, AnalysisResults results) { }
    protected virtual void VisitInvocationExpressionIfFrequent(SemanticModelAdapter model, VisitInfo visitInfo, InvocationExpressionSyntax node, AnalysisResults results) { }
    protected virtual void VisitAssignmentExpressionIfFrequent(SemanticModelAdapter model, VisitInfo visitInfo, AssignmentExpressionSyntax node, AnalysisResults results) { }
    protected virtual void VisitBinaryExpressionIfFrequent(SemanticModelAdapter model, VisitInfo visitInfo, BinaryExpressionSyntax node, AnalysisResults results) { }
    protected virtual void VisitInterpolatedStringExpressionIfFrequent(SemanticModelAdapter model, VisitInfo visitInfo, InterpolatedStringExpressionSyntax node, AnalysisResults results) { }
    protected virtual void VisitCastExpressionIfFrequent(SemanticModelAdapter model, VisitInfo visitInfo, CastExpressionSyntax node, AnalysisResults results) { }
    protected virtual void VisitIsPatternExpressionIfFrequent(SemanticModelAdapter model, VisitInfo visitInfo, IsPatternExpressionSyntax node, AnalysisResults results) { }
    protected virtual void VisitSimpleLambdaExpressionIfFrequent(SemanticModelAdapter model, VisitInfo visitInfo, SimpleLambdaExpressionSyntax node, AnalysisResults results) { }
    protected virtual void VisitParenthesizedLambdaExpressionIfFrequent(SemanticModelAdapter model, VisitInfo visitInfo, ParenthesizedLambdaExpressionSyntax node, AnalysisResults results) { }
    protected virtual void VisitAnonymousMethodExpressionIfFrequent(SemanticModelAdapter model, VisitInfo visitInfo, AnonymousMethodExpressionSyntax node, AnalysisResults results) { }
    protected virtual void VisitMemberAccessExpressionIfFrequent(SemanticModelAdapter model, VisitInfo visitInfo, MemberAccessExpressionSyntax node, AnalysisResults results) { }

    /// <summary>
    /// Declarations, assignments, binary, interpolated, cast, pattern and lambda nodes call only
    /// their hooks; they collect no callee events.
    /// </summary>
    public void VisitVariableDeclaration(SemanticModelAdapter model, VisitInfo visitInfo, VariableDeclarationSyntax node, AnalysisResults results)
    {
        if (IsInFrequentlyCalledMethod(node))
            VisitVariableDeclarationIfFrequent(model, visitInfo, node, results);
    }

    public void VisitObjectCreationExpression(SemanticModelAdapter model, VisitInfo visitInfo, ObjectCreationExpressionSyntax node, AnalysisResults results)
    {
        if (!IsInFrequentlyCalledMethod(node))
            return;
        VisitObjectCreationExpressionIfFrequent(model, visitInfo, node, results);
        // The hook runs before collection, and both see the same node.
        CollectInterproceduralEvents(model, visitInfo, node);
    }

    public void VisitImplicitObjectCreationExpression(SemanticModelAdapter model, VisitInfo visitInfo, ImplicitObjectCreationExpressionSyntax node, AnalysisResults results)
    {
        if (!IsInFrequentlyCalledMethod(node))
            return;
        VisitImplicitObjectCreationExpressionIfFrequent(model, visitInfo, node, results);
        CollectInterproceduralEvents(model, visitInfo, node);
    }

    public void VisitInvocationExpression(SemanticModelAdapter model, VisitInfo visitInfo, InvocationExpressionSyntax node, AnalysisResults results)
    {
        if (!IsInFrequentlyCalledMethod(node))
            return;
        VisitInvocationExpressionIfFrequent(model, visitInfo, node, results);
        CollectInterproceduralEvents(model, visitInfo, node);
    }

    /// <summary>
    /// An assignment through a property setter is not collected as a call here; only the hook sees
    /// it.
    /// </summary>
    public void VisitAssignmentExpression(SemanticModelAdapter model, VisitInfo visitInfo, AssignmentExpressionSyntax node, AnalysisResults results)
    {
        if (IsInFrequentlyCalledMethod(node))
            VisitAssignmentExpressionIfFrequent(model, visitInfo, node, results);
    }

    public void VisitBinaryExpression(SemanticModelAdapter model, VisitInfo visitInfo, BinaryExpressionSyntax node, AnalysisResults results)
    {
        if (IsInFrequentlyCalledMethod(node))
            VisitBinaryExpressionIfFrequent(model, visitInfo, node, results);
    }

    public void VisitInterpolatedStringExpression(SemanticModelAdapter model, VisitInfo visitInfo, InterpolatedStringExpressionSyntax node, AnalysisResults results)
    {
        if (IsInFrequentlyCalledMethod(node))
            VisitInterpolatedStringExpressionIfFrequent(model, visitInfo, node, results);
    }

    public void VisitCastExpression(SemanticModelAdapter model, VisitInfo visitInfo, CastExpressionSyntax node, AnalysisResults results)
    {
        if (IsInFrequentlyCalledMethod(node))
            VisitCastExpressionIfFrequent(model, visitInfo, node, results);
    }

    public void VisitIsPatternExpression(SemanticModelAdapter model, VisitInfo visitInfo, IsPatternExpressionSyntax node, AnalysisResults results)
    {
        if (IsInFrequentlyCalledMethod(node))
            VisitIsPatternExpressionIfFrequent(model, visitInfo, node, results);
    }

    public void VisitSimpleLambdaExpression(SemanticModelAdapter model, VisitInfo visitInfo, SimpleLambdaExpressionSyntax node, AnalysisResults results)
    {
        if (IsInFrequentlyCalledMethod(node))
            VisitSimpleLambdaExpressionIfFrequent(model, visitInfo, node, results);
    }

    public void VisitParenthesizedLambdaExpression(SemanticModelAdapter model, VisitInfo visitInfo, ParenthesizedLambdaExpressionSyntax node, AnalysisResults results)
    {
        if (IsInFrequentlyCalledMethod(node))
            VisitParenthesizedLambdaExpressionIfFrequent(model, visitInfo, node, results);
    }

    public void VisitAnonymousMethodExpression(SemanticModelAdapter model, VisitInfo visitInfo, AnonymousMethodExpressionSyntax node, AnalysisResults results)
    {
        if (IsInFrequentlyCalledMethod(node))
            VisitAnonymousMethodExpressionIfFrequent(model, visitInfo, node, results);
    }

    /// <summary>
    /// For a call such as a.B() this node's symbol is the method, so collection is left to
    /// VisitInvocationExpression and the call is not counted twice.
    /// </summary>
    public void VisitMemberAccessExpression(SemanticModelAdapter model, VisitInfo visitInfo, MemberAccessExpressionSyntax node, AnalysisResults results)
    {
        if (!IsInFrequentlyCalledMethod(node))
            return;
        VisitMemberAccessExpressionIfFrequent(model, visitInfo, node, results);
        // Only property reads collect callee events; field and method-group accesses do not.
        if (model.GetSymbol(node) is IPropertySymbol)
            CollectInterproceduralEvents(model, visitInfo, node);
    }
    #endregion
}
