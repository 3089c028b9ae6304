/*
 * Reports a comparison (`>`, `<`, `>=`, `<=`, `==`, `!=`) in which the same subexpression appears
 * on both sides. VisitBinaryExpression first drops whole comparisons: those in unit-test marked
 * code, those with equal constant operands, those with conditional operands, and some whose
 * operator resolves to a symbol declared in source. It then pairs every tested subexpression of
 * the left operand with every one on the right and matches them with
 * SyntaxNodeUtils.CompareExpressions. A chain of checks then discards pairs whose surrounding
 * operators, operand types or signs rule them out. One SignsCollector per side records the sign
 * with which each subexpression enters its side, and each left expression that survives yields one
 * error on the comparison.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using EvbenorReportsLibrary.AnalyzerReport.Enums;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
	public class V3109CSharpRule : ISingleErrorCodeRule, IVisitBinaryExpressionRule
	{
		public const string errorCode = "V3109";
		public const uint DefaultLevel = 2;

		public AnalyzerType AnalyzerType { get { return AnalyzerType.CSharp; } }
		public string ErrorCode { get { return errorCode; } }
		public uint Level { get; private set; } = DefaultLevel;
		public uint CWEId { get { return 0; } }

		/// <summary>
		/// These flags are shared by the pairing loop and GetCount, so both use the same test for
		/// whether two expressions match.
		/// </summary>
		private const SyntaxNodeUtils.NodesComparrisonOptions CompareExpressionsDefaulMethod =
			SyntaxNodeUtils.NodesComparrisonOptions.CompareByExpressionValue |
			SyntaxNodeUtils.NodesComparrisonOptions.NoCompareObjectCreationExpressions;

		public void VisitBinaryExpression(
			SemanticModelAdapter model,
			VisitInfo visitInfo,
			BinaryExpressionSyntax node,
			AnalysisResults results
		)
		{
			if (node.IsInsideUnitTestMarked(model))
				return;

			if (!IsComparison(node))
				return;

			// Equal constants on both sides, e.g. `1 == 1`, are not reported here. If the left
			// constant value is null, the `?? false` makes the check fail, so two null constants
			// go on to be analysed.
			var left_constant_value = model.GetConstantValue(node.Left.SkipParenthesize());
			var right_constant_value = model.GetConstantValue(node.Right.SkipParenthesize());
			if (left_constant_value.HasValue && right_constant_value.HasValue)
				if (left_constant_value.Value?.Equals(right_constant_value.Value) ?? false)
					return;

			ITypeSymbol? left_type = model.GetTypeSymbol(node.Left.SkipParenthesize());
			ITypeSymbol? right_type = model.GetTypeSymbol(node.Right.SkipParenthesize());
			ISymbol symbol;
			// When the operator resolves to a symbol that has source locations and the operator is
			// not a bool operation, analysis continues only if both operand types are known value
			// types.
			if (model.TryGetSymbol(node, out symbol))
				if (symbol.Locations.Any())
					if (!node.OperatorToken.IsBoolOperation())
						if (left_type?.IsValueType != true || right_type?.IsValueType != true)
							return;

			// Holds the left expressions already accepted. Later candidates that lie inside one of
			// them are skipped, so a nested match is not reported a second time.
			List<ExpressionSyntax> duplicates = new List<ExpressionSyntax>();
			var left_data = new SignsCollector(model);
			var right_data = new SignsCollector(model);

			// Expand fills each collector's sign table, so it must run before any GetSign call
			// below.
			left_data.Expand(node.Left);
			right_data.Expand(node.Right);

			if (node.Left.SkipParenthesize().IsKind(SyntaxKind.ConditionalExpression)
				|| node.Right.SkipParenthesize().IsKind(SyntaxKind.ConditionalExpression))
			{
				return;
			}


			// IsTested only stops descent. A member access or invocation is still yielded as a
			// whole, but its inner parts never become candidates on their own.
			foreach (var left in node.Left.DescendantNodesAndSelf(IsTested).OfType<ExpressionSyntax>())
			{
				ExpressionSyntax expression_left = left;
				// Climbs out of parentheses, casts and `as`, so the candidate includes its
				// wrapper. For example, `x` in `((int)x)` becomes the whole parenthesized cast.
				// The loop ends at the latest at the comparison node, because the comparison is
				// not one of these wrapper kinds.
				while (expression_left.Parent is ParenthesizedExpressionSyntax ||
					   expression_left.Parent is CastExpressionSyntax ||
					   expression_left.Parent.IsKind(SyntaxKind.AsExpression))
				{
					expression_left = expression_left.Parent as ExpressionSyntax;
				}

				if (IsPredefinedOrNull(expression_left))
					continue;

				foreach (var right in node.Right.DescendantNodesAndSelf(IsTested).OfType<ExpressionSyntax>())
				{
					ExpressionSyntax expression_right = right;
					while (expression_right.Parent is ParenthesizedExpressionSyntax ||
						   expression_right.Parent is CastExpressionSyntax ||
						   expression_right.Parent.IsKind(SyntaxKind.AsExpression))
					{
						expression_right = expression_right.Parent as ExpressionSyntax;
					}

					if (IsPredefinedOrNull(expression_right))
						continue;

					if (!SyntaxNodeUtils.CompareExpressions(model, expression_left, expression_right, CompareExpressionsDefaulMethod))
						continue;

					// Candidates come in pre-order, so an enclosing match such as `a + b` is
					// recorded before `a` inside it, and `a` is then skipped.
					if (duplicates.FirstOrDefault(item => item.Contains(expression_left)) != null)
						continue;

					// An invocation is kept only when IsReentrantMethod returns exactly true; both
					// false and null skip it.
					if (expression_left is InvocationExpressionSyntax invocationExpression &&
					    SyntaxNodeUtils.IsReentrantMethod(model, invocationExpression) != true)
						continue;

					if (expression_left is MemberAccessExpressionSyntax memberAccessExpression &&
					    model.TryGetSymbol<IPropertySymbol>(memberAccessExpression, out var propertySymbol) &&
					    TypeUtils.IsTrivialProperty(model, propertySymbol, false) == false)
						continue;

					// GetCount searches the whole comparison. For example, `a + a > a` finds three
					// matches of `a`, so that pair is dropped.
					if (GetCount(node, expression_left, model) > 2)
						continue;

					// A match that sits inside a nested comparison, logical, `is` or `as`
					// expression is skipped, for either side.
					if (IsSubExceptionExpression(node, expression_left))
						continue;

					if (IsSubExceptionExpression(node, expression_right))
						continue;

					// IsDiffOperations also sets the three flags that the type checks below
					// consume.
					if (IsDiffOperations(node, expression_left, expression_right,
						out bool is_need_to_exception7, out bool is_need_to_exception8, out bool is_need_to_exception9))
						continue;

					// Equality comparisons with flag 7 are dropped only when both operands and the
					// matched expression are all known to be float or double.
					if (is_need_to_exception7 && IsEqualsAndNotEquals(node))
						if (IsTypeFloatOrDouble(node.Left, model) == true)
							if (IsTypeFloatOrDouble(node.Right, model) == true)
								if (IsTypeFloatOrDouble(expression_left, model) == true)
									continue;

					// Ordering comparisons between two products are dropped when none of the three
					// types is unsigned. Because the check is `== false`, an unknown type keeps
					// the pair.
					if (is_need_to_exception8 && !IsEqualsAndNotEquals(node))
						if (IsTypeUnsigned(node.Left, model) == false)
							if (IsTypeUnsigned(node.Right, model) == false)
								if (IsTypeUnsigned(expression_left, model) == false)
									continue;

					// Two quotients are dropped when none of the three types is float or double,
					// so integer division such as `a / x > a / y` is not reported.
					if (is_need_to_exception9)
						if (IsTypeFloatOrDouble(node.Left, model) == false)
							if (IsTypeFloatOrDouble(node.Right, model) == false)
								if (IsTypeFloatOrDouble(expression_left, model) == false)
									continue;

					// For example, `x + a > y - a` gives `a` the sign true on the left and false
					// on the right, so the pair is skipped. If either sign is unknown, the pair is
					// not filtered here.
					var left_sign = left_data.GetSign(expression_left);
					var right_sign = right_data.GetSign(expression_right);
					if (left_sign.HasValue && right_sign.HasValue)
						if (left_sign != right_sign)
							continue;

					duplicates.Add(expression_left);
				}
			}

			// Each error is attached to the whole comparison and names the duplicate through its
			// normalized text.
			duplicates.ForEach(item =>
				results.AppendError(
					this,
					node, AnalyzerResources.V3109Message, string.Format(AnalyzerResources.V3109VerboseMessage, item.GetNormalizedText()),
					Level
				)
			);
		}

		/// <summary>
		/// A null node returns false. This lets callers pass `node as ExpressionSyntax` without
		/// checking the cast first.
		/// </summary>
		private bool IsComparison(ExpressionSyntax node)
		{
			if (node == null)
				return false;

			return node.Kind() == SyntaxKind.GreaterThanExpression ||
					node.Kind() == SyntaxKind.LessThanExpression ||
					node.Kind() == SyntaxKind.GreaterThanOrEqualExpression ||
					node.Kind() == SyntaxKind.LessThanOrEqualExpression ||
					node.Kind() == SyntaxKind.NotEqualsExpression ||
					node.Kind() == SyntaxKind.EqualsExpression;
		}

		private bool IsEqualsAndNotEquals(ExpressionSyntax node)
		{
			if (node == null)
				return false;

			return node.Kind() == SyntaxKind.NotEqualsExpression ||
				   node.Kind() == SyntaxKind.EqualsExpression;
		}

		private bool IsLogical(ExpressionSyntax node)
		{
			if (node == null)
				return false;

			return node.Kind() == SyntaxKind.LogicalOrExpression ||
				   node.Kind() == SyntaxKind.LogicalAndExpression ||
				   node.Kind() == SyntaxKind.LogicalNotExpression;
		}

		private bool IsDivideOrModulo(ExpressionSyntax node)
		{
			if (node == null)
				return false;

			return node.Kind() == SyntaxKind.DivideExpression ||
				   node.Kind() == SyntaxKind.ModuloExpression;
		}

		/// <summary>
		/// A null node returns false, so it counts as a real candidate rather than something to
		/// ignore.
		/// </summary>
		private bool IsPredefinedOrNull(SyntaxNode? node)
		{
			if (node == null)
				return false;

			return node.IsKind(SyntaxKind.PredefinedType) ||
				   node.IsKind(SyntaxKind.NullLiteralExpression);
		}
		/// <summary>
		/// These are the wrapper kinds that IsSubExceptionExpression, IsTrySimply and
		/// IsTryDiffOperations step through while climbing toward the root.
		/// </summary>
		private bool IsUnaryOrParenthesized(SyntaxNode? node)
		{
			return node.IsKind(SyntaxKind.UnaryPlusExpression) ||
				   node.IsKind(SyntaxKind.UnaryMinusExpression) ||
				   node.IsKind(SyntaxKind.ParenthesizedExpression);
		}

		/// <summary>
		/// This serves as the descend-into-children predicate. Rejected kinds are still yielded
		/// themselves, but nothing below them is, which covers argument lists, member and element
		/// access, assignments, increments, bitwise and shift operations.
		/// </summary>
		private bool IsTested(SyntaxNode node)
		{
			return !node.IsKind(SyntaxKind.ArgumentList) &&
				   !node.IsKind(SyntaxKind.BracketedArgumentList) &&
				   !node.IsKind(SyntaxKind.SimpleMemberAccessExpression) &&
				   !node.IsKind(SyntaxKind.ElementAccessExpression) &&
				   !node.IsKind(SyntaxKind.ConditionalAccessExpression) &&
				   !node.IsKind(SyntaxKind.InvocationExpression) &&
				   !node.IsKind(SyntaxKind.ObjectCreationExpression) &&
				   !node.IsKind(SyntaxKind.CastExpression) &&
				   !node.IsKind(SyntaxKind.AsExpression) &&
				   !node.IsKind(SyntaxKind.CoalesceExpression) &&
				   !node.IsKind(SyntaxKind.UncheckedExpression) &&
				   !node.Kind().IsAssignmentOperation() &&
				   !node.Kind().IsBitwiseOrBitshiftOperations() &&
				   !node.IsKind(SyntaxKind.SimpleAssignmentExpression) &&
				   !node.IsKind(SyntaxKind.PreIncrementExpression) &&
				   !node.IsKind(SyntaxKind.PostIncrementExpression) &&
				   !node.IsKind(SyntaxKind.PreDecrementExpression) &&
				   !node.IsKind(SyntaxKind.PostDecrementExpression);
		}

		/// <summary>
		/// Returns null when the type is unknown and compares full names. Only uint, ulong and
		/// ushort return true.
		/// </summary>
		private bool? IsTypeUnsigned(ExpressionSyntax node, SemanticModelAdapter model)
		{
			ITypeSymbol? nodeType = model.GetTypeSymbol(node);
			if (nodeType == null)
				return null;
			else
				return
					nodeType.FullName() == typeof(uint).FullName ||
					nodeType.FullName() == typeof(ulong).FullName ||
					nodeType.FullName() == typeof(ushort).FullName;
		}

		private bool? IsTypeFloatOrDouble(ExpressionSyntax node, SemanticModelAdapter model)
		{
			ITypeSymbol? nodeType = model.GetTypeSymbol(node);
			if (nodeType == null)
				return null;
			else
				return
					nodeType.FullName() == typeof(float).FullName ||
					nodeType.FullName() == typeof(double).FullName;
		}

		/// <summary>
		/// Climbs from node up to root, checking node itself as well. It returns true at the first
		/// comparison, logical, `is` or `as` node strictly below root. Node must lie under root for
		/// the climb to reach it.
		/// </summary>
		private bool IsSubExceptionExpression(SyntaxNode root, SyntaxNode node)
		{
			while (node != root)
			{
				if (IsUnaryOrParenthesized(node))
					node = node.Parent;
				else if (IsComparison(node as ExpressionSyntax) ||
						 IsLogical(node as ExpressionSyntax) ||
						 node.IsKind(SyntaxKind.IsExpression) ||
						 node.IsKind(SyntaxKind.AsExpression))
					return true;
				else
					node = node.Parent;
			}

			return false;
		}

		/// <summary>
		/// Parenthesized nodes are not counted, so `(a)` and the `a` inside it add one match, not
		/// two.
		/// </summary>
		private int GetCount(SyntaxNode root, SyntaxNode node, SemanticModelAdapter model)
		{
			var result = 0;
			foreach (var item in root.DescendantNodesAndSelf(IsTested).OfType<ExpressionSyntax>())
				if (!IsPredefinedOrNull(item))
					if (!item.IsKind(SyntaxKind.ParenthesizedExpression))
						if (SyntaxNodeUtils.CompareExpressions(model, item, node as ExpressionSyntax, CompareExpressionsDefaulMethod))
							result++;

			return result;
		}

		/// <summary>
		/// Examines the operator path from each matched expression's parent up to the comparison.
		/// It returns true to drop the pair. A side is "simple" when only unary signs or
		/// parentheses lie between the parent and root. If either side is neither simple nor
		/// directly under `*`, `/`, `+` or `-`, it returns false and the pair is kept.
		/// </summary>
		private bool IsDiffOperations(
			SyntaxNode root,
			SyntaxNode left,
			SyntaxNode right,
			out bool is_need_to_exception7,
			out bool is_need_to_exception8,
			out bool is_need_to_exception9
		)
		{
			is_need_to_exception7 = false;
			is_need_to_exception8 = false;
			is_need_to_exception9 = false;

			bool is_difference_begin_simply_exp_L = IsTrySimply(root, left.Parent!);
			bool is_difference_begin_simply_exp_R = IsTrySimply(root, right.Parent!);
			if ((!is_difference_begin_simply_exp_L &&
				!left.Parent!.Kind().IsDivideOrMultiplyOperation() &&
				!left.Parent.Kind().IsAddOrSubtractOperation()) ||
				(!is_difference_begin_simply_exp_R &&
				!right.Parent!.Kind().IsDivideOrMultiplyOperation() &&
				!right.Parent.Kind().IsAddOrSubtractOperation()))
				return false;

			bool is_need_to_exception_L = true;
			bool is_need_to_exception_R = true;

			bool is_difference_to_first_bo_L, is_difference_to_first_bo_R;
			if (!is_difference_begin_simply_exp_L)
			{
				// Records whether this side's parent is additive (true) or multiplicative (false).
				// IsTryDiffOperations then checks that every operator above it, up to root,
				// belongs to the same family.
				is_need_to_exception_L = left.Parent!.Kind().IsAddOrSubtractOperation();
				is_difference_to_first_bo_L =
					IsTryDiffOperations(root, left.Parent, is_need_to_exception_L);
			}
			else
			{
				is_difference_to_first_bo_L = false;
			}

			if (!is_difference_begin_simply_exp_R)
			{
				is_need_to_exception_R = right.Parent!.Kind().IsAddOrSubtractOperation();
				is_difference_to_first_bo_R =
					IsTryDiffOperations(root, right.Parent, is_need_to_exception_R);
			}
			else
			{
				is_difference_to_first_bo_R = false;
			}

			if (is_difference_to_first_bo_L || is_difference_to_first_bo_R)
				return true;

			// One side is a term of a sum and the other a factor, e.g. `a + x > a * y`, so the
			// pair is dropped.
			if (!is_difference_begin_simply_exp_L && !is_difference_begin_simply_exp_R)
				if (is_need_to_exception_L != is_need_to_exception_R)
					return true;

			// This block is reached when each side is either simple or directly under `*` or `/`.
			// Example: `a * x > a * y` sets flags 7 and 8, then returns false, leaving the caller
			// to check the operand types.
			if (!(!is_difference_begin_simply_exp_L &&
				!left.Parent!.Kind().IsDivideOrMultiplyOperation() &&
				left.Parent.Kind().IsAddOrSubtractOperation()) &&
				!(!is_difference_begin_simply_exp_R &&
				!right.Parent!.Kind().IsDivideOrMultiplyOperation() &&
				right.Parent.Kind().IsAddOrSubtractOperation()))
			{
				if (!left.Parent!.IsKind(SyntaxKind.ModuloExpression) &&
					!right.Parent!.IsKind(SyntaxKind.ModuloExpression))
				{
					is_need_to_exception7 = true;
					if (left.Parent!.IsKind(SyntaxKind.MultiplyExpression) &&
						right.Parent!.IsKind(SyntaxKind.MultiplyExpression))
					{
						is_need_to_exception8 = true;
					}

					if (left.Parent!.IsKind(SyntaxKind.DivideExpression) &&
						right.Parent!.IsKind(SyntaxKind.DivideExpression))
					{
						is_need_to_exception9 = true;
					}
				}

				// A match that is the divisor of `/` or `%`, as in `x / a > y / a`, is always
				// dropped.
				if ((IsDivideOrModulo(left.Parent as ExpressionSyntax) &&
					(left.Parent as BinaryExpressionSyntax)!.Right == left) ||
					(IsDivideOrModulo(right.Parent as ExpressionSyntax) &&
					(right.Parent as BinaryExpressionSyntax)!.Right == right))
					return true;
			}

			return false;
		}

		/// <summary>
		/// Returns true when only unary plus or minus, or parentheses, separate node from root. For
		/// `a &gt; b`, `a`'s parent is root itself, so the result is true.
		/// </summary>
		private bool IsTrySimply(SyntaxNode root, SyntaxNode node)
		{
			while (node != root)
			{
				if (IsUnaryOrParenthesized(node))
					node = node.Parent!;
				else
					return false;
			}

			return true;
		}

		/// <summary>
		/// Returns true at the first non-wrapper node outside the reference family. For `(a + x) *
		/// 2 &gt; a + y`, the climb from `a + x` passes the parentheses and stops at the
		/// multiplication.
		/// </summary>
		private bool IsTryDiffOperations(SyntaxNode root, SyntaxNode node, bool is_etalon_AddOrSubtractOperation)
		{
			while (node != root)
			{
				if (IsUnaryOrParenthesized(node))
					node = node.Parent!;
				else
				{
					if (is_etalon_AddOrSubtractOperation)
					{
						if (!node.Kind().IsAddOrSubtractOperation())
							return true;
					}
					else
					{
						if (!node.Kind().IsDivideOrMultiplyOperation())
							return true;
					}

					node = node.Parent!;
				}
			}

			return false;
		}

		/// <summary>
		/// Maps each expression of one side to its sign relative to that side, where true means
		/// positive. Signs flow from parent to child during the top-down walk, and the first value
		/// stored for a node is kept.
		/// </summary>
		private class SignsCollector : CSharpSyntaxWalker
		{
			SemanticModelAdapter model;
			private Dictionary<ExpressionSyntax, bool> variables = new Dictionary<ExpressionSyntax, bool>();

			public SignsCollector(SemanticModelAdapter model)
			{
				this.model = model;
			}

			/// <summary>
			/// The table is cleared and the side's root is seeded with true, so every sign derives
			/// from that entry.
			/// </summary>
			public void Expand(ExpressionSyntax node)
			{
				variables.Clear();
				variables.Add(node, true);
				base.Visit(node);
			}

			public bool? GetSign(ExpressionSyntax node)
			{
				if (!variables.TryGetValue(node, out var s))
					return null;
				return s;
			}

			/// <summary>
			/// A child receives a sign only when its parent already has one. A child that already
			/// has an entry is left unchanged.
			/// </summary>
			private void AddToVariables(ExpressionSyntax node, ExpressionSyntax signed_node, bool is_need_invert_sign = false)
			{
				if (variables.ContainsKey(node))
					return;
				if (variables.TryGetValue(signed_node, out var signed))
				{
					if (is_need_invert_sign)
						signed = !signed;
					variables.Add(node, signed);
				}
			}

			public override void VisitPrefixUnaryExpression(PrefixUnaryExpressionSyntax node)
			{
				// Unary minus flips the sign. Every other prefix operator passes the parent's sign
				// through unchanged.
				if (node.Kind() == SyntaxKind.UnaryMinusExpression)
				{
					AddToVariables(node.Operand, node, true);
				}
				else
				{
					AddToVariables(node.Operand, node);
				}
				base.VisitPrefixUnaryExpression(node);
			}

			public override void VisitParenthesizedExpression(ParenthesizedExpressionSyntax node)
			{
				AddToVariables(node.Expression, node);
				base.VisitParenthesizedExpression(node);
			}

			/// <summary>
			/// For `a - (b - c)`: `a` is true, `(b - c)` and `b` are false, and `c` is true again.
			/// </summary>
			public override void VisitBinaryExpression(BinaryExpressionSyntax node)
			{
				if (node.Kind() == SyntaxKind.AddExpression)
				{
					AddToVariables(node.Left, node);
					AddToVariables(node.Right, node);
				}
				else if (node.Kind() == SyntaxKind.SubtractExpression)
				{
					AddToVariables(node.Left, node);
					AddToVariables(node.Right, node, true);
				}
				else
				{
					// The node is looked up against itself, so nothing is added. Operands of `*`,
					// `/` and other binary kinds get no sign, and GetSign returns null for them.
					AddToVariables(node, node);
				}
				base.VisitBinaryExpression(node);
			}
		}
	}
}
