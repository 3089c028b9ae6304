/*
 * Reports assignments whose bitwise operation cannot change the target: OR with zero, AND with all
 * bits set, or AND with an inverted sub-expression that works out to zero.
 * VisitAssignmentExpression hands each assignment to ApplyRuleV3060, which routes by operator. For
 * `|=` and `&=` it checks the right side directly. For plain `=` it first needs the form `x = x |
 * y` or `x = x & y`, then checks the other operand the same way. Zero written through a member
 * named "none" and zero-valued TypeAttributes names are exempt. A non-constant operand goes to
 * CheckAssignment, which uses value ranges inferred from control flow to show that it is zero.
 */
using System;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.Core.VirtualValues;
using EvbenorReportsLibrary.AnalyzerReport.Enums;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
    public class V3060CSharpRule : ISingleErrorCodeRule, IVisitAssignmentExpressionRule
    {
        public const string errorCode = "V3060";

        /// <summary>
        /// Identifier names of TypeAttributes members. Their token values are matched against a
        /// zero-valued TypeAttributes expression, and a match keeps an OR with that expression from
        /// being reported.
        /// </summary>
        private static readonly string[] typesAttributes = new string[]
        {
            nameof(System.Reflection.TypeAttributes.NotPublic),
            nameof(System.Reflection.TypeAttributes.AutoLayout),
            nameof(System.Reflection.TypeAttributes.Class),
            nameof(System.Reflection.TypeAttributes.AnsiClass),
        };
        /// <summary>
        /// Compared case-insensitively against token text and enum member names, so a zero or mask
        /// spelled through a "None" member counts as deliberate and is not reported.
        /// </summary>
        private const string constNone = "none";

        public AnalyzerType AnalyzerType => AnalyzerType.CSharp;
        public string ErrorCode => errorCode;
        public uint Level => 3;
        public uint CWEId => 682;

        public void VisitAssignmentExpression(SemanticModelAdapter model, VisitInfo visitInfo, AssignmentExpressionSyntax node, AnalysisResults results)
        {
            if (ApplyRuleV3060(model, visitInfo, node))
            {
                // The verbose message names the assignment target, using the normalized text of
                // the left side.
                results.AppendError(
                    this,
                    node,
                    string.Format(AnalyzerResources.V3060Message),
                    string.Format(AnalyzerResources.V3060VerboseMessage, node.Left.GetNormalizedText())
                    );
            }
        }

        private bool ApplyRuleV3060(SemanticModelAdapter model, VisitInfo visitInfo, AssignmentExpressionSyntax node)
        {
            if (node.OperatorToken.IsKind(SyntaxKind.BarEqualsToken))
            {
                return CheckOrAssignment(model, visitInfo, node.Right);
            }

            if (node.OperatorToken.IsKind(SyntaxKind.AmpersandEqualsToken))
            {
                return CheckAndAssignment(model, visitInfo, node.Right);
            }

            // Any other compound operator, such as `+=` or `^=`, is never reported.
            return node.OperatorToken.IsKind(SyntaxKind.EqualsToken) && CheckSimpleAssignment(model, visitInfo, node);
        }

        private bool CheckSimpleAssignment(SemanticModelAdapter model, VisitInfo visitInfo, AssignmentExpressionSyntax node)
        {
            var op1 = node.Left.SkipParenthesize();
            // The right side must be a `|` or `&` binary expression after parentheses are removed;
            // anything else ends the check.
            if (node.Right.SkipParenthesize() is not BinaryExpressionSyntax exprParentheses ||
                !exprParentheses.OperatorToken.IsKind(SyntaxKind.BarToken) &&
                !exprParentheses.OperatorToken.IsKind(SyntaxKind.AmpersandToken))
            {
                return false;
            }

            ExpressionSyntax op2 = null;

            // The target is compared with the left operand first. For `x = x | x` both sides
            // match, and the left match wins, so op2 becomes the right operand.
            if (SyntaxNodeUtils.CompareExpressions(
                model,
                op1,
                exprParentheses.Left.SkipParenthesize(),
                SyntaxNodeUtils.NodesComparrisonOptions.None))
            {
               op2 = exprParentheses.Right;
            }

            // Handles the mirrored form, such as `x = 0 | x`, where the target is the right
            // operand.
            if (op2 is null &&
                SyntaxNodeUtils.CompareExpressions(
                model,
                op1,
                exprParentheses.Right.SkipParenthesize(),
                SyntaxNodeUtils.NodesComparrisonOptions.None))
            {
                op2 = exprParentheses.Left;
            }

            if (op2 is null)
            {
                return false;
            }

            // The operator of the matched expression decides the check, so `x = x & y` is treated
            // exactly like `x &= y`.
            switch (exprParentheses.OperatorToken.RawKind)
            {
                case (int) SyntaxKind.BarToken:
                    return CheckOrAssignment(model, visitInfo, op2);
                case (int) SyntaxKind.AmpersandToken:
                    return CheckAndAssignment(model, visitInfo, op2);
            }

            return false;
        }

        private bool CheckOrAssignment(SemanticModelAdapter model, VisitInfo visitInfo, ExpressionSyntax expression)
        {
            var constantValueOp2 = model.GetConstantValue(expression);

            // Compares the string form with "0", so any constant whose zero prints as "0"
            // qualifies. A null constant or a non-constant expression falls through to the binary
            // sub-expression check.
            if (constantValueOp2.Value != null &&
                constantValueOp2.Value.ToString() == "0")
            {
                var typeSymbol = model.GetTypeSymbol(expression);
                if (typeSymbol is
                {
                    TypeKind: TypeKind.Enum
                })
                {
                    if (typeSymbol.GetAttributes().Any(a => a.AttributeClass.FullName() == typeof(FlagsAttribute).FullName))
                    {
                        // A zero member of a [Flags] enum reached through the type name, as in `f
                        // |= Flags.None`, is not reported. A zero from a literal or a variable of
                        // that enum type still is.
                        if (expression is MemberAccessExpressionSyntax memberAccess)
                        {
                            var expressionType = model.GetSymbol(memberAccess.Expression)?.Kind;
                            if (expressionType == SymbolKind.NamedType)
                            {
                                return false;
                            }
                        }
                    }
                }

                // typeSymbol can be null here, and the null-conditional then gives null, which
                // skips this branch. A zero TypeAttributes value is reported only when none of its
                // tokens is one of the listed member names.
                if (typeSymbol?.FullName() == typeof(System.Reflection.TypeAttributes).FullName)
                {
                    return !expression.DescendantTokens().Any(dt =>
                    {
                        var types = typesAttributes;

                        return types.Contains(dt.Value);
                    });
                }

                return true;
            }

            // A non-constant right side is analyzed only if it is a binary expression, such as `x
            // |= a & b`, where a zero result makes the OR a no-op.
            if (expression.SkipParenthesize() is not BinaryExpressionSyntax expr2)
            {
                return false;
            }

            return CheckAssignment(model, visitInfo, expr2);
        }

        private bool CheckAndAssignment(SemanticModelAdapter model, VisitInfo visitInfo, ExpressionSyntax expression)
        {
            var constantValueOp2 = model.GetConstantValue(expression);

            if (constantValueOp2.HasValue)
            {
                // A constant that contains any token reading "none" is not judged by its value and
                // falls through to the `~` check instead. Otherwise only a constant printing as
                // "-1" is reported. For example, in `x &= -1` every bit is set, so x keeps its
                // value.
                if (expression.DescendantTokens().All(t => t.ValueText.ToLower() != constNone))
                {
                    return constantValueOp2.Value != null && constantValueOp2.Value.ToString() == "-1";
                }
            }

            var invertExpression = expression.SkipParenthesize();
            
            // Only the form `~(binary)` is examined further. If the inner expression is zero, the
            // inversion sets every bit, as in `x &= ~(a << b)` with a zero.
            if (invertExpression is not PrefixUnaryExpressionSyntax invertExpr ||
                !invertExpr.OperatorToken.IsKind(SyntaxKind.TildeToken))
            {
                return false;
            }

            if (invertExpr.Operand.SkipParenthesize() is not BinaryExpressionSyntax andParenthesizeExpr)
            {
                return false;
            }

            return CheckAssignment(model, visitInfo, andParenthesizeExpr);
        }

        private bool CheckAssignment(SemanticModelAdapter model, VisitInfo visitInfo, BinaryExpressionSyntax operand)
        {
            var constLeft = model.GetConstantValue(operand.Left);
            var constRight = model.GetConstantValue(operand.Right);

            // The finder is scoped to the enclosing container and honours the walker's timeout and
            // global cancellation token, so range inference can stop early on large code.
            var analyzer = VirtualValuesFinder.Create(
                model,
                visitInfo.ParentContainer,
                operand,
                visitInfo.ParentContainer.Walker.TimeoutAndGlobalCancellationToken);

            switch (operand.OperatorToken.RawKind)
            {
                case (int) SyntaxKind.AmpersandToken:
                    {
                        var leftType = model.GetTypeSymbol(operand.Left);
                        var rightType = model.GetTypeSymbol(operand.Right);

                        bool isLeftEnum = leftType?.TypeKind == TypeKind.Enum;
                        bool isRightEnum = rightType?.TypeKind == TypeKind.Enum;

                        // A literal zero on either side makes the whole `&` zero. This is true
                        // when that side's constant prints as "0" and none of its tokens reads
                        // "none".
                        bool isTypeAttributeOne = constLeft.Value?.ToString() ==
                        "0" && operand.Left.DescendantTokens().All(t => t.ValueText.ToLower() != constNone) || (constRight.Value?.ToString() ==
                        "0" && operand.Right.DescendantTokens().All(t => t.ValueText.ToLower() != constNone));

                        // The range follows the flow context, guards and loops included. A range
                        // of exactly [0, 0] means the operand is zero on every path.
                        var refRangeOp1 = VirtualValuesUtils.GetIntegerVirtualValue(
                            model,
                            analyzer.GetVirtualValuesContainer(operand.Left),
                            operand.Left,
                            true);

                        var refRangeOp2 = VirtualValuesUtils.GetIntegerVirtualValue(
                            model,
                            analyzer.GetVirtualValuesContainer(operand.Right),
                            operand.Right,
                            true);

                        bool enumCondition = false;

                        // Groups the declared constant fields of the left type by value, which
                        // makes it possible to find all members sharing the value 0. It is null
                        // when the type is unknown.
                        var groupOp1Constants = leftType?.GetMembers()
                            .OfType<IFieldSymbol>()
                            .Where(x => x.HasConstantValue)
                            .GroupBy(x => x.ConstantValue);

                        var isLeftEnumCondition1 = refRangeOp1.GetMinBound() == 0 &&
                            refRangeOp1.GetMaxBound() == 0;

                        // For an enum, a left range of exactly zero counts unless the enum
                        // declares a zero-valued member named none. For example, `enum E { None =
                        // 0, A = 1 }` suppresses it. For non-enum types the zero range alone
                        // decides.
                        enumCondition |= isLeftEnum
                            ? isLeftEnumCondition1 && (groupOp1Constants is null || !(groupOp1Constants
                                .FirstOrDefault(x => x.Key?.ToString() == "0")?
                                .Any(x => x.Name.Equals(constNone, StringComparison.InvariantCultureIgnoreCase)) ?? false))
                            : isLeftEnumCondition1;

                        var groupOp2Constants = rightType?.GetMembers()
                            .OfType<IFieldSymbol>()
                            .Where(x => x.HasConstantValue)
                            .GroupBy(x => x.ConstantValue);

                        var isRightEnumCondition1 = refRangeOp2.GetMinBound() == 0 &&
                            refRangeOp2.GetMaxBound() == 0;

                        // Same test for the right operand. Either side being zero is enough,
                        // because the `&` result is then zero.
                        enumCondition |= isRightEnum
                            ? isRightEnumCondition1 && (groupOp2Constants is null || !(groupOp2Constants
                                .FirstOrDefault(x => x.Key?.ToString() == "0")?
                                .Any(x => x.Name.Equals(constNone, StringComparison.InvariantCultureIgnoreCase)) ?? false))
                            : isRightEnumCondition1;

                        return isTypeAttributeOne || enumCondition;
                    }

                // For shifts only the left operand is tested: zero shifted by any count stays
                // zero. A zero shift count only leaves the left value unchanged, so it does not
                // make the result zero.
                case (int) SyntaxKind.LessThanLessThanToken:
                case (int) SyntaxKind.GreaterThanGreaterThanToken:
                    {
                        var isTypeAttributeTwo = constLeft.Value?.ToString() ==
                        "0" && operand.Left.DescendantTokens().All(t => t.ValueText.ToLower() != constNone);

                        var refRange = VirtualValuesUtils.GetIntegerVirtualValue(
                            model,
                            analyzer.GetVirtualValuesContainer(operand.Left),
                            operand.Left,
                            true);

                        // True when the left operand is a literal zero without a "none" token, or
                        // when its inferred range is exactly [0, 0].
                        return isTypeAttributeTwo || (refRange != null && refRange.GetMinBound() == 0 && refRange.GetMaxBound() == 0);
                    }
            }

            // Other binary operators, such as `+` or `^`, are never treated as zero here.
            return false;
        }
    }
}
