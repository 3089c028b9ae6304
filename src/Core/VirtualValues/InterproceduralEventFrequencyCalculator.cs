using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;

namespace BelraVex.ObmeRix.Core.VirtualValues;

/// <summary>
/// How often a node runs per run of the method body being walked (one calculator per body): 1
/// in straight-line code, times LoopFactor inside each loop, times the share of each branch
/// (if, ?:, switch) around it. A return, break or continue in a branch lowers the frequency of
/// the code after that branch by the branch's share.
/// </summary>
public class InterproceduralEventFrequencyCalculator
{
    private const float LoopFactor = 10f;
    private const float BranchFactor = 0.5f;

    private sealed class Frame
    {
        public Frame(SyntaxNode? scope, float factor, bool isBranch)
        {
            Scope = scope;
            Factor = factor;
            IsBranch = isBranch;
        }

        /// <summary>
        /// The node the frame applies to; null for every node walked while the frame is open.
        /// </summary>
        public SyntaxNode? Scope { get; }

        public float Factor { get; }

        public bool IsBranch { get; }

        /// <summary>
        /// Lowered by branches inside the frame that leave it early.
        /// </summary>
        public float Tail { get; set; } = 1f;

        public bool Jumped { get; set; }

        public bool AppliesTo(SyntaxNode node) => Scope is null || Scope == node || Scope.Contains(node);
    }

    private readonly List<Frame> _frames = new();

    private float _bodyTail = 1f;

    /// <summary>
    /// The runs of the node per run of the method body.
    /// </summary>
    public float CalculateFrequency(SyntaxNode node)
    {
        float frequency = _bodyTail;
        foreach (var frame in _frames)
        {
            if (frame.AppliesTo(node))
            {
                frequency *= frame.Factor * frame.Tail;
            }
        }

        return frequency;
    }

    public void OnEnteringIfStatement(IfStatementSyntax ifStatement, VirtualValuesContainer container, SemanticModelAdapter model)
    {
        var (whenTrue, whenFalse) = GetBranchFactors(ifStatement.Condition, model);
        _frames.Add(new Frame(ifStatement.Statement, whenTrue, true));
        _frames.Add(new Frame(ifStatement.Else?.Statement, whenFalse, true));
    }

    public void OnExitingIfStatement() => PopBranches(2);

    public void OnEnteringConditionExpression(ConditionalExpressionSyntax conditional, VirtualValuesContainer container, SemanticModelAdapter model)
    {
        var (whenTrue, whenFalse) = GetBranchFactors(conditional.Condition, model);
        _frames.Add(new Frame(conditional.WhenTrue, whenTrue, true));
        _frames.Add(new Frame(conditional.WhenFalse, whenFalse, true));
    }

    public void OnExitingConditionExpression(ConditionalExpressionSyntax conditional) => PopBranches(2);

    public void OnEnteredSwitch() => _frames.Add(new Frame(null, BranchFactor, true));

    public void OnExitingSwitch() => PopBranches(1);

    public void OnEnteringCycle() => _frames.Add(new Frame(null, LoopFactor, false));

    public void OnExitingCycle()
    {
        var index = _frames.FindLastIndex(frame => !frame.IsBranch);
        if (index >= 0)
        {
            _frames.RemoveRange(index, _frames.Count - index);
        }
    }

    public void OnReturnStatement() => MarkJump();

    public void OnBreak() => MarkJump();

    public void OnContinue() => MarkJump();

    private void MarkJump()
    {
        var branch = _frames.LastOrDefault(frame => frame.IsBranch);
        if (branch is not null)
        {
            branch.Jumped = true;
        }
    }

    /// <summary>
    /// Closes the last branch frames; a branch that was left early lowers the code after it,
    /// in the frame around it (or the body itself).
    /// </summary>
    private void PopBranches(int count)
    {
        float tail = 1f;
        for (int i = 0; i < count && _frames.Count > 0; i++)
        {
            var frame = _frames[_frames.Count - 1];
            _frames.RemoveAt(_frames.Count - 1);
            if (frame.Jumped)
            {
                tail *= 1f - frame.Factor;
            }
        }

        if (_frames.Count > 0)
        {
            _frames[_frames.Count - 1].Tail *= tail;
        }
        else
        {
            _bodyTail *= tail;
        }
    }

    private static (float whenTrue, float whenFalse) GetBranchFactors(ExpressionSyntax condition, SemanticModelAdapter model)
    {
        var constant = model.GetConstantValue(condition);
        if (constant.HasValue && constant.Value is bool value)
        {
            return value ? (1f, 0f) : (0f, 1f);
        }

        return (BranchFactor, BranchFactor);
    }
}
