/*
 * Reports V3130 on a C# && expression that is the direct right operand of ||, as in `a || b && c`,
 * when the && part starts on the line where the || left operand ends. VisitBinaryExpression runs
 * once per binary node. It checks that shape, then applies a fixed sequence of heuristics to the
 * operands of the ||. Some heuristics drop the report and others change the level from the default
 * 2 to 3; the error goes to the shared AnalysisResults only if none of them returns. The helpers
 * keep no state: they split operands into &&-leaves, climb to the outermost binary expression, and
 * compare sub-expressions by value or by variable through SyntaxNodeUtils.
 */
#pragma warning disable 1591

using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using EvbenorReportsLibrary.AnalyzerReport.Enums;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
	public class V3130CSharpRule : ISingleErrorCodeRule, IVisitBinaryExpressionRule
	{
		public const string errorCode = "V3130";
		/// <summary>
		/// Level starts at this value and can only be changed to 3 inside VisitBinaryExpression,
		/// never to anything else.
		/// </summary>
		private const uint defaultLevel = 2;

		public AnalyzerType AnalyzerType => AnalyzerType.CSharp;
		public string ErrorCode => errorCode;
		public uint Level => defaultLevel;
		public uint CWEId => 0u;

		public void VisitBinaryExpression(SemanticModelAdapter model, VisitInfo visitInfo,
												  BinaryExpressionSyntax node, AnalysisResults results)
		{
			// The && must be the direct Right child of the ||. In `a && b || c` the && is the left
			// child, and in `a || (b && c)` its parent is a ParenthesizedExpression, so neither
			// case is examined.
			if (node.Kind() == SyntaxKind.LogicalAndExpression)
			{
				if (node.Parent is BinaryExpressionSyntax orExpr && orExpr.Kind() == SyntaxKind.LogicalOrExpression)
				{
					if (node == orExpr.Right)
					{
						uint level = Level;

						// Nothing is reported when the && part begins on a later line than the ||
						// left operand ends, for example `a ||` followed by `b && c` on the next
						// line.
						if (orExpr.Left.GetEndingLineNumber() < orExpr.Right.GetLineNumber())
							return;

						// For `a || b || c && d` the tree is `(a || b) || (c && d)`, so
						// leftSubExpr is `b`, the rightmost non-|| operand, and rightSubExpr is
						// `c`, the leftmost non-&& leaf, with parentheses stripped from both.
						ExpressionSyntax leftSubExpr = GetMostRightSubExpression(orExpr.Left);
						ExpressionSyntax rightSubExpr = GetMostLeftSubExpression(orExpr.Right);

						// When both && operands start on one line, the default becomes 3. In the
						// branches below, the same flag turns a change to level 3 into an outright
						// skip.
						bool operandsOnOneLine = AreOperandsOnOneLine(node);
						if (operandsOnOneLine)
							level = 3;

						if (AreBothAndExpressions(leftSubExpr, orExpr))
						{
							if (operandsOnOneLine)
								return;
							else
								level = 3;
						}
						//compare by value
						if (HasOppositeOperands(model, leftSubExpr, orExpr.Right))
						{
							// True for `!done && x || done && y`, where the leaf `!done` on the
							// left matches `done` on the right by value.
							if (operandsOnOneLine)
								return;
							else
								level = 3;
						}
						//comparisons
						if (RepeatsComparison(model, leftSubExpr, orExpr.Right))
						{
							// Skips unconditionally, whatever the line layout.
							return;
						}
						// This check works on the && operands themselves: a `!= null` leaf in
						// node.Left guards a use in node.Right, as in `x || p != null && p.Count >
						// 0`.
						if (IsGuardedByNotNullCheck(model, node.Left, node.Right))
						{
							return;
						}
						// This check works on the whole || operands: `p == null || p.Count == 0 &&
						// y` is skipped. `a || p == null || ...` is not, because that left operand
						// is an ||.
						if (IsGuardedByNullCheck(model, orExpr.Left, orExpr.Right))
						{
							return;
						}
						if (IsIndexGuardedByCountCheck(model, rightSubExpr, orExpr.Right))
						{
							return;
						}
						if (IsIndexGuardedByCountEquality(model, orExpr.Left, orExpr.Right))
						{
							return;
						}
						if (IsCastGuardedByIsCheck(model, rightSubExpr, orExpr.Right))
						{
							return;
						}
						if (AreNotEqualsOfOneVariable(model, orExpr.Right))
						{
							return;
						}
						if (AreComparisonsOfOneVariable(model, leftSubExpr, orExpr.Right))
						{
							return;
						}
						if (IsComparisonMixedWithOther(leftSubExpr, orExpr.Right))
						{
							// This is the only heuristic that sets level 3 without a one-line
							// skip. Later checks can still drop the report, but nothing sets level
							// 2 again.
							level = 3;
						}
						if (IsOutVariableUsedLater(model, orExpr))
						{
							return;
						}

						// The parenthesis ratio is measured over the outermost binary expression,
						// which can be larger than this ||.
						var topLevelNode = GetTopLevelBinExpression(orExpr);
						int orExprCount =
							GetCountSubexpressionsWithKind(topLevelNode, SyntaxKind.LogicalOrExpression);
						if (AreOrExpressionsParenthesized(topLevelNode, orExprCount, 0.5f))
						{
							if (operandsOnOneLine)
								return;
							else
								level = 3;
						}

						// Runs last; the report below uses level 2 only if no branch above set 3.
						if (IsPatternVariableUsed(orExpr.Left,node))
							return;

						results.AppendError(this, node,
							AnalyzerResources.V3130Message,
							AnalyzerResources.V3130Message,
							level
						);
					}
				}
			}
		}

		//expressions with OR operator show that we have repeat in different cases
		private bool AreBothAndExpressions(ExpressionSyntax mostRightSubExpression, BinaryExpressionSyntax orExpr)
		{
			// The caller passes the orExpr whose Right is the && node, so the result rests on
			// whether the rightmost || operand on the left is itself an &&, as in `a && b || c &&
			// d`.
			if (mostRightSubExpression.Kind() == SyntaxKind.LogicalAndExpression &&
				orExpr.Right.Kind() == SyntaxKind.LogicalAndExpression)
				return true;
			return false;
		}

		// code 'if (a && a)' occured much if code formatted
		//  if (  someCondition
		//		&&a)
		private bool AreOperandsOnOneLine(BinaryExpressionSyntax andExpr)
		{
			//if in one line return true
			return andExpr.Left.GetLineNumber() == andExpr.Right.GetLineNumber();
		}

		/// <summary>
		/// Accept expression as parenthesized or
		/// 0.5 and greater - 50% and more or exprssions is parenthesized
		/// </summary>
		private bool AreOrExpressionsParenthesized(SyntaxNode topLevelNode, int orExprCount, float parenthesizeOrExprRatio)
		{
			// Guards the division. From VisitBinaryExpression the count is at least 1, because
			// topLevelNode contains orExpr.
			if (orExprCount == 0)
				return false;
			// The cast applies to Count(), so the division is floating point. `(a || b) || c && d`
			// has two || nodes and one parenthesized ||, so 1/2 = 0.50 >= 0.50 gives true; one of
			// three gives 0.33, which gives false.
			return
				System.Math.Round((float) topLevelNode
					.DescendantNodes()
					.OfType<ParenthesizedExpressionSyntax>()
					.Count(expr => expr.SkipParenthesize().IsKind(SyntaxKind.LogicalOrExpression))
					/ orExprCount, 2) >= System.Math.Round(parenthesizeOrExprRatio, 2);
		}

		//foreach block is not checked (ForEachStatementSyntax)
		//a is A a, a && a.b is A //'a' can be in different scopes
		private bool IsPatternVariableUsed(ExpressionSyntax orLeftExpr, BinaryExpressionSyntax andExpr)
		{
			//if it is a declaration in left part return true
			foreach (var isPattern in andExpr.Left.DescendantNodesAndSelf().OfType<IsPatternExpressionSyntax>())
			{
				// A pattern such as `not Foo f` is a UnaryPatternSyntax, so it is unwrapped one
				// level to reach its declaration pattern.
				var patternTmp = isPattern.Pattern as DeclarationPatternSyntax;
				if (patternTmp == null)
				{
					if (isPattern.Pattern is UnaryPatternSyntax up)
					{
						if (up.Pattern is DeclarationPatternSyntax dec)
						{
							patternTmp = dec;
						}
					}
				}
				var design = patternTmp?.Designation;
				if (design is SingleVariableDesignationSyntax variable)
				{
					// Returns on the first designated pattern found, even when the result is
					// false, so the second loop is then never reached. The match is by token text
					// only, so `f` in `o is Foo f && f.Ok` matches any token spelled `f`.
					return andExpr.Right.DescendantTokens().Any(token => token.Text == variable.Identifier.Text);
				}
			}

			foreach (var isPattern in orLeftExpr.DescendantNodesAndSelf().OfType<IsPatternExpressionSyntax>())
			{
				var patternTmp = isPattern.Pattern as DeclarationPatternSyntax;
				if (patternTmp == null)
				{
					if (isPattern.Pattern is UnaryPatternSyntax up)
					{
						if (up.Pattern is DeclarationPatternSyntax dec)
						{
							patternTmp = dec;
						}
					}
				}
				var design = patternTmp?.Designation;
				if (design is SingleVariableDesignationSyntax variable)
				{
					// Here the declaration comes from the || left operand, and the whole && node
					// is searched, as in `o is Foo f || f.A && f.B`.
					return andExpr.DescendantTokens().Any(token => token.Text == variable.Identifier.Text);
				}
			}
			return false;
		}

		private int GetCountSubexpressionsWithKind(SyntaxNode topNode, SyntaxKind syntaxKind)
		{
			// The count includes topNode itself when it has the requested kind.
			return
				topNode
					.DescendantNodesAndSelf()
					.Where(node => node.IsKind(syntaxKind))
					.Count();
		}

		private ExpressionSyntax GetMostRightSubExpression(ExpressionSyntax expression)
		{
			// Walks down the Right spine of || nodes only. A non-|| operand such as an && or a
			// comparison ends the walk and is returned, with parentheses stripped.
			var binaryOp = expression.SkipParenthesize() as BinaryExpressionSyntax;
			var currentExpression = expression.SkipParenthesize();
			while (binaryOp != null && binaryOp.Kind() == SyntaxKind.LogicalOrExpression)
			{
				currentExpression = binaryOp.Right.SkipParenthesize();
				binaryOp = currentExpression as BinaryExpressionSyntax;
			}

			return currentExpression;
		}

		private ExpressionSyntax GetMostLeftSubExpression(ExpressionSyntax expression)
		{
			var binaryOp = expression.SkipParenthesize() as BinaryExpressionSyntax;
			var currentExpression = expression.SkipParenthesize();
			// The mirror image of GetMostRightSubExpression: it descends Left children while they
			// are && nodes.
			while (binaryOp != null && binaryOp.Kind() == SyntaxKind.LogicalAndExpression)
			{
				currentExpression = binaryOp.Left.SkipParenthesize();
				binaryOp = currentExpression as BinaryExpressionSyntax;
			}

			return currentExpression;
		}

		private void CollectLeafExpressions(List<ExpressionSyntax> leafExpressions, ExpressionSyntax expression)
		{
			expression = expression.SkipParenthesize();
			// Produces the &&-leaves in source order. `(a && b) && c` yields [a, b, c]. An || or
			// other operand stays whole as one leaf.
			if (expression is BinaryExpressionSyntax binary && binary.Kind() == SyntaxKind.LogicalAndExpression)
			{
				CollectLeafExpressions(leafExpressions, binary.Left);
				CollectLeafExpressions(leafExpressions, binary.Right);
			}
			else
			{
				leafExpressions.Add(expression);
			}
		}

		private bool IsComparison(ExpressionSyntax expression)
		{
			// Only equality and relational operators count. `is`, `as` and logical operators do
			// not.
			return
				expression.IsKindEqual(
					SyntaxKind.EqualsExpression,
					SyntaxKind.GreaterThanExpression,
					SyntaxKind.GreaterThanOrEqualExpression,
					SyntaxKind.LessThanExpression,
					SyntaxKind.LessThanOrEqualExpression,
					SyntaxKind.NotEqualsExpression
				);
		}

		private bool HasOppositeOperands(SemanticModelAdapter model, ExpressionSyntax left, ExpressionSyntax right)
		{
			// Both sides are flattened into &&-leaves, and every pair is tested in both
			// directions, so negation on either side is found.
			var leftCollection = ParseLogicalAndExpression(left);
			var rightCollection = ParseLogicalAndExpression(right);

			foreach (var leftExpression in leftCollection)
			{
				foreach (var rightExpression in rightCollection)
				{
					if (leftExpression.Kind() == SyntaxKind.LogicalNotExpression &&
						rightExpression.Kind() != SyntaxKind.LogicalNotExpression
					   )
					{
						if (leftExpression is PrefixUnaryExpressionSyntax leftCorrect)
						{
							// Only the operand under `!` is compared, by value, with the unnegated
							// leaf on the other side.
							if (SyntaxNodeUtils.CompareExpressions(model,
									leftCorrect.Operand,
									rightExpression,
									SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways))
								return true;
						}
					}

					if (leftExpression.Kind() != SyntaxKind.LogicalNotExpression &&
						rightExpression.Kind() == SyntaxKind.LogicalNotExpression)
					{
						if (rightExpression is PrefixUnaryExpressionSyntax rightCorrect)
						{
							if (SyntaxNodeUtils.CompareExpressions(model,
									leftExpression,
									rightCorrect.Operand,
									SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways))
								return true;
						}
					}
				}
			}

			return false;
		}

		private bool RepeatsComparison(SemanticModelAdapter model, ExpressionSyntax left, ExpressionSyntax right)
		{
			// Only a single comparison on the left qualifies; an && or || there gives false.
			if (IsComparison(left))
			{
				if (left is BinaryExpressionSyntax binaryExpr)
				{
					var ors = right.DescendantNodesAndSelf().OfType<BinaryExpressionSyntax>();
					foreach (var or in ors)
					{
						// Operands are matched by position, but operator kinds are not compared,
						// so `x < 0` on the left matches `x > 0` anywhere inside the right, even
						// deep in a nested expression.
						if ((IsComparison(or)
							&& SyntaxNodeUtils.CompareExpressions(model, binaryExpr.Left, or.Left, SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways)
							&& SyntaxNodeUtils.CompareExpressions(model, binaryExpr.Right, or.Right, SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways)))
						{
							return true;
						}
					}
				}
			}

			return false;
		}

		private bool IsGuardedByNotNullCheck(SemanticModelAdapter model, ExpressionSyntax andExprLeft, ExpressionSyntax andExprRight)
		{
			var leftCollection = ParseLogicalAndExpression(andExprLeft);
			// Holds every expression node under the && right operand, the targets a guard may
			// protect.
			var rightCollection = andExprRight.DescendantNodesAndSelf().OfType<ExpressionSyntax>().ToList();

			// Leaves are taken from last to first. After each is tested, its own sub-expressions
			// join the targets, so an earlier null check also guards uses in later left leaves, as
			// in `p != null && p.Q != null && r`.
			while (leftCollection.Count > 0)
			{
				ExpressionSyntax nullCheckTemplate = null;
				var nullCheckParsedExpr = leftCollection[leftCollection.Count - 1];
				// A `!=` leaf yields the non-null side of `x != null`. A `!M(...)` leaf yields the
				// argument of a negated ReferenceEquals or IsNullOrEmpty call.
				if (nullCheckParsedExpr.Kind() == SyntaxKind.NotEqualsExpression)
				{
					nullCheckTemplate = GetBinaryNullCheckExpression(nullCheckParsedExpr);
				}
				else if (nullCheckParsedExpr.Kind() == SyntaxKind.LogicalNotExpression)
				{
					var parsedExpr = nullCheckParsedExpr as PrefixUnaryExpressionSyntax;
					if (parsedExpr != null &&
						parsedExpr.Operand.Kind() == SyntaxKind.InvocationExpression)
					{
						nullCheckTemplate = GetInvocationNullCheckExpression(parsedExpr.Operand);
					}
				}

				if (nullCheckTemplate != null)
				{
					foreach (var rightExpression in rightCollection)
					{
						if (SyntaxNodeUtils.CompareExpressions(model,
								rightExpression,
								nullCheckTemplate,
								SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways))
							return true;
					}
				}

				rightCollection.AddRange(nullCheckParsedExpr.DescendantNodesAndSelf().OfType<ExpressionSyntax>());
				leftCollection.RemoveAt(leftCollection.Count - 1);
			}

			return false;
		}

		private bool IsGuardedByNullCheck(SemanticModelAdapter model, ExpressionSyntax left, ExpressionSyntax right)
		{
			ExpressionSyntax nullCheckTemplate = null;
			// Only a bare `==` or invocation left operand is tried; a parenthesized or negated one
			// yields no template.
			if (left.Kind() == SyntaxKind.EqualsExpression)
			{
				nullCheckTemplate = GetBinaryNullCheckExpression(left);
			}
			if (left.Kind() == SyntaxKind.InvocationExpression)
			{
				nullCheckTemplate = GetInvocationNullCheckExpression(left);
			}

			if (nullCheckTemplate != null)
			{
				foreach (var expression in right.DescendantNodesAndSelf().OfType<ExpressionSyntax>())
				{
					if (SyntaxNodeUtils.CompareExpressions(model,
							expression,
							nullCheckTemplate,
							SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways))
						return true;
				}
			}

			return false;
		}

		private ExpressionSyntax GetBinaryNullCheckExpression(ExpressionSyntax expression)
		{
			// Operator kind is not checked here; callers select `==` or `!=` first. The non-null
			// side is returned with parentheses stripped, so `(p) == null` yields `p`.
			if (expression is BinaryExpressionSyntax binaryExpr)
			{
				if (binaryExpr.Left.Kind() == SyntaxKind.NullLiteralExpression)
				{
					return binaryExpr.Right.SkipParenthesizeAndCast<ExpressionSyntax>();
				}

				if (binaryExpr.Right.Kind() == SyntaxKind.NullLiteralExpression)
				{
					return binaryExpr.Left.SkipParenthesizeAndCast<ExpressionSyntax>();
				}
			}

			return null;
		}

		private ExpressionSyntax GetInvocationNullCheckExpression(ExpressionSyntax expression)
		{
			if (expression is InvocationExpressionSyntax invocation)
			{
				SimpleNameSyntax invocationName = null;
				// The name comes from a plain call `M(...)` or a member access `x.M(...)`. Other
				// call forms leave it null and yield no template.
				if (invocation.Expression.Kind() == SyntaxKind.IdentifierName)
				{
					invocationName = (SimpleNameSyntax) invocation.Expression;
				}

				if (invocation.Expression.Kind() == SyntaxKind.SimpleMemberAccessExpression)
				{
					var memberAccessExpression = invocation.Expression as MemberAccessExpressionSyntax;
					if (memberAccessExpression != null)
						invocationName = memberAccessExpression.Name;
				}

				if (invocationName != null)
				{
					if (invocationName.Identifier.Text == "ReferenceEquals")
					{
						// Exactly two arguments are required, one of them the literal null, and
						// the other argument is returned.
						if (invocation.ArgumentList.Arguments.Count == 2)
						{
							if (invocation.ArgumentList.Arguments[0].Expression.Kind() == SyntaxKind.NullLiteralExpression)
							{
								return invocation.ArgumentList.Arguments[1].Expression;
							}

							if (invocation.ArgumentList.Arguments[1].Expression.Kind() == SyntaxKind.NullLiteralExpression)
							{
								return invocation.ArgumentList.Arguments[0].Expression;
							}
						}
					}
				}

				if (invocationName != null)
				{
					if (invocationName.Identifier.Text == "IsNullOrEmpty" || invocationName.Identifier.Text == "IsNullOrWhiteSpace")
					{
						// With no arguments, the receiver of an extension-style call such as
						// `s.IsNullOrEmpty()` is the checked value. With one argument, that
						// argument is.
						if (invocation.ArgumentList.Arguments.Count == 0)
						{
							var memberAccessExpression = invocation.Expression as MemberAccessExpressionSyntax;
							if (memberAccessExpression != null)
								return memberAccessExpression.Expression;
						}
						if (invocation.ArgumentList.Arguments.Count == 1)
						{
							return invocation.ArgumentList.Arguments.First().Expression;
						}
					}
				}
			}

			return null;
		}

		private bool IsIndexGuardedByCountCheck(SemanticModelAdapter model, ExpressionSyntax mostLeftSubExpression, ExpressionSyntax right)
		{
			// Accepts only `<`, `>` and `!=` between the count and the literal.
			bool IsNameEqualsCountOrLength(ExpressionSyntax expression)
			{
				return expression.IsKindEqual(
						SyntaxKind.LessThanExpression,
						SyntaxKind.GreaterThanExpression,
						SyntaxKind.NotEqualsExpression
					);
			}

			// The leftmost &&-leaf must itself be the count comparison, as in `a || list.Count > 0
			// && list[0] == x`.
			var exprValue = mostLeftSubExpression as BinaryExpressionSyntax;

			return CommonCheckCount(model, exprValue, right, IsNameEqualsCountOrLength);
		}

		private bool IsIndexGuardedByCountEquality(SemanticModelAdapter model, ExpressionSyntax left, ExpressionSyntax right)
		{
			// Accepts only `==`. The whole || left operand is tested, as in `arr.Length == 0 ||
			// arr[0] == x && y`.
			bool IsNameEqualsCountOrLength(ExpressionSyntax expression)
			{
				return expression.IsKindEqual(
						SyntaxKind.EqualsExpression
					);
			}

			var exprValue = left as BinaryExpressionSyntax;

			return CommonCheckCount(model, exprValue, right, IsNameEqualsCountOrLength);
		}

		private bool CommonCheckCount(
			SemanticModelAdapter model, BinaryExpressionSyntax binary, ExpressionSyntax right, System.Func<ExpressionSyntax, bool> isSuitableOperator)
		{
			// A non-binary operand yields null from the `as` cast in both callers, so nothing is
			// suppressed.
			if (binary == null)
				return false;

			// Returns the receiver of `.Count` or `.Length` when paired with a numeric literal, so
			// `0 < items.Count` yields `items`. Parentheses are not stripped, so `(items.Count) >
			// 0` yields nothing.
			System.Func<ExpressionSyntax, ExpressionSyntax, ExpressionSyntax> IsCountLengthCheck = (expr1,expr2) =>
			{
				if (expr1.Kind() == SyntaxKind.NumericLiteralExpression)
				{
					if (expr2 is MemberAccessExpressionSyntax memberAccess)
					{
						if (memberAccess.Name.Identifier.Text == "Count" ||
							memberAccess.Name.Identifier.Text == "Length")
						{
							return memberAccess.Expression;
						}
					}
				}
				return null;
			};

			ExpressionSyntax firstSubnode = null;

			var stayNode = IsCountLengthCheck(binary.Left, binary.Right);
			if (stayNode != null)
			{
				firstSubnode = stayNode;
			}

			// Both operand orders are tried; the second assignment wins only when it is non-null.
			stayNode = IsCountLengthCheck(binary.Right, binary.Left);
			if (stayNode != null)
			{
				firstSubnode = stayNode;
			}

			if (firstSubnode != null && isSuitableOperator(binary))
			{
				// Suppresses when any element access in the right operand indexes the same
				// receiver by value.
				var indx = right.DescendantNodesAndSelf().OfType<ElementAccessExpressionSyntax>().ToList();
				foreach (var potentialArrayAccess in indx)
				{
					if (SyntaxNodeUtils.CompareExpressions(model,
							potentialArrayAccess.Expression, firstSubnode, SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways))
						return true;
				}
			}

			return false;
		}



		private bool IsCastGuardedByIsCheck(SemanticModelAdapter model, ExpressionSyntax mostLeftSubExpression, ExpressionSyntax right)
		{
			// Only the type-test form `x is T` (IsExpression) counts, not pattern matching. `o is
			// Foo && ((Foo)o).Bar` matches because both the cast operand and the cast type equal
			// the `is` operands.
			if (mostLeftSubExpression.Kind() == SyntaxKind.IsExpression)
			{
				var isExprLeft = mostLeftSubExpression as BinaryExpressionSyntax;
				if (isExprLeft != null)
				{
					var casts = right.DescendantNodesAndSelf().OfType<CastExpressionSyntax>();
					foreach (var castExpression in casts)
					{
						if (SyntaxNodeUtils.CompareExpressions(model,
								castExpression.Expression, isExprLeft.Left, SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways)
							&& SyntaxNodeUtils.CompareExpressions(model,
								castExpression.Type, isExprLeft.Right, SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways))
							return true;
					}
				}
			}

			return false;
		}

		//BinaryExpressionSyntax goes from hight priority to low. IsExpression has top level position , or expressions - low
		private bool IsOutVariableUsedLater(SemanticModelAdapter model, ExpressionSyntax andNode)
		{
			var topOrExprTmp = GetTopLevelBinExpression(andNode);
			if (topOrExprTmp is BinaryExpressionSyntax topOrExpr)
			{
				// Scans every invocation in the outermost binary expression, not just inside this
				// ||.
				var orExprDescendat = topOrExpr.DescendantNodesAndSelf().OfType<InvocationExpressionSyntax>();
				foreach (var invocation in orExprDescendat)
				{
					// An invocation that is itself the left operand of an || is skipped; its out
					// variable is not used to suppress.
					if (invocation.Parent is BinaryExpressionSyntax oneOFParse
						&& oneOFParse.IsKind(SyntaxKind.LogicalOrExpression)
						&& oneOFParse.Left == invocation)
						continue;

					foreach (var argument in invocation.ArgumentList.Arguments)
					{
						// Only `out var x`-style declarations count. A reference to an existing
						// variable with `out x` does not.
						if ((argument.Expression is DeclarationExpressionSyntax)
							&& argument.RefKindKeyword.IsKind(SyntaxKind.OutKeyword))

							foreach (var identifier in topOrExpr.DescendantNodes().OfType<IdentifierNameSyntax>())
							{
								if (SyntaxNodeUtils.AreNodesTheSameVariable(model,
									argument.Expression, identifier,
									SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways))
								{
									// Only identifiers after the declaration count, as in `a ||
									// int.TryParse(s, out var n) && n > 0`, where `n` follows the
									// out argument.
									if (identifier.SpanStart > argument.Expression.SpanStart)
										return true;
								}
							}
					}
				}
			}

			return false;
		}

		private System.Collections.Generic.List<ExpressionSyntax> ParseLogicalAndExpression(ExpressionSyntax potentialAndExpr)
		{
			// Same in-order &&-leaf flattening as CollectLeafExpressions, returned as a fresh
			// list.
			void ParseLogicalAndExpression(ExpressionSyntax expression, List<ExpressionSyntax> results)
			{
				expression = expression.SkipParenthesize();

				if (expression is BinaryExpressionSyntax binary && binary.IsKind(SyntaxKind.LogicalAndExpression))
				{
					ParseLogicalAndExpression(binary.Left, results);
					ParseLogicalAndExpression(binary.Right, results);
				}
				else
				{
					results.Add(expression);
				}
			}

			var andExpr = new List<ExpressionSyntax>();
			ParseLogicalAndExpression(potentialAndExpr, andExpr);
			return andExpr;
		}

		private SyntaxNode GetTopLevelBinExpression(SyntaxNode node)
		{
			// Climbs through parentheses while the parent is any binary expression, comparisons
			// included. For `(a || b && c) == d` the result is the `==` node.
			var nodeParentTemp = node.ParentSkippingParenthesized();

			if (!(nodeParentTemp is BinaryExpressionSyntax))
				return node;

			return GetTopLevelBinExpression(nodeParentTemp);
		}

		/// <summary>
		/// a == n && b.Intex...
		/// </summary>
		private bool AreNotEqualsOfOneVariable(SemanticModelAdapter model, ExpressionSyntax right)
		{
			var binaryExpr = SyntaxNodeUtils.GetFullExpression(right, true, true, null);

			// Suppression needs the && to be a Right operand at every level up to the node
			// returned by GetFullExpression; any Left position on the way gives false.
			for (SyntaxNode node = right; node != binaryExpr; node = node.Parent)
			{
				if
					(node.Parent is BinaryExpressionSyntax binaryOuter
					 && node == binaryOuter.Left)
				{
					return false;
				}
			}

			var leafExpressions = new List<ExpressionSyntax>();
			CollectLeafExpressions(leafExpressions, right);

			// Every &&-leaf must be a `!=`, as in `a || x != 1 && x != 2`.
			if (leafExpressions.Any(leaf => !leaf.IsKind(SyntaxKind.NotEqualsExpression)))
				return false;

			var canSkip = false;
			ExpressionSyntax firstSubItem = null;
			foreach (var expr in leafExpressions)
			{
				if (expr is BinaryExpressionSyntax binary)
				{
					if (firstSubItem == null)
						firstSubItem = binary.Left;
					// canSkip is overwritten on every leaf, so the result reflects only whether
					// the last leaf's left side is the same variable as the first leaf's.
					canSkip = SyntaxNodeUtils.AreNodesTheSameVariable(model,
						firstSubItem,
						binary.Left,
						SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways
					);
				}
				else
				{
					return false;
				}
			}

			return canSkip;
		}

		/// <summary>
		/// obj == null || obj == standart || data.ToString() == expectedData.ToString() || data.Find() == expected.Find()
		/// </summary>
		private bool AreComparisonsOfOneVariable(SemanticModelAdapter model, ExpressionSyntax mostLeftSubExpression, ExpressionSyntax right)
		{
			// Needs exactly two comparisons joined by a single &&. For `a && b && c` the Left is
			// an &&, not a comparison, so the check fails.
			if ((mostLeftSubExpression.Kind() == SyntaxKind.EqualsExpression ||
				 mostLeftSubExpression.Kind() == SyntaxKind.NotEqualsExpression) &&
				right.Kind() == SyntaxKind.LogicalAndExpression)
			{
				var equalityExpr = mostLeftSubExpression as BinaryExpressionSyntax;
				var rightPartOr = right as BinaryExpressionSyntax;
				var rightPart = right as BinaryExpressionSyntax;
				var binaryMethod1 = (rightPart == null ? default(ExpressionSyntax) : rightPart.Left) as BinaryExpressionSyntax;
				var binaryMethod2 = (rightPartOr == null ? default(ExpressionSyntax) : rightPartOr.Right) as
					BinaryExpressionSyntax;

				if (equalityExpr != null
					&& binaryMethod1 != null
					&& IsComparison(binaryMethod1)
					&& binaryMethod2 != null
					&& IsComparison(binaryMethod2))
				{
					var firstContainer = new List<ExpressionSyntax>() {equalityExpr.Left, equalityExpr.Right};
					var secondContainer = new List<ExpressionSyntax>() {binaryMethod1.Left, binaryMethod1.Right};
					var thirdContainer = new List<ExpressionSyntax>() {binaryMethod2.Left, binaryMethod2.Right};

					foreach (var firstMetExpr in firstContainer)
					{
						foreach (var secondMetExpr in secondContainer)
						{
							foreach (var thirdMetExpr in thirdContainer)
							{
								// True when one operand of the left equality is the same variable
								// as an operand of both right comparisons. `x == 0 || x > 1 && x <
								// 5` matches on `x`.
								if (SyntaxNodeUtils.AreNodesTheSameVariable(model,
										firstMetExpr, secondMetExpr,
										SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways)
									&& SyntaxNodeUtils.AreNodesTheSameVariable(model,
										firstMetExpr, thirdMetExpr,
										SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways))
								{
									return true;
								}
							}
						}
					}
				}
			}

			return false;
		}

		/// <summary>
		/// If one of the lesser condition in an and-expression is a relational expression and another is not, then we have ignore this. Or, vice-versa.
		/// </summary>
		private bool IsComparisonMixedWithOther(ExpressionSyntax mostRightSubExpression, ExpressionSyntax right)
		{
			var collection = new List<ExpressionSyntax>();
			CollectLeafExpressions(collection, right);

			// `x > 0 || flag && ready` gives true, because a comparison faces no comparison
			// leaves. `flag || x > 0 && y < 1` also gives true, because a non-comparison faces
			// only comparison leaves.
			return IsComparison(mostRightSubExpression) && !collection.Any(leafExpression => IsComparison(leafExpression)) ||
				!IsComparison(mostRightSubExpression) && collection.All(leafExpression => IsComparison(leafExpression));
		}
	}
}
#pragma warning restore 1591
