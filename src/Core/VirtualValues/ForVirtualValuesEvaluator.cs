/*
 * Tracks integer virtual values for variables changed by ++ and -- inside a loop statement, on top
 * of the block evaluator's visiting. The constructor binds the given container to the first
 * visit-info entry and builds a processor tied to this evaluator. For each prefix or postfix unary
 * expression, the base visit runs first. Then, for integer operands, the operand's value from the
 * container is shifted by one in place and its origin is reset to the operand, and properties that
 * depend on the operand are reset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.CSharp;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;

namespace BelraVex.ObmeRix.Core.VirtualValues;

/// <summary>Class for determining virtual values in loops</summary>
public class ForVirtualValuesEvaluator : BlockVirtualValuesEvaluator
{
    /// <summary>Virtual values container</summary>
    public VirtualValuesContainer Container { get; private set; }

    /// <summary>Class constructor</summary>
    /// <param name="model"> Semantic model of the document whose SyntaxTree contains the loopStatement node</param>
    /// <param name="loopStatement">The source node of the loop statement (WhileStatement, ForStatement, etc.) where virtual values are computed</param>
    public ForVirtualValuesEvaluator(SemanticModelAdapter model, StatementSyntax loopStatement,
        VirtualValuesContainer container, CancellationToken cancellationToken = default)
        : base(model, loopStatement, cancellationToken)
    {
        Container = container;
        // Points the first visit-info entry at the caller's container, so updates made during the
        // visit land in that same container.
        VisitInfoContainer.First().VirtualValues = Container;
        VirtualValuesProcessor = new VirtualValuesProcessor(model, VisitInfoContainer, true, this);
    }

    private void ProcessIncrementAndDecrement(ExpressionSyntax operand, SyntaxKind kind)
    {
        Model.GetSymbol(operand);
        if (TypeUtils.IsIntegerType(Model.GetTypeSymbol(operand).GetSpecialType()))
        {
            var value = VirtualValuesUtils.GetIntegerVirtualValue(
                Model, Container, operand, cancellationToken: TimeoutAndGlobalCancellationToken);
            if (kind is SyntaxKind.PreIncrementExpression or SyntaxKind.PostIncrementExpression)
            {
                // When the upper bound already equals the value from GetMaxValue, that constant is
                // excluded before the increment is applied.
                if (value.GetMaxBound() == value.GetMaxValue())
                {
                    value.ExcludeConstant(value.GetMaxValue());
                }

                value.CopyFrom(IntegerVirtualValue.IncrementValue(value));
                value.Assigned = true;
            }

            if (kind is SyntaxKind.PreDecrementExpression or SyntaxKind.PostDecrementExpression)
            {
                // Mirror of the increment case: a lower bound equal to the value from GetMinValue
                // is excluded before decrementing.
                if (value.GetMinBound() == value.GetMinValue())
                {
                    value.ExcludeConstant(value.GetMinValue());
                }

                value.CopyFrom(IntegerVirtualValue.DecrementValue(value));
                value.Assigned = true;
            }

            // Earlier value origins are dropped, and the operand becomes the single recorded
            // origin.
            value.RemoveAnnotations(OriginType.Value);
            value.AppendOrigin(operand, OriginType.Value);
        }

        // Runs for every visited unary expression, whatever its kind or operand type.
        VirtualValuesUtils.ResetDependentProperties(Model, operand, Container);
    }

    /// <summary>Visit prefix unary expression</summary>
    public override void VisitPrefixUnaryExpression(PrefixUnaryExpressionSyntax node)
    {
        // The base visit runs first, so expressions nested inside the operand are processed before
        // the outer update.
        base.VisitPrefixUnaryExpression(node);
        ProcessIncrementAndDecrement(node.Operand, node.Kind());
    }

    /// <summary>Visit postfix unary expression</summary>
    public override void VisitPostfixUnaryExpression(PostfixUnaryExpressionSyntax node)
    {
        base.VisitPostfixUnaryExpression(node);
        ProcessIncrementAndDecrement(node.Operand, node.Kind());
    }
}
