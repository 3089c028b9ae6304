/*
 * Flags for loops whose counter is stepped by ++ or -- in the incrementor and compared against a
 * single known integer in a way its starting value and direction can never end. The visitor passes
 * each for statement to ApplyRuleV3116, which collects plain comparisons from the condition
 * (splitting a top-level &&) and the operands of increment and decrement incrementors. It then
 * pairs each comparison side that is exactly one counter with the opposite side. IsError asks the
 * virtual-value engine for the bound's exact value and the counter's range at the incrementor, and
 * decides from the operator and the direction.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.Core.Utils;
using BelraVex.ObmeRix.Core.VirtualValues;
using EvbenorReportsLibrary.AnalyzerReport.Enums;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
	/// <summary>
	/// Class for CS 3116 diagnostic rule inplementation
	/// </summary>
	public class V3116CSharpRule : ISingleErrorCodeRule, IVisitForStatementRule
	{
		/// <summary>
		/// Error code
		/// </summary>
		public const string errorCode = "V3116";

		/// <summary>
		/// Analyzer name
		/// </summary>
		public AnalyzerType AnalyzerType => AnalyzerType.CSharp;

		/// <summary>
		/// Error code for Sonar
		/// </summary>
		public string ErrorCode => errorCode;

		/// <summary>
		/// Warning level
		/// </summary>
		public uint Level { get; private set; } = 2;

		public uint CWEId => 835;

		public void VisitForStatement(SemanticModelAdapter model, VisitInfo visitInfo, ForStatementSyntax node, AnalysisResults results)
		{
			ApplyRuleV3116(model, visitInfo, node, results);
		}

		private void ApplyRuleV3116(SemanticModelAdapter model, VisitInfo visitInfo, ForStatementSyntax node, AnalysisResults results)
		{
			// A condition and at least one incrementor are both required, so for (;;) or a loop
			// with no step is never examined.
			if (node.Condition == null || node.Incrementors.Count == 0)
				return;

			var cond = node.Condition.SkipParenthesize();

			var matchCondSubExprs = new List<ExpressionSyntax>();
			// For a top-level && every conjunct is a candidate, since any false conjunct ends the
			// loop; otherwise the whole condition is the only candidate, so a top-level || yields
			// none.
			if (cond.Kind() == SyntaxKind.LogicalAndExpression)
			{
				var dummy = new List<ExpressionSyntax>();
				// The second list is filled by the helper but never read here.
				SyntaxNodeUtils.ParseBooleanBinaryExpression(model, matchCondSubExprs, dummy, cond as BinaryExpressionSyntax, (cond as BinaryExpressionSyntax).OperatorToken);

				// Drops conjuncts that are not one simple comparison, such as a bool method call
				// or (a < b) == c.
				matchCondSubExprs.RemoveAll(expr => !IsMatchConditionSubExpression(expr));
			}
			else
			{
				if (IsMatchConditionSubExpression(cond))
					matchCondSubExprs.Add(cond);
			}

			if (matchCondSubExprs.Count == 0)
				return;

			var iteratorNodeList = new List<ExpressionSyntax>();
			// Only prefix or postfix ++ and -- give a counter; compound assignments such as i += 2
			// and any other incrementor are ignored.
			foreach (var incrementor1 in node.Incrementors)
			{
				var incrementor = incrementor1.SkipParenthesize();
				if (incrementor is PrefixUnaryExpressionSyntax)
				{
					if (incrementor.Kind() == SyntaxKind.PreIncrementExpression || incrementor.Kind() == SyntaxKind.PreDecrementExpression)
						iteratorNodeList.Add((incrementor as PrefixUnaryExpressionSyntax).Operand);
				}

				if (incrementor is PostfixUnaryExpressionSyntax)
				{
					if (incrementor.Kind() == SyntaxKind.PostIncrementExpression || incrementor.Kind() == SyntaxKind.PostDecrementExpression)
						iteratorNodeList.Add((incrementor as PostfixUnaryExpressionSyntax).Operand);
				}
			}

			if (iteratorNodeList.Count == 0)
				return;

			// Every candidate passed IsComparsion, so each one is a binary expression and the cast
			// holds.
			foreach (BinaryExpressionSyntax condSubExpr in matchCondSubExprs)
			{
				ExpressionSyntax leftPart = condSubExpr.Left;
				ExpressionSyntax rightPart = condSubExpr.Right;

				// Variables are gathered per side so that a side like i + k, with two variables,
				// can be told apart from a bare i.
				var leftPartVariables = new List<SyntaxNode>(GetVariables(leftPart));
				var rightPartVariables = new List<SyntaxNode>(GetVariables(rightPart));

				foreach (var iterator in iteratorNodeList)
				{
					// Counter on the left: that side must be just the counter, parentheses aside,
					// so i * 2 < n is skipped, and the right side becomes the bound.
					if (IsFound(model, iterator, leftPartVariables))
					{
						if (leftPartVariables.Count != 1 || !IsSimply(leftPart, leftPartVariables[0]))
							continue;

						if (!IsError(model, visitInfo, condSubExpr.Kind(), rightPart, iterator, true))
							continue;

						// Returning on the first hit gives at most one warning per loop.
						SetError(node, results);
						return;
					}

					// Mirror case with the counter on the right, e.g. 10 > i; passing false makes
					// IsError flip the operator.
					if (IsFound(model, iterator, rightPartVariables) && rightPartVariables.Count == 1 && IsSimply(rightPart, rightPartVariables[0]))
					{
						if (IsError(model, visitInfo, condSubExpr.Kind(), leftPart, iterator, false))
						{
							SetError(node, results);
							return;
						}
					}
				}
			}
		}

		private void SetError(ForStatementSyntax node, AnalysisResults results)
		{
			results.AppendError(this, node, AnalyzerResources.V3116Message, "", Level);
		}

		/// <summary>
		/// Decides whether a bound with a known value can never stop the counter, given its
		/// direction; an unknown bound or counter range gives no error. Example: for (i = 0; i &gt;
		/// -1; i++) rises with &gt; and is reported, while for (i = 0; 10 &gt; i; i++) flips to i
		/// &lt; 10, the start 0 is below 10, and nothing is reported.
		/// </summary>
		private bool IsError(SemanticModelAdapter model, VisitInfo visitInfo, SyntaxKind cmpOperartion, ExpressionSyntax cmpCondition, ExpressionSyntax incrementor, bool isCounterLeft)
		{
			bool isUndef;
			BigInteger cond = GetExpressionValue(model, visitInfo, cmpCondition, out isUndef);

			if (isUndef)
				return false;

			bool? isInc;
			BigInteger value = GetIncrementorInitialValueAndType(model, visitInfo, incrementor, out isInc);

			if (!isInc.HasValue)
				return false;

			// Rewrites bound-op-counter as counter-op-bound, so x < i becomes i > x; == and !=
			// read the same both ways and stay.
			if (!isCounterLeft)
			{
				switch (cmpOperartion)
				{
					case SyntaxKind.LessThanExpression: cmpOperartion = SyntaxKind.GreaterThanExpression; break;
					case SyntaxKind.LessThanOrEqualExpression: cmpOperartion = SyntaxKind.GreaterThanOrEqualExpression; break;

					case SyntaxKind.GreaterThanExpression: cmpOperartion = SyntaxKind.LessThanExpression; break;
					case SyntaxKind.GreaterThanOrEqualExpression: cmpOperartion = SyntaxKind.LessThanOrEqualExpression; break;

					default: break;
				}
			}
			
			// A rising counter's value is its lowest value at the incrementor: < and <= pass while
			// it starts below the bound, != passes only if it starts below, > and >= are always
			// reported, and == is reported unless the start equals the bound.
			if (isInc.Value)
			{
				switch (cmpOperartion)
				{
					case SyntaxKind.LessThanExpression: if (value < cond) return false; break;
					case SyntaxKind.LessThanOrEqualExpression: if (value <= cond) return false; break;
					case SyntaxKind.NotEqualsExpression: if (value < cond) return false; break;

					case SyntaxKind.GreaterThanExpression: return true;
					case SyntaxKind.GreaterThanOrEqualExpression: return true;

					case SyntaxKind.EqualsExpression: if (value == cond) return false; break;

					// Operators not listed get no verdict.
					default: return false;
				}
			}
			else
			{
				// A falling counter's value is its highest value; the checks mirror the rising
				// case, with < and <= always reported.
				switch (cmpOperartion)
				{
					case SyntaxKind.LessThanExpression: return true;
					case SyntaxKind.LessThanOrEqualExpression: return true;

					case SyntaxKind.GreaterThanExpression: if (value > cond) return false; break;
					case SyntaxKind.GreaterThanOrEqualExpression: if (value >= cond) return false; break;
					case SyntaxKind.NotEqualsExpression: if (value > cond) return false; break;

					case SyntaxKind.EqualsExpression: if (value == cond) return false; break;

					default: return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Compares references: true only when root, with parentheses stripped, is that very node.
		/// </summary>
		private bool IsSimply(SyntaxNode root, SyntaxNode node)
		{
			return root.SkipParenthesize() == node;
		}

		/// <summary>
		/// Reads the direction from the operand's parent: true for ++, false for --, and null
		/// otherwise, which makes IsError give up.
		/// </summary>
		private bool? IsIteratorIncrement(ExpressionSyntax iterator)
		{
			if (iterator.Parent.IsKind(SyntaxKind.PostIncrementExpression) || iterator.Parent.IsKind(SyntaxKind.PreIncrementExpression))
				return true;

			if (iterator.Parent.IsKind(SyntaxKind.PostDecrementExpression) || iterator.Parent.IsKind(SyntaxKind.PreDecrementExpression))
				return false;

			return null;
		}

		private bool IsComparsion(ExpressionSyntax node)
		{
			return node.Kind() == SyntaxKind.LessThanOrEqualExpression ||
				   node.Kind() == SyntaxKind.GreaterThanOrEqualExpression ||
				   node.Kind() == SyntaxKind.LessThanExpression ||
				   node.Kind() == SyntaxKind.GreaterThanExpression ||
				   node.Kind() == SyntaxKind.NotEqualsExpression ||
				   node.Kind() == SyntaxKind.EqualsExpression;
		}

		private bool IsLogical(ExpressionSyntax node)
		{
			return node.Kind() == SyntaxKind.LogicalAndExpression ||
				   node.Kind() == SyntaxKind.LogicalNotExpression ||
				   node.Kind() == SyntaxKind.LogicalOrExpression;
		}

		/// <summary>
		/// A candidate is one comparison with no comparison or logical operator nested in it;
		/// invocations are not searched, so Check(a &lt; b) on one side is allowed.
		/// </summary>
		private bool IsMatchConditionSubExpression(ExpressionSyntax conditionSubExpression)
		{
			if (!IsComparsion(conditionSubExpression))
				return false;

			if (conditionSubExpression.DescendantNodes(
					desc => !(desc is InvocationExpressionSyntax)
				   )
				   .OfType<ExpressionSyntax>()
				   .Any(expr => IsComparsion(expr) || IsLogical(expr)))
			{
				return false;
			}

			return true;
		}

		private bool IsFound(SemanticModelAdapter model, SyntaxNode variable, IEnumerable<SyntaxNode> list)
		{
			return list.Any(item => SyntaxNodeUtils.AreNodesTheSameVariable(model, variable, item, SyntaxNodeUtils.NodesComparrisonOptions.IgnoreVolatile));
		}

		private IEnumerable<SyntaxNode> GetVariables(ExpressionSyntax expression)
		{
			// Collects identifiers, member accesses and element accesses without descending into
			// invocations or accesses, so a.b counts as one variable and f(i) adds nothing.
			return expression.DescendantNodesAndSelf(
				desc => !(desc is InvocationExpressionSyntax) && !(desc is ElementAccessExpressionSyntax) && !(desc is MemberAccessExpressionSyntax),
				false)
				.Where(desc => desc is IdentifierNameSyntax || desc is MemberAccessExpressionSyntax || desc is ElementAccessExpressionSyntax);
		}

		/// <summary>
		/// Returns the counter's starting extreme from its range at the incrementor;
		/// isIncrementOrError stays null, meaning no verdict, when the counter is not found or its
		/// range is too wide.
		/// </summary>
		private BigInteger GetIncrementorInitialValueAndType(SemanticModelAdapter model, VisitInfo visitInfo, ExpressionSyntax incrementor, out bool? isIncrementOrError)
		{
			isIncrementOrError = null;
			
			var variable = VirtualValuesFinder.Create(model, visitInfo.ParentContainer, incrementor, visitInfo.ParentContainer.Walker.TimeoutAndGlobalCancellationToken)
						  .GetVirtualValuesContainer(incrementor)
						  .IntegerVariables
						  .FirstOrDefault(item => SyntaxNodeUtils.AreNodesTheSameVariable(model, item.Node, incrementor, SyntaxNodeUtils.NodesComparrisonOptions.IgnoreVolatile));

			if (variable == null)
				return 0;

			// A range reaching past half of the type's span on both sides, such as an
			// unconstrained int, counts as unknown.
			if (variable.Value.GetMinBound() < variable.Value.GetMinValue() / 2 &&
				variable.Value.GetMaxBound() > variable.Value.GetMaxValue() / 2)
			{
				return 0;
			}
					
			isIncrementOrError = IsIteratorIncrement(incrementor);

			// Rising counters start at the range's minimum bound and falling ones at its maximum.
			if (isIncrementOrError == true)
			{
				return variable.Value.GetMinBound();
			}
			else if (isIncrementOrError == false)
			{
				return variable.Value.GetMaxBound();
			}

			return 0;
		}

		/// <summary>
		/// Yields a value only when the engine pins the expression to one integer; an undefined
		/// value or a range leaves isError true and returns 0.
		/// </summary>
		private BigInteger GetExpressionValue(SemanticModelAdapter model, VisitInfo visitInfo, ExpressionSyntax expr, out bool isError)
		{
			isError = true;

			var virtualValues = VirtualValuesFinder.Create(model, visitInfo.ParentContainer, expr, visitInfo.ParentContainer.Walker.TimeoutAndGlobalCancellationToken);
			var integerValue = VirtualValuesUtils.GetIntegerVirtualValue(model, virtualValues.GetVirtualValuesContainer(expr), expr);

			if (integerValue.Undefined())
				return 0;

			if (integerValue.GetMinBound() != integerValue.GetMaxBound())
				return 0;

			isError = false;
			return integerValue.GetMinBound();
		}
	}
}
