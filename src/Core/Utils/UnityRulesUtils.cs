/*
 * Checks a binary arithmetic expression and its parent for one pattern, reports it through a
 * caller-supplied callback, and defines the event record for such sites. The callback runs only
 * when all of these hold: the expression is multiply/divide or add/subtract, and its left operand
 * is not itself a binary expression and has a type for which IsBaseType is false. The right
 * operand's type must pass IsBaseType, and the parent must be an operation of the same priority
 * group whose right operand's type also passes IsBaseType.
 */
using System.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Core.VirtualValues;
using BelraVex.ObmeRix.Rules.Base;

namespace BelraVex.ObmeRix.Core.Utils;

public static class UnityRulesUtils
{
    private static List<List<SyntaxKind>> _mathOperationGroupsByPriority = new ()
    {
        new List<SyntaxKind>
        {
            SyntaxKind.MultiplyExpression,
            SyntaxKind.DivideExpression,
        },
        new List<SyntaxKind>
        {
            SyntaxKind.AddExpression,
            SyntaxKind.SubtractExpression
        }
    };

    public static void AppendEventNoOptimizedMathOperationIfNecessary(BinaryExpressionSyntax operation, SemanticModelAdapter model, Action appendEventFunc)
    {
        // Группа арифметических операций с более приоритетной
        var arithmeticOperationsWithPriority =
            _mathOperationGroupsByPriority.FirstOrDefault(g => g.Contains(operation.Kind()));

        if (arithmeticOperationsWithPriority == null)
        {
            return;
        }

        var leftOperandType = model.GetTypeSymbol(operation.Left);
        if (leftOperandType == null)
        {
            return;
        }

        var rightOperandType = model.GetTypeSymbol(operation.Right);

        // Requiring a non-binary left operand means only the innermost operation of a left-nested
        // chain can fire: in ((a * b) * c) * d, only a * b qualifies. Example: with a failing
        // IsBaseType and b and c passing it, a * b * c fires, while a * b + c does not, because +
        // is in the other group.
        if (rightOperandType == null
            || operation.Left.SkipParenthesizeCastAndAs() is BinaryExpressionSyntax
            || leftOperandType.IsBaseType()
            || !rightOperandType.IsBaseType())
        {
            return;
        }

        if (operation.ParentSkippingParenthesized() is BinaryExpressionSyntax parentOperation &&
            arithmeticOperationsWithPriority.Contains(parentOperation.Kind()))
        {
            var parentOperationRightOperandType = model.GetTypeSymbol(parentOperation.Right);
            if (parentOperationRightOperandType != null && parentOperationRightOperandType.IsBaseType()) {
                appendEventFunc();
            }
        }
    }

    public class UnoptimizedMathOperationInfo : OptimizationEvent, IEventInfo
    {
        public UnoptimizedMathOperationInfo(SyntaxNode site, SyntaxNode complexValNode, float estimatedFrequency)
            : base(site, estimatedFrequency)
        {
            ComplexValNode = complexValNode;
            EstimatedFrequency = estimatedFrequency;
        }

        public SyntaxNode ComplexValNode { get; }

        public float EstimatedFrequency { get; }

        public override IInterproceduralEvent Clone()
        {
            return new UnoptimizedMathOperationInfo(Site, ComplexValNode, EstimatedFrequency);
        }
    }
}
