/*
 * Evaluates the possible virtual values of an expression rooted at Root by walking its syntax. It
 * keeps a stack of value containers plus per-node maps of results, intermediate values,
 * annotations and negation flags. The boolean post-pass turns boolean variables that sit on a
 * purely logical path up to the root into definite true or false values. It reads the Results map
 * and NegatedExpressions to do this. The small helpers classify expressions as complex or as
 * built-in operators, and convert a constant null into a string value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Diagnostics.CodeAnalysis;

using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.FlowAnalysis;
using Microsoft.CodeAnalysis.Operations;

using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Core.Utils;
using static BelraVex.ObmeRix.Analyzer.Core.Utils.SyntaxNodeUtils;

namespace BelraVex.ObmeRix.Core.VirtualValues
{
	public partial class VirtualValuesEvaluator : CSharpSyntaxWalker
	{
		private readonly CancellationToken _cancellationToken;

		private bool _calculateThrowBasedOnReachability = false;

		/// <summary>
		/// Ignore interprocedural caches when evaluation is expected as taint source analysis args
		/// </summary>
		private readonly bool _ignoreInterprocCachesForTaintArgs = false;

		/// <summary>
		/// Copied from TryProcessThrowStatement
		/// and analyzer message in the error case.
		/// </summary>
		public const int MAX_INVOCATIONS_FOR_INTERPROCEDURAL = 50;

		private SemanticModelAdapter Model
		{
			get;
			set;
		}

		private ExpressionSyntax Root
		{
			get;
			set;
		}

		private ExpressionSyntax? StopNode
		{
			get;
			set;
		}

		private Dictionary<SyntaxNode, List<IVirtualVariable>> StopNodeVariables { get; set; } = [];
		/// <summary>
		/// Capacity one fits the single container that each constructor pushes. Container peeks
		/// this stack, so it would throw if the stack were emptied.
		/// </summary>
		private Stack<VirtualValuesContainer> Containers { get; } = new(1);

		private VirtualValuesContainer Container => Containers.Peek();

		/// <summary>
		/// Maps an expression to whether it is evaluated under negation. IsNegated treats a missing
		/// key as not negated.
		/// </summary>
		private Dictionary<ExpressionSyntax, bool> NegatedExpressions { get; } = new(16);

		private Dictionary<SyntaxNode, List<IVirtualVariable>> IntermediateValues { get; } = [];
		/// <summary>
		/// Holds the variables computed for each node. ProcessSpecialBooleanCase reads it for the
		/// sibling operands of a logical expression.
		/// </summary>
		private Dictionary<SyntaxNode, List<IVirtualVariable>> Results { get; } = new(16);

		public Dictionary<SyntaxNode, List<IVirtualVariable>> Annotations { get; } = [];

		private Dictionary<SyntaxNode, Dictionary<ExpressionSyntax, MemberContainingValue>> ArgumentMembers { get; } = [];

		private Dictionary<SyntaxNode, List<IVirtualVariable>> ThrowVariables { get; } = [];

		private Dictionary<SyntaxNode, Dictionary<ISymbol, List<IVirtualValue>>> InstanceValues { get; } = [];

		private List<SyntaxNode?> HaltInvocations { get; } = [];

		/// <summary>
		/// Events are kept per interprocedural node. FindEvents returns them by that node.
		/// </summary>
		private Dictionary<SyntaxNode, HashSet<IEvent>> _trackedEvents = [];

		public VirtualValuesEvaluator(
			SemanticModelAdapter model,
			ExpressionSyntax root,
			VirtualValuesContainer container,
			CancellationToken cancellationToken = default
		)
		{
			Model = model;
			Root = root;
			// Pushing the initial container here gives every instance a top container before any
			// evaluation reads Container.
			Containers.Push(container);
			// Without a token of its own the evaluation ends with the file walk that runs it.
			_cancellationToken = cancellationToken.CanBeCanceled ? cancellationToken : Analyzer.Core.Walkers.CSharpRulesWalker.CurrentWalkToken;
		}

		public VirtualValuesEvaluator(
			SemanticModelAdapter model,
			ExpressionSyntax root,
			VirtualValuesContainer container,
			bool ignoreInterprocCachesForTaintArgs,
			CancellationToken cancellationToken = default
		)
			: this(model, root, container, cancellationToken)
		{
			// Set after the chained constructor has already resolved the model, root, container
			// and token.
			_ignoreInterprocCachesForTaintArgs = ignoreInterprocCachesForTaintArgs;
		}

		public VirtualValuesEvaluator(
			SemanticModelAdapter model,
			ExpressionSyntax root,
			ExpressionSyntax stopNode,
			VirtualValuesContainer container,
			CancellationToken cancellationToken = default,
			bool skipCast = true
		)
			: this(model, root, container, cancellationToken)
		{
			// By default the stop node is normalized with SkipParenthesizeAndCast. It uses
			// SkipParenthesize only when skipCast is false.
			StopNode = skipCast ? stopNode.SkipParenthesizeAndCast() : stopNode.SkipParenthesize();
		}

		public HashSet<IEvent> FindEvents(SyntaxNode interproceduralNode)
		{
			// On a miss this returns a fresh empty set, so anything a caller adds to it is not
			// stored in _trackedEvents.
			return _trackedEvents.TryGetValue(interproceduralNode, out var events) ? events : [];
		}

		/// <summary>
		/// The parameter is ignored. The contract is tied to Root only when there is no stop node,
		/// and is null otherwise.
		/// </summary>
		private SyntaxNode? GetContractExpression(IVirtualValue? originalValue = null) => StopNode is null ? Root : null;

		/// <summary>
		/// Returns the rewritten boolean variables, then every variable of nodeVariables that was
		/// not replaced, in their original order. A variable is rewritten only when it lies inside
		/// node, every ancestor up to the root is logical or transparent, it is not potentially
		/// reassigned later in Root, and its syntax kind is in the accepted list.
		/// </summary>
		private List<IVirtualVariable> ProcessSpecialBooleanCase(
			ExpressionSyntax node,
			List<IVirtualVariable> nodeVariables,
			bool preserveAssigments = true
		)
		{
			// Flattens a disjunction chain, for example `a || (b | c)` gives [a, b, c]. A negated
			// `&&` or `&` also counts as a disjunction.
			List<ExpressionSyntax> GetOrSubexpressions(ExpressionSyntax expression)
			{
				var exprs = new List<ExpressionSyntax>();
				var expr = expression.SkipParenthesizeCastAndAs();
				if (expr is BinaryExpressionSyntax binexpr && IsOrExpression(binexpr))
				{
					exprs.AddRange(GetOrSubexpressions(binexpr.Left));
					exprs.AddRange(GetOrSubexpressions(binexpr.Right));
				}
				else
				{
					exprs.Add(expr);
				}
				return exprs;
			}

			// Applies De Morgan through the negation map. For example, `!(a && b)` with its `&&`
			// marked negated behaves as an or.
			bool IsOrExpression(BinaryExpressionSyntax binExpr)
			{
				bool isNegated = IsNegated(binExpr);
				return (isNegated && binExpr.IsKindEqual(SyntaxKind.LogicalAndExpression, SyntaxKind.BitwiseAndExpression))
					|| (!isNegated && binExpr.IsKindEqual(SyntaxKind.LogicalOrExpression, SyntaxKind.BitwiseOrExpression));
			}

			var result = new List<IVirtualVariable>();
			// Prefix unary operators are stripped too, so the ancestor walk below stops at the
			// operand of a leading `!`.
			var root = Root.SkipParenthesizeCastAndPrefixUnary();

			var variables = nodeVariables.OfType<BooleanVariable>();

			// Computed lazily, at most once per call, and only when a variable resolves to a
			// symbol.
			DeclarationInfo? currentDeclaration = null;
			var processed = new List<IVirtualVariable>();
			foreach (var booleanVariable in variables)
			{
				if (booleanVariable.GetNode() is not ExpressionSyntax varExpr || !node.Contains(varExpr))
					continue;

				var nonLogicalParentFound = false;
				// Wrappers such as parentheses, casts, `!`, `as`, `!` suppression and Nullable
				// `.Value` are transparent. Any other ancestor ends the chain unless the binary
				// cases below clear the flag.
				foreach (var parent in varExpr.Ancestors())
				{
					if (!root.Contains(parent))
						break;

					if (parent is ParenthesizedExpressionSyntax or CastExpressionSyntax
							|| parent.IsKind(SyntaxKind.LogicalNotExpression)
							|| parent.IsKind(SyntaxKind.AsExpression)
							|| parent.IsKind(SyntaxKind.SuppressNullableWarningExpression))
						continue;

					if (parent is MemberAccessExpressionSyntax propertyAccess)
						if (TypeUtils.IsNullableMember(Model, propertyAccess, "Value"))
							continue;

					nonLogicalParentFound = true;
					if (parent is BinaryExpressionSyntax binParent)
					{
						var isNegated = IsNegated(binParent);

						// The parent acts as an or. This branch checks whether the operand on the
						// other side of the variable agrees with it.
						if (
							(isNegated && binParent.IsKindEqual(SyntaxKind.LogicalAndExpression, SyntaxKind.BitwiseAndExpression))
							|| (!isNegated && binParent.IsKindEqual(SyntaxKind.LogicalOrExpression, SyntaxKind.BitwiseOrExpression))
						)
						{
							var left = binParent.Left;
							if (left.Contains(varExpr))
							{
								// here the symbol from left operand is the direct parent part of the expression
								var rightExpressions = GetOrSubexpressions(binParent.Right);
								// True only when every disjunct on the right has a Results entry
								// whose matching BooleanVariable lies inside that disjunct with
								// the same negation as varExpr. In that case the or is treated as
								// logical and the walk goes on upward.
								var allLightVariablesAreNotBooleans = rightExpressions.All(expr =>
								{
									if (Results.TryGetValue(expr.SkipParenthesizeCastAndAs(), out var nodeValues)
										&& VirtualValuesUtils.FindVirtualVariable<IVirtualVariable>(Model, Results[expr], booleanVariable)
											is BooleanVariable nodeBoolValue
										&& expr.Contains(nodeBoolValue.Node)
										&& nodeBoolValue.Node is ExpressionSyntax nodeBoolValueExpr
										&& IsNegated(nodeBoolValueExpr) == IsNegated(varExpr)
									)
										return true;
									else
										return false;
								});
								// when right operand simple variable's value contradicts the value of the operand
								// which direct parent is the literal
								if (allLightVariablesAreNotBooleans)
								{
									nonLogicalParentFound = false;
								}
							}
							else
							{
								// here the symbol from right operand is the direct parent part of the expression
								var leftExpressions = GetOrSubexpressions(binParent.Left);
								// This mirrors the right-operand check for a variable found in the
								// right operand.
								var allLightVariablesAreNotBooleans = leftExpressions.All(expr =>
								{
									if (Results.TryGetValue(expr.SkipParenthesizeCastAndAs(), out var nodeValues)
										&& VirtualValuesUtils.FindVirtualVariable<IVirtualVariable>(Model, Results[expr], booleanVariable)
											is BooleanVariable nodeBoolValue
										&& expr.Contains(nodeBoolValue.Node)
										&& nodeBoolValue.Node is ExpressionSyntax nodeBoolValueExpr
										&& IsNegated(nodeBoolValueExpr) == IsNegated(varExpr)
									)
										return true;
									else
										return false;
								});
								// when left operand simple variable's value contradicts the value of the operand
								// which direct parent is the literal
								if (allLightVariablesAreNotBooleans)
								{
									nonLogicalParentFound = false;
								}
							}
						}
						else if (binParent.IsKindEqual(
							SyntaxKind.LogicalAndExpression,
							SyntaxKind.LogicalOrExpression,
							SyntaxKind.BitwiseAndExpression,
							SyntaxKind.BitwiseOrExpression
						))
						{
							nonLogicalParentFound = false;
						}
					}

					// The walk stops at the first ancestor that breaks the logical chain. The
					// variable is then skipped below.
					if (nonLogicalParentFound)
						break;
				}

				if (nonLogicalParentFound)
				{
					continue;
				}

				if (Model.TryGetSymbol<ISymbol>(varExpr, out var symbol))
				{
					currentDeclaration ??= node.GetInfoOfContainingDeclaration(Model);

					// A potential reassignment of the same symbol inside Root, after this read,
					// makes a fixed value unreliable, so the variable is left unchanged.
					if (currentDeclaration.ChangePositionsOfDependencies.TryGetValue(symbol, out var changes)
						&& changes.Any(info => Root.Span.Contains(info.Item1.Span)
							&& info.Item1.Span.Start > varExpr.Span.End
							&& (info.Item3 & ValueChangeFlags.PotentialReassignment) != 0)
						)
						continue;

				}

				if (varExpr.IsKind(SyntaxKind.IdentifierName)
					|| varExpr.IsKind(SyntaxKind.SimpleMemberAccessExpression)
					|| varExpr.IsKind(SyntaxKind.MemberBindingExpression)
					|| varExpr.IsKind(SyntaxKind.ElementAccessExpression)
					|| varExpr.IsKind(SyntaxKind.ElementBindingExpression)
					|| varExpr.IsKind(SyntaxKind.InvocationExpression)
					|| varExpr is BinaryExpressionSyntax
				)
				{
					// A property that IsTrivialProperty reports as not trivial keeps its original
					// value.
					if (
						Model.TryGetSymbol<IPropertySymbol>(varExpr, out var property)
						&& TypeUtils.IsTrivialProperty(Model, property, returnProperty: true) is false
					)
						continue;

					// For `x.Value` on a Nullable, negation is read from the member access rather
					// than from `x`.
					var memberAccess = varExpr.Parent as MemberAccessExpressionSyntax;
					var isMemberAccessNegated = memberAccess is not null
						&& TypeUtils.IsNullableMember(Model, memberAccess, "Value");

					// The value is the opposite of the negation flag. For example, `!flag` under
					// the root yields false and `flag` yields true.
					var value = new BooleanVirtualValue(
						isMemberAccessNegated ? !IsNegated(memberAccess!) : !IsNegated(varExpr),
						GetContractExpression(booleanVariable.Value),
						ContractType.Expression,
						booleanVariable.GetValue().Annotations
					);

					var newVar = new BooleanVariable(booleanVariable.Node, booleanVariable.Owner, value);
					// Copies the assignment state, so the replacement looks assigned wherever the
					// original did.
					if (preserveAssigments)
					{
						newVar.Value.Assigned = booleanVariable.Value.Assigned;
					}

					processed.Add(booleanVariable);
					result.Add(newVar);

					// if we got `true` which is mapped to ==/!= literal
					// try find `b` in `b ==/!= true`
					// and also extend values of stop node expression with `false`
					// e.g. for `b == true`
					// [];->[false];->[true];
					if (value.Value)
					{
						// A ReferenceVariable on the same node is cloned with the constant
						// excluded. It is marked processed, so the unmodified original is not also
						// appended.
						var binaryExpressionVariableInLiteralRoot = nodeVariables.FirstOrDefault(
							v => v is ReferenceVariable refVar && refVar.Node == booleanVariable.Node
						) as ReferenceVariable;

						if (binaryExpressionVariableInLiteralRoot is not null)
						{
							var excludedFalseVariable = binaryExpressionVariableInLiteralRoot.Clone();
							excludedFalseVariable.Value.ExcludeConstant(
								GetContractExpression(binaryExpressionVariableInLiteralRoot.Value),
								ContractType.Expression
							);

							processed.Add(binaryExpressionVariableInLiteralRoot);
							result.Add(excludedFalseVariable);
						}
					}
				}
			}

			// add the rest variables
			foreach (var v in nodeVariables)
			{
				if (!processed.Contains(v))
				{
					result.Add(v);
				}
			}

			return result;
		}

		/// <summary>
		/// Only a constant ReferenceVariable whose value is null, converted toward StringVariable,
		/// becomes a StringVariable. That string value is built by AppendConstant(null, null,
		/// Explicit). Every other input is returned as is.
		/// </summary>
		private IVirtualVariable TryConvertNullConstant(IVirtualVariable from, Type targetType)
		{
			// create empty string variable instead of the null reference
			if (from is ReferenceVariable refVar && refVar.IsConstant
				&& refVar.Value.IsNull == true && targetType == typeof(StringVariable))
			{
				var stringValue = new StringVirtualValue();
				stringValue.AppendConstant(null, null, ContractType.Explicit);
				return new StringVariable(refVar.Node, refVar.Owner, stringValue, refVar.IsConstant);
			}

			return from;
		}

		/// <summary>
		/// Custom checks that should be somewhat compliant with
		/// CheckComplexExpression
		/// </summary>
		private bool IsComplexBooleanExpression(ExpressionSyntax expression)
		{
			var allowedExpressions = new SyntaxKind[]
			{
					SyntaxKind.EqualsExpression,
					SyntaxKind.NotEqualsExpression,
					SyntaxKind.LessThanExpression,
					SyntaxKind.LessThanOrEqualExpression,
					SyntaxKind.GreaterThanExpression,
					SyntaxKind.GreaterThanOrEqualExpression,
					SyntaxKind.IsExpression,
			};

			foreach (var desc in expression.DescendantNodesAndSelf(desc => desc is not LambdaExpressionSyntax))
			{
				if (allowedExpressions.Any(kind => desc.IsKind(kind)))
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// True for a Nullable `.HasValue` access, for any expression accepted by
		/// IsComplexBooleanExpression, or when some invocation's parent is a member access or
		/// conditional access. For example, `a.F().B` is true while a bare `F()` is false.
		/// </summary>
		private bool IsComplexExpression(ExpressionSyntax expression)
		{
			// `a.HasValue` need to be added specifically
			bool hasValueMember = false;
			if (expression.IsKind(SyntaxKind.SimpleMemberAccessExpression))
			{
				hasValueMember = expression is MemberAccessExpressionSyntax memberAccess
					&& TypeUtils.IsNullableMember(Model, memberAccess, "HasValue");
			}

			var isComplexBooleanExpression = IsComplexBooleanExpression(expression);
			if (!hasValueMember && !isComplexBooleanExpression)
				return expression.DescendantNodesAndSelf().Any(item =>
					item.IsKind(SyntaxKind.InvocationExpression)
						&& (item.Parent.IsKind(SyntaxKind.SimpleMemberAccessExpression)
							|| item.Parent.IsKind(SyntaxKind.ConditionalAccessExpression))
				);
			else
				return true;
		}

		/// <summary>
		/// False both for user-defined operators and when no method symbol is found.
		/// </summary>
		private bool IsBuiltinOperator(BinaryExpressionSyntax node) =>
			Model.GetSymbol(node) is IMethodSymbol method && method.MethodKind == MethodKind.BuiltinOperator;

		/// <summary>
		/// A node absent from NegatedExpressions counts as not negated.
		/// </summary>
		private bool IsNegated(ExpressionSyntax node)
		{
			var result = false;
			if (NegatedExpressions.ContainsKey(node))
			{
				result = NegatedExpressions[node];
			}
			return result;
		}
	}
}
