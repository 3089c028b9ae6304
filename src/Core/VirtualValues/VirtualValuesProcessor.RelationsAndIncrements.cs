/*
 * Tracks relations between values assigned inside conditional blocks and the conditions that guard
 * them, and updates integer values for `++` and `--`. When a conditional section closes,
 * PopConditionVariablesFromStack records each outer variable's in-block value as an
 * AssignedValRelatedToConditionAnnotation on the parent variable, prunes those annotations, and
 * then pops the AssignedValToConditionRelationInfo stack. A later condition calls
 * ApplyAssignedValToConditionRelations, which compares each stored relation with the condition on
 * top of that stack to decide whether to narrow, subtract or keep it. Increment and decrement
 * handling follows two paths: expression statements go through ProcessIncrementAndDecrement, and
 * unary-expression callbacks inside optimized loops widen the value toward its type bound. Both
 * paths finish by resetting dependent properties.
 */
using System.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Text;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Core.VirtualValues
{
	public partial class VirtualValuesProcessor
	{
		/// <summary>
		/// For each non-dummy, non-empty variable, sorts its stored relations into three lists:
		/// override, remove and apply. Override relations narrow or enrich the value, remove
		/// relations subtract their recorded values. Afterwards, the variable's relation
		/// annotations are replaced by the apply list.
		/// </summary>
		void ApplyAssignedValToConditionRelations(VirtualValuesContainer container)
		{
			// An integer value with an empty range list counts as empty even when its State is not
			// Empty.
			bool IsEmptyValue(IVirtualValue value)
			{
				if (value.State == VirtualState.Empty)
					return true;

				return value is IntegerVirtualValue integerValue && integerValue.GetRanges().Count == 0;
			}

			// Peek needs a non-empty stack; its top entry is the condition currently being
			// evaluated.
			var assignChecker = AssignedValToConditionRelationInfo.Peek();

			foreach (var variable in container.AllVariables)
			{
				if (variable is DummyVariable)
					continue;

				if (variable.GetValue().State == VirtualState.Empty)
					continue;

				var annotations = variable.GetValue().Annotations
					.OfType<AssignedValRelatedToConditionAnnotation>()
					.ToArray();
				var relationsToApply = new List<AssignedValRelatedToConditionAnnotation>();
				var relationsToRemove = new List<AssignedValRelatedToConditionAnnotation>();
				var relationsToRemoveAfterReassign = new List<AssignedValRelatedToConditionAnnotation>();
				foreach (var annotation in annotations)
				{
					// Only relations created by conditions that start earlier in the source than
					// the current condition are considered.
					if (annotation.ConditionNode.Span.Start > assignChecker.ConditionNode.Span.Start)
					{
						continue;
					}

					// A relation whose block still encloses the current condition is left alone,
					// because the current condition is still inside that branch.
					if (annotation.BlockNode.Contains(assignChecker.ConditionNode))
					{
						continue;
					}

					// toOverride and toReassign start true and can only be cleared; toAdd and
					// toRemove are set by the first condition variable that triggers a break.
					var toAdd = false;
					var toRemove = false;
					var toOverride = true;
					var toReassign = true;
					var valuesChanged = false;
					foreach (var rV in annotation.VariablesFromCondition)
					{
						// Looks up each variable from the stored condition among the current
						// condition's variables; isBranchCtx is reported by this lookup.
						var v = AssignedValRelatedToConditionAnnotation.FindRelVariableInCondition(Model, assignChecker.ConditionVariables, rV, out var isBranchCtx);
						// A variable missing from the current condition rules out overriding, and
						// valuesChanged later blocks removal as well.
						if (v == null)
						{
							valuesChanged = true;
							toOverride = false;
							continue;
						}

						if (!AssignedValRelatedToConditionAnnotation.ValuesIsRelevant(v.GetValue(), rV.GetValue()))
						{
							toOverride = false;
							toReassign = false;
						}

						// In a branch context the relation is placed in none of the three lists.
						if (isBranchCtx)
						{
							toAdd = true;
							break;
						}

						// Both values are non-empty but their AND is empty, so the current
						// condition contradicts the stored one, e.g. stored x in [0,5] against
						// current x in [10,20].
						if (!IsEmptyValue(v.GetValue()) && !IsEmptyValue(rV.GetValue()) && IsEmptyValue(v.GetValue().AndOperator(rV.GetValue())))
						{
							toRemove = true;
							break;
						}
					}

					if (toAdd)
						continue;

					// Override is checked first, so it wins over both removal and reapplication.
					if (toOverride)
					{
						relationsToRemoveAfterReassign.Add(annotation);
						continue;
					}

					// Removal requires that every stored condition variable was found in the
					// current condition.
					if (!valuesChanged && toRemove)
					{
						relationsToRemove.Add(annotation);
						continue;
					}

					if (toReassign)
					{
						relationsToApply.Add(annotation);
					}
				}

				// Only the first reassigned relation whose AND with the current value is non-empty
				// overrides the value; later ones are skipped by this flag.
				var isOverridden = false;

				if (relationsToRemoveAfterReassign.Any())
				{
					foreach (var relationToRemove in relationsToRemoveAfterReassign)
					{
						if (relationToRemove.IsReassigned && isOverridden == false)
						{
							// Narrows the current value to what the stored value allows; an empty
							// result is skipped so the variable is never emptied here.
							var overrideValue = relationToRemove.Value.AndOperator(variable.GetValue());
							if (IsEmptyValue(overrideValue))
							{
								continue;
							}

							variable.GetValue().CopyFrom(overrideValue);
							isOverridden = true;
						}

						// A relation that was not reassigned does not change the value; it only
						// contributes those annotations that originate inside its block and are
						// not already present by Equals.
						if (relationToRemove.IsReassigned == false)
						{
							var relAnnotationsToAppend = new List<IVariableAnnotation>();
							foreach (var relAnn in relationToRemove.Value.Annotations)
							{
								if (relationToRemove.BlockNode.Contains(relAnn.OriginatingNode) == false)
									continue;
						
								var isDuplicateAnnotation = variable.GetValue().Annotations.Any(varAnn => varAnn.Equals(relAnn));
								if (isDuplicateAnnotation) 
									continue;

								relAnnotationsToAppend.Add(relAnn);
							}
							variable.GetValue().AppendAnnotations(relAnnotationsToAppend);
						}
					}
				}

				// Annotation cleanup below runs even when an override already happened; only the
				// value subtraction depends on isOverridden.
				if (relationsToRemove.Any())
				{
					if (!isOverridden)
					{
						// This continue moves on to the next variable, so a boolean variable also
						// skips the annotation cleanup and the final replacement at the end of the
						// loop.
						if (variable is BooleanVariable)
						{
							continue;
						}

						if (variable is ReferenceVariable referenceVariable)
						{
							if (referenceVariable.Value.IsPotentialNull)
							{
								var hasToSetUnknown = false;
								foreach (var relationToRemove in relationsToRemove)
								{
									if (relationToRemove.IsReassigned)
									{
										var referenceVirtualValue = relationToRemove.Value as ReferenceVirtualValue;
										// Assumes each relation stored on a reference variable
										// holds a ReferenceVirtualValue.
										if (referenceVirtualValue!.ValueNullState == NullState.Null || referenceVirtualValue.ValueNullState == NullState.PotentialNull)
											hasToSetUnknown = true;
									}
								}

								if (hasToSetUnknown)
								{
									// Any reassigned stored value that was null or potentially
									// null resets the variable to Unknown, keeping its annotations
									// and member values, with its contract at the current
									// condition.
									referenceVariable.Value.CopyFrom(new ReferenceVirtualValue(NullState.Unknown, assignChecker.ConditionNode, ContractType.Expression,
										referenceVariable.Value.Annotations, referenceVariable.Value.MemberValues));
								}
							}
						}
						else if (variable is IntegerVariable integerVariable)
						{
							var isSomethingSubtracted = false;
							var value = integerVariable.Value;
							foreach (var relationToRemove in relationsToRemove)
							{
								if (relationToRemove.IsReassigned == false) 
									continue;

								var rIntVal = relationToRemove.Value as IntegerVirtualValue;
								// Stored values that have an imprecise bound within 1 of their own
								// min or max value are not subtracted.
								if (rIntVal.GetRanges().Any(r => r.IsLowPrecise == false && BigInteger.Abs(r.Low - rIntVal.GetMinValue()) <= 1 ||
								                                 r.IsHighPrecise == false && BigInteger.Abs(r.High - rIntVal.GetMaxValue()) <= 1)) 
									continue;

								// The negation of the stored value is ANDed into the current
								// value, which subtracts it; e.g. current [0,10] minus a stored
								// [3,3] leaves 0–2 and 4–10.
								var opV = !rIntVal;
								// If the negation has no ranges, there is nothing to AND in, so
								// this relation is skipped.
								if (opV.GetRanges().Any() == false) 
									continue;

								value &= opV;
								isSomethingSubtracted = true;
							}

							if (isSomethingSubtracted)
							{
								integerVariable.Value.CopyFrom(value);
								// The subtracted result becomes an explicit contract anchored at
								// the current condition.
								integerVariable.Value.SetContract(assignChecker.ConditionNode, ContractType.Explicit);
							}
						}
						else if (variable is StringVariable stringVariable)
						{
							var isSomethingSubtracted = false;
							var value = stringVariable.Value;
							foreach (var relationToRemove in relationsToRemove)
							{
								if (relationToRemove.IsReassigned == false) 
									continue;

								var rStrVal = relationToRemove.Value as StringVirtualValue;
								// A string value with neither included nor excluded values gives
								// nothing to subtract.
								if (rStrVal.Values.Any() == false && rStrVal.ExcludedValues.Any() == false) 
									continue;

								var opV = !rStrVal;
								value &= opV;
								isSomethingSubtracted = true;
							}

							if (isSomethingSubtracted)
							{
								stringVariable.Value.CopyFrom(value);
								stringVariable.Value.SetContract(assignChecker.ConditionNode, ContractType.Explicit);
							}
						}
					}

					{
						// Drops every annotation whose originating node lies in the block of any
						// removed relation.
						var relAnnotationsToRemove = new List<IVariableAnnotation>();
						foreach (var relationToRemove in relationsToRemove)
						{
							foreach (var variableAnnotation in variable.GetValue().Annotations)
							{
								if (relationToRemove.BlockNode.Contains(variableAnnotation.OriginatingNode))
								{
									relAnnotationsToRemove.Add(variableAnnotation);
								}
							}
						}

						variable.GetValue().RemoveAnnotations(relAnnotationsToRemove);
					}
				}
				
				// All relation-origin annotations are cleared and only relationsToApply are
				// appended back.
				variable.GetValue().RemoveAnnotations(OriginType.AssignedValToConditionRelation);
				variable.GetValue().AppendAnnotations(relationsToApply);
			}
		}
		/// <summary>
		/// Both calls Peek the same stack entry, so the Pop must come last; the filter runs after
		/// the add so that it also sees the newly created relations.
		/// </summary>
		void PopConditionVariablesFromStack(VirtualValuesContainer container, VirtualValuesContainer parentContainer, SyntaxNode section)
		{
			AddAssignedValToConditionRelation(container, parentContainer);
			NotActualAssignedValToConditionRelationsFilter(parentContainer, section);
			AssignedValToConditionRelationInfo.Pop();
		}
		/// <summary>
		/// Walks a variable's relations from the latest site to the earliest and collects a list of
		/// relations to keep. A relation is kept if it is not reassigned, or it is the first kept
		/// one, or it is the first kept one inside the section. It is also kept if each
		/// already-kept relation's condition contradicts it.
		/// </summary>
		void NotActualAssignedValToConditionRelationsFilter(VirtualValuesContainer parentContainer, SyntaxNode section)
		{
			var peekObj = AssignedValToConditionRelationInfo.Peek();
			Func<IVirtualValue, bool> isEmtpyValue = AssignedValRelatedToConditionAnnotation.IsEmptyValue;
			foreach (var variable in parentContainer.AllVariables)
			{
				var relationsToRemove = new List<AssignedValRelatedToConditionAnnotation>();
				var relationAnnotations = variable.GetValue().Annotations
					.OfType<AssignedValRelatedToConditionAnnotation>()
					.OrderByDescending(r => r.Site.Span.Start);
				var localConstraints = new List<IEnumerable<IVirtualVariable>>();
				foreach (var relation in relationAnnotations)
				{
					// When the top entry creates no new relations, relations sited in this section
					// are never kept, so they are dropped if anything else is kept.
					if (peekObj.NeedToCreateNewRelations == false && section.Contains(relation.Site))
						continue;

					var isActual = false;
					// Example: after keeping a relation on x in [0,5], one on x in [10,20] is kept
					// as disjoint, while a reassigned one on x in [3,8] outside the section is
					// dropped.
					if (section.Contains(relation.Site) && !relationsToRemove.Any(r => section.Contains(r.Site)) || !relation.IsReassigned ||
					    !localConstraints.Any() ||
					    localConstraints.All(constraint =>
					    {
						    foreach (var rv1 in constraint)
						    {
							    // Pairs where the variable is absent from the relation's
							    // condition, or either side is empty, prove nothing; the lambda
							    // returns true only when some pair ANDs to empty.
							    var rv2 = AssignedValRelatedToConditionAnnotation.FindVariable(Model, relation.VariablesFromCondition, rv1);
							    if (rv2 == null)
								    continue;

							    if (isEmtpyValue(rv1.GetValue()))
								    continue;

							    if (isEmtpyValue(rv2.GetValue()))
								    continue;

							    var andOperatorValResult = rv1.GetValue().AndOperator(rv2.GetValue());

							    if (isEmtpyValue(andOperatorValResult))
							    {
								    return true;
							    }
						    }

						    return false;
					    }))
					{
						isActual = true;
					}
							

					if (!isActual) 
						continue;

					relationsToRemove.Add(relation);
					localConstraints.Add(relation.VariablesFromCondition);
				}

				// If nothing qualifies, the variable's annotations are left untouched.
				if (relationsToRemove.Count <= 0)
					continue;

				// The kept relations replace all annotations of this origin.
				variable.GetValue().RemoveAnnotations(OriginType.AssignedValToConditionRelation);
				variable.GetValue().AppendAnnotations(relationsToRemove);
			}
		}
		/// <summary>
		/// Runs only when the top stack entry asks for new relations and has condition variables;
		/// each qualifying branch variable's value is recorded on its parent counterpart.
		/// </summary>
		void AddAssignedValToConditionRelation(VirtualValuesContainer container, VirtualValuesContainer parentContainer)
		{
			var peekObj = AssignedValToConditionRelationInfo.Peek();
			if (peekObj.NeedToCreateNewRelations == false)
				return;

			if (!peekObj.ConditionVariables.Any())
				return;

			foreach (var variable in container.AllVariables)
			{
				var parentVariable = VirtualValuesUtils.FindVirtualVariable(Model, parentContainer, variable);
				// A variable needs a parent counterpart, a contract expression and a non-empty
				// value, and must not be a DummyVariable.
				if (parentVariable == null || variable.GetValue().ContractExpression == null || variable is DummyVariable || variable.GetValue().State == VirtualState.Empty)
					continue;

				// Element accesses bypass the symbol check; other nodes must resolve to a field,
				// property, parameter or local.
				if (!(variable.GetNode() is ElementAccessExpressionSyntax))
				{
					var symbol = Model.GetSymbol(variable.GetNode());
					if (symbol == null || symbol.Kind != SymbolKind.Field && symbol.Kind != SymbolKind.Property &&
					    symbol.Kind != SymbolKind.Parameter && symbol.Kind != SymbolKind.Local)
						continue;
				}
				
				// Here we are trying to filter out variables which were changed in condition.
				if (peekObj.ConditionVariables.Any(v => SyntaxNodeUtils.AreNodesTheSameVariable(Model, v.GetNode(), variable.GetNode())))
					continue;

				// A declarator is its own declaration; an expression is mapped to its declaring
				// syntax; any other node kind leaves null and passes the block check.
				SyntaxNode resolvedNode = null;
				switch (variable.GetNode())
				{
					case VariableDeclaratorSyntax node:
						resolvedNode = node;
						break;
					case ExpressionSyntax exprNode:
						resolvedNode = exprNode.GetDeclaringSyntax(Model);
						break;
				}

				// Variables declared inside the block do not exist outside it, so no relation is
				// built for them.
				if (resolvedNode != null && peekObj.BlockNode.Contains(resolvedNode))
					continue;

				// Marks the relation as reassigned when the variable appears among the block's
				// reassigned variables.
				var toReassign = VirtualValuesUtils.FindVirtualVariable(Model, peekObj.ReassignedVariables, variable) != null;
				var relation = new AssignedValRelatedToConditionAnnotation(peekObj.ConditionVariables, variable.GetValue(), peekObj.ConditionNode, peekObj.BlockNode, toReassign, variable.GetValue().ContractExpression);
				parentVariable.GetValue().AppendAnnotations(new IVariableAnnotation[] { relation });
			}
		}
		/// <summary>
		/// Splits the container by the boolean expression into true and false containers. It then
		/// links the boolean to each reference whose null state differs from its outer one,
		/// provided that reference's contract is Expression or Explicit.
		/// </summary>
		void UpdateRelationsForBooleanValue(BooleanVirtualValue value, ExpressionSyntax booleanExpression, VirtualValuesContainer container, SyntaxNode relationSite)
		{
			void ProcessConditionalContainer(VirtualValuesContainer conditionalContainer, bool conditionValue)
			{
				foreach (var referenceVariable in conditionalContainer.ReferenceVariables)
				{
					if (referenceVariable.Node is ThisExpressionSyntax)
						continue;

					var parentVariable = VirtualValuesUtils.FindVirtualVariable<ReferenceVariable>(Model, container.ReferenceVariables, referenceVariable);
					var shouldAddDependency = parentVariable != null &&
						parentVariable.Value.ValueNullState != referenceVariable.Value.ValueNullState &&
						(referenceVariable.Value.ContractType == ContractType.Expression || referenceVariable.Value.ContractType == ContractType.Explicit);

					if (shouldAddDependency)
					{
						// The link is two-way: the boolean records the dependent variable for this
						// outcome, and the outer reference records its dependency on the boolean.
						value.AppendDependentVariable(conditionValue, referenceVariable, relationSite);
						parentVariable.Value.AppendDependencyOnBool(conditionValue, referenceVariable, relationSite);
					}
				}
			}

			var evaluator = new VirtualValuesEvaluator(Model, booleanExpression, container, Walker.TimeoutAndGlobalCancellationToken);
			var (postContainer, invertedPostContainer) = evaluator.GetTrueAndFalseContainers(true);

			ProcessConditionalContainer(postContainer, true);
			ProcessConditionalContainer(invertedPostContainer, false);
		}

		/// <summary>
		/// True only when both values are non-null, their null states differ, and neither has an
		/// OwnerNotNull or Throw contract; restriction2 already includes restriction1.
		/// </summary>
		static bool IsPairAppropriateForBuildingRelation(ReferenceVirtualValue val1, ReferenceVirtualValue val2)
		{
			var restriction1 = val1 == null || val2 == null || val1.ValueNullState == val2.ValueNullState ||
				val1.ContractType == ContractType.OwnerNotNull || val1.ContractType == ContractType.Throw;
			var restriction2 = restriction1 ||
				val2.ContractType == ContractType.OwnerNotNull || val2.ContractType == ContractType.Throw;
			if (restriction1 || restriction2)
				return false;
			return true;
		}
		/// <summary>
		/// Only integer-typed operands are changed, but dependent properties are reset for every
		/// operand.
		/// </summary>
		void ProcessIncrementAndDecrementInternal(ExpressionSyntax operand, SyntaxKind kind)
		{
			var shouldExcludeCachedValue = operand.IsInsideLoop();

			var symbol = Model.GetSymbol(operand);
			var declaredType = Model.GetTypeSymbol(operand).GetSpecialType();
			var container = VirtualValuesFinder.GetVirtualValuesContainer(operand);

			/*int? a = null;
			 a++; // should not add
			 */
			if (declaredType.IsIntegerType())
			{
				var val = VirtualValuesUtils.GetOrCreateIntegerVirtualValue(Model, container, operand, Walker.TimeoutAndGlobalCancellationToken);
				if (kind == SyntaxKind.PostIncrementExpression || kind == SyntaxKind.PreIncrementExpression)
				{
					// Inside a loop, when the max bound equals the max value and the bound is not
					// too big for overflow, that constant is excluded before incrementing.
					if (shouldExcludeCachedValue && val.GetMaxBound() == val.GetMaxValue() && val.MaxBoundNotTooBigForOverflow())
					{
						val.ExcludeConstant(val.GetMaxValue(), null, ContractType.Explicit);
					}
					// The incremented value is copied into the stored value, so the container sees
					// the change directly.
					val.CopyFrom(IntegerVirtualValue.IncrementValue(val));
					val.Assigned = true;
				}
				if (kind == SyntaxKind.PostDecrementExpression || kind == SyntaxKind.PreDecrementExpression)
				{
					// This mirrors the increment case at the minimum bound.
					if (shouldExcludeCachedValue && val.GetMinBound() == val.GetMinValue() && val.MinBoundNotTooSmallForOverflow())
					{
						val.ExcludeConstant(val.GetMinValue(), null, ContractType.Explicit);
					}
					val.CopyFrom(IntegerVirtualValue.DecrementValue(val));
					val.Assigned = true;
				}
			}
			VirtualValuesUtils.ResetDependentProperties(Model, operand, container);
		}
		void ProcessIncrementAndDecrement(ExpressionSyntax expression)
		{
			// NOTE: This method is used in ExpressionStatement visitor.
			// We want to process expressions x++ and ++x.
			// x++; => x = x + 1;, ++x; => x = x + 1;.
			var preIncrements = expression.DescendantNodesAndSelf().OfType<PrefixUnaryExpressionSyntax>();
			// Postfix nodes include kinds such as x!, which the kind check below filters out.
			var postIncrements = expression.DescendantNodesAndSelf().OfType<PostfixUnaryExpressionSyntax>();

			foreach (var node in preIncrements)
			{
				if (node.Kind() == SyntaxKind.PreIncrementExpression || node.Kind() == SyntaxKind.PreDecrementExpression)
					ProcessIncrementAndDecrementInternal(node.Operand, node.Kind());
			}

			foreach (var node in postIncrements)
			{
				if (node.Kind() == SyntaxKind.PostIncrementExpression || node.Kind() == SyntaxKind.PostDecrementExpression)
					ProcessIncrementAndDecrementInternal(node.Operand, node.Kind());
			}
		}

		/*
		 * int i = 0;
		 * while (i < 1000000) i++; 
		 * here, when visiting i++, the right value from the container is <0, 999999>. and after processing we will get 1000000 after first iteration. 
		 * first 100000 iterations will be wasted for nothing, as result new value will not be changed. After 100000 iterations our loop
		 * will be processed and we will find <1000000, 1000000> value which will fully satisfy us as it cannot be changed furthermore.
		 * So we need to introduce some new logic under, which will avoid wasting of loop processing.
		 *
		 * int i = 0;
		 * while (i < 1000000) i += 1; 
		 * This loop will have same problem. We will have 1000000 iterations instead of 2, because final result will not be changed.
		 *
		 * We have two special cases, which we need to handle: i++; i+= 1;
		 * This method will not add anything to loops with some other operations like i += 3;, i *= 2, etc. Such loops will be handled normally.
		 */
		public void AfterProcessPrefixUnaryExpressionSyntax(PrefixUnaryExpressionSyntax node)
		{
			var container = new VirtualValuesFinder(Model, VisitInfoContainer, Walker.TimeoutAndGlobalCancellationToken)
				.GetVirtualValuesContainer(node.Operand);

			// The loop path applies only to pre-increment and pre-decrement, and only in the loop
			// evaluator or in a loop that ShouldOptimizeLoopEvaluation accepts.
			if ((node.Kind() == SyntaxKind.PreIncrementExpression || node.Kind() == SyntaxKind.PreDecrementExpression) &&
			    (Walker is LoopVirtualValuesEvaluator ||
			    node.IsInsideLoop(out var hostingLoopNode) && VirtualValuesUtils.ShouldOptimizeLoopEvaluation(hostingLoopNode)))
			{
				ProcessIncrementAndDecrementForLoop(node.Operand, node.Kind(), container);
			}

			CommonLogicOfProcessIncrementAndDecrement(node.Operand, container);
		}
		public void AfterProcessPostfixUnaryExpressionSyntax(PostfixUnaryExpressionSyntax node)
		{
			var container = new VirtualValuesFinder(Model, VisitInfoContainer, Walker.TimeoutAndGlobalCancellationToken)
				.GetVirtualValuesContainer(node.Operand);

			// There is no kind check here; ProcessIncrementAndDecrementForLoop filters kinds
			// itself, so a node such as x! only resets dependent properties.
			if (Walker is LoopVirtualValuesEvaluator ||
			    node.IsInsideLoop(out var hostingLoopNode) && VirtualValuesUtils.ShouldOptimizeLoopEvaluation(hostingLoopNode))
			{
				ProcessIncrementAndDecrementForLoop(node.Operand, node.Kind(), container);
			}
			CommonLogicOfProcessIncrementAndDecrement(node.Operand, container);
		}

		/// <summary>
		/// Acts only when the operand's parent is an increment or decrement, which excludes, e.g.,
		/// -x or !x; the value's Value-origin annotations then point at the operand.
		/// </summary>
		void CommonLogicOfProcessIncrementAndDecrement(ExpressionSyntax operand, VirtualValuesContainer container)
		{
			/*int? a = null;
			int? b = null;
			a = b++;
			a and be must have [0,1]*/
			if (!operand.Parent.IsKindEqual(SyntaxKind.PreIncrementExpression, SyntaxKind.PreDecrementExpression,
				    SyntaxKind.PostIncrementExpression, SyntaxKind.PostDecrementExpression))
			{
				return;
			}

			var variable = VirtualValuesUtils.FindVirtualVariable<IntegerVariable>(Model, container.IntegerVariables, operand);
			if (variable != null)
			{
				variable.Value.RemoveAnnotations(OriginType.Value);
				variable.Value.AppendOrigin(operand, OriginType.Value);
			}
		}

		void ProcessIncrementAndDecrementForLoop(ExpressionSyntax operand, SyntaxKind kind, VirtualValuesContainer container)
		{
			// Outside the loop evaluator the value is kept as is before widening; inside it, one
			// is added or subtracted first. For example, [0,999999] becomes [1,1000000] before
			// ExpandToMaxValue.
			var shouldProcessWithBounds = !(Walker is LoopVirtualValuesEvaluator);
			var symbol = Model.GetSymbol(operand);

			var declaredType = Model.GetTypeSymbol(operand).GetSpecialType();
			if (declaredType.IsIntegerType())
			{
				// A constant 1 of the operand's own type, used for the loop evaluator's addition
				// and subtraction.
				var oneVal = new IntegerVirtualValue(declaredType);
				oneVal.SetConstant(BigInteger.One, null, ContractType.Explicit);
				var val = VirtualValuesUtils.GetIntegerVirtualValue(Model, container, operand, false, Walker.TimeoutAndGlobalCancellationToken);

				if (kind == SyntaxKind.PostIncrementExpression || kind == SyntaxKind.PreIncrementExpression)
				{
					// The type's top constant is excluded first when the max bound equals the max
					// value, as in the non-loop path.
					if (val.MaxBoundNotTooBigForOverflow() && val.GetMaxBound() == val.GetMaxValue())
					{
						val.ExcludeConstant(val.GetMaxValue(), null, ContractType.Explicit);
					}
					
					val.CopyFrom(shouldProcessWithBounds? val : val + oneVal);
					// Widening lets a single visit stand for any number of iterations, as the
					// comment above describes.
					val.ExpandToMaxValue();
					val.Assigned = true;
				}

				if (kind == SyntaxKind.PostDecrementExpression || kind == SyntaxKind.PreDecrementExpression)
				{
					if (val.MinBoundNotTooSmallForOverflow() && val.GetMinBound() == val.GetMinValue())
					{
						val.ExcludeConstant(val.GetMinValue(), null, ContractType.Explicit);
					}
					
					val.CopyFrom(shouldProcessWithBounds? val : val - oneVal);
					// This mirrors the increment case toward the minimum.
					val.ExpandToMinValue();
					val.Assigned = true;
				}
			}

			VirtualValuesUtils.ResetDependentProperties(Model, operand, container);
		}

		/// <summary>
		/// Assignment statements are skipped; statements such as i++; or Foo(i++) are scanned for
		/// increments and decrements.
		/// </summary>
		public void AfterProcessExpressionStatement(ExpressionStatementSyntax expressionStatement)
		{
			if (expressionStatement.Expression is AssignmentExpressionSyntax)
				return;

			ProcessIncrementAndDecrement(expressionStatement.Expression);
		}
		/// <summary>
		/// A bare rethrow has no expression and is ignored; otherwise the thrown expression is
		/// flagged with a PotentialNullThrow event.
		/// </summary>
		internal void AfterProcessThrowStatement(ThrowStatementSyntax throwStatement)
		{
			if (throwStatement.Expression == null)
				return;

			var container = VirtualValuesFinder.GetVirtualValuesContainer(throwStatement);
			SetAnnotationForPotentialNull(throwStatement.Expression, container, UtilizationEventType.PotentialNullThrow);
		}
	}
}
