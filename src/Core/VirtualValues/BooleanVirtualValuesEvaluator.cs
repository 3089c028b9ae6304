/*
 * Works out a condition's truth value by three-valued logic, with null meaning unknown. Evaluate
 * first asks the semantic model for a compile-time boolean constant. Failing that, it handles !,
 * && and || by calling itself on their operands, and sends the six comparison operators to
 * EvaluateComparison. Any other expression falls back to the boolean value VirtualValuesUtils
 * tracks in the container. EvaluateComparison picks one of three routes: the null state of a
 * reference compared with a null literal, the integer bounds of both operands, or a recursive
 * evaluation of two booleans.
 */
using System.Numerics;
using System.Threading;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;

namespace BelraVex.ObmeRix.Core.VirtualValues;

/// <summary>
/// Works out whether a condition is always true or always false in a state of the tracked
/// variables: Evaluate gives true or false when the value is known, null when it is not.
/// </summary>
public class BooleanVirtualValuesEvaluator
{
    private readonly SemanticModelAdapter _model;
    private readonly ExpressionSyntax _expression;
    private readonly VirtualValuesContainer _container;
    private readonly bool _analyzeFullExpression;
    private readonly bool _descendOutOfInvocation;
    private readonly CancellationToken _cancellationToken;

    /// <summary>
    /// Defaults: both analysis flags on and a token that is never cancelled.
    /// </summary>
    public BooleanVirtualValuesEvaluator(SemanticModelAdapter model, ExpressionSyntax expression, VirtualValuesContainer container)
        : this(model, expression, container, true, true, default)
    {
    }

    /// <summary>
    /// With analyzeFullExpression the expression is evaluated within the whole expression that
    /// holds it; with descendOutOfInvocation the evaluation may look past a call that holds it.
    /// </summary>
    public BooleanVirtualValuesEvaluator(SemanticModelAdapter model, ExpressionSyntax expression, VirtualValuesContainer container,
        bool analyzeFullExpression, bool descendOutOfInvocation, CancellationToken cancellationToken)
    {
        _model = model;
        _expression = expression;
        // A null container becomes an empty one, so the VirtualValuesUtils calls never receive
        // null.
        _container = container ?? new VirtualValuesContainer();
        _analyzeFullExpression = analyzeFullExpression;
        _descendOutOfInvocation = descendOutOfInvocation;
        _cancellationToken = cancellationToken;
    }

    public bool? Evaluate() => Evaluate(_expression);

    private bool? Evaluate(ExpressionSyntax? expression)
    {
        if (expression is null)
        {
            return null;
        }

        // Checked on every recursive step, so a deep chain of && and || can still be stopped.
        _cancellationToken.ThrowIfCancellationRequested();
        var constant = _model.GetConstantValue(expression);
        if (constant.HasValue && constant.Value is bool constantValue)
        {
            return constantValue;
        }

        switch (expression.SkipParenthesize())
        {
            case PrefixUnaryExpressionSyntax { RawKind: (int)SyntaxKind.LogicalNotExpression } not:
                // The lifted ! keeps null as null, so an unknown operand stays unknown.
                return !Evaluate(not.Operand);
            case BinaryExpressionSyntax { RawKind: (int)SyntaxKind.LogicalAndExpression } and:
            {
                var left = Evaluate(and.Left);
                // Left false gives false without evaluating the right side. Otherwise the right
                // side is evaluated even when left is unknown, so null && false still gives false.
                // Only two trues give true.
                return left == false ? false : Evaluate(and.Right) is var right && right == false ? false : left == true && right == true ? true : null;
            }
            case BinaryExpressionSyntax { RawKind: (int)SyntaxKind.LogicalOrExpression } or:
            {
                var left = Evaluate(or.Left);
                // Mirror of &&: left true gives true at once, a true right side gives true, two
                // falses give false, and anything else stays unknown.
                return left == true ? true : Evaluate(or.Right) is var right && right == true ? true : left == false && right == false ? false : null;
            }
            case BinaryExpressionSyntax binary when IsComparison(binary.Kind()):
                return EvaluateComparison(binary);
        }

        var value = VirtualValuesUtils.GetBooleanVirtualValue(_model, _container, expression, _analyzeFullExpression,
            _cancellationToken, _descendOutOfInvocation);
        // Only a value in the Set state is known; any other state gives null.
        return value.State == VirtualState.Set ? value.Value : null;
    }

    private static bool IsComparison(SyntaxKind kind) => kind is SyntaxKind.EqualsExpression or SyntaxKind.NotEqualsExpression
        or SyntaxKind.GreaterThanExpression or SyntaxKind.LessThanExpression
        or SyntaxKind.GreaterThanOrEqualExpression or SyntaxKind.LessThanOrEqualExpression;

    /// <summary>
    /// A comparison whose result follows from the tracked values of its operands: integer bounds,
    /// the null state of a reference compared with null, or two known booleans.
    /// </summary>
    private bool? EvaluateComparison(BinaryExpressionSyntax binary)
    {
        var kind = binary.Kind();
        var isEquality = kind is SyntaxKind.EqualsExpression or SyntaxKind.NotEqualsExpression;
        bool? result = null;

        // A null literal on either side decides the route. Ordering comparisons such as x > null
        // give unknown.
        if (IsNullLiteral(binary.Right) || IsNullLiteral(binary.Left))
        {
            if (!isEquality)
            {
                return null;
            }

            var operand = IsNullLiteral(binary.Right) ? binary.Left : binary.Right;
            // IsNull answers ==. The negation for != happens at the end, and a missing reference
            // value stays null through ?.
            result = VirtualValuesUtils.GetReferenceVirtualValue(_model, _container, operand, _analyzeFullExpression, _cancellationToken, _descendOutOfInvocation)?.IsNull;
        }
        else if (_model.GetTypeSymbol(binary.Left).GetSpecialType().IsIntegerType() && _model.GetTypeSymbol(binary.Right).GetSpecialType().IsIntegerType())
        {
            var left = VirtualValuesUtils.GetIntegerVirtualValue(_model, _container, binary.Left, _analyzeFullExpression, _cancellationToken, _descendOutOfInvocation);
            var right = VirtualValuesUtils.GetIntegerVirtualValue(_model, _container, binary.Right, _analyzeFullExpression, _cancellationToken, _descendOutOfInvocation);
            // The bounds are what the value may be, also for a value that is not fully known
            // (a parameter narrowed by a condition).
            if (left.GetRanges().Count == 0 || right.GetRanges().Count == 0)
            {
                // Without ranges there are no bounds to compare, so the result is unknown.
                return null;
            }

            BigInteger leftMin = left.GetMinBound(), leftMax = left.GetMaxBound(), rightMin = right.GetMinBound(), rightMax = right.GetMaxBound();
            // For x in [0,5] and y in [10,20], x < y gives true because 5 < 10. For equality, two
            // single equal values give true, while disjoint bounds or an empty left & right give
            // false.
            result = kind switch
            {
                SyntaxKind.LessThanExpression => leftMax < rightMin ? true : leftMin >= rightMax ? false : null,
                SyntaxKind.LessThanOrEqualExpression => leftMax <= rightMin ? true : leftMin > rightMax ? false : null,
                SyntaxKind.GreaterThanExpression => leftMin > rightMax ? true : leftMax <= rightMin ? false : null,
                SyntaxKind.GreaterThanOrEqualExpression => leftMin >= rightMax ? true : leftMax < rightMin ? false : null,
                _ => leftMin == leftMax && rightMin == rightMax && leftMin == rightMin ? true
                    : leftMax < rightMin || rightMax < leftMin || AssignedValRelatedToConditionAnnotation.IsEmptyValue(left & right) ? false : null,
            };
            // This route returns here, so != is negated once and the final negation below is not
            // reached.
            return kind == SyntaxKind.NotEqualsExpression ? !result : result;
        }
        else if (isEquality && _model.GetTypeSymbol(binary.Left).GetSpecialType() == SpecialType.System_Boolean)
        {
            var left = Evaluate(binary.Left);
            var right = Evaluate(binary.Right);
            // Equality holds only when both sides are known. Here the right operand's type is not
            // checked.
            result = left.HasValue && right.HasValue ? left == right : null;
        }

        // Negates the null and boolean routes for !=; an unknown result stays null.
        return kind == SyntaxKind.NotEqualsExpression ? !result : result;
    }

    private static bool IsNullLiteral(ExpressionSyntax expression) =>
        expression.SkipParenthesize() is LiteralExpressionSyntax literal && literal.IsKind(SyntaxKind.NullLiteralExpression);
}
