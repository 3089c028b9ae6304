/*
 * Works out the tracked value state after while and do-while loops, and handles using, lock,
 * await, label, unsafe, yield return and invocation nodes. BeforeProcessDoWhile pushes fresh break
 * and continue lists and calls OnEnteringCycle. Each loop's After hook pops those lists, or uses
 * empty ones if the stacks are empty, and calls OnExitingCycle, so Before and After calls must
 * stay paired. To get the state after a loop, the After hook merges the condition's false branch
 * with every break state and writes the result into the statement's container. It then resets
 * contracts and bool relations that the loop ties to its variables. Using hooks reset variables
 * changed by the resource before the body and mark resource values as potentially disposed after
 * it.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Core.Utils;

namespace BelraVex.ObmeRix.Core.VirtualValues;

public partial class VirtualValuesProcessor
{
	/// <summary>
	/// Builds falseBranchContainer, the state on leaving the loop, from three sources: the
	/// condition being false at the end of the body, at entry (whileContainer) and after each
	/// continue. It adds every break state, then copies the result into the container that the
	/// finder holds for the statement.
	/// </summary>
	public void AfterProcessWhile(WhileStatementSyntax whileStatement, VirtualValuesContainer whileContainer)
	{
		// Only a walker that is not a LoopVirtualValuesEvaluator takes the body out of
		// ProcessedLoopStatements; a loop evaluator leaves that set as it is.
		if (Walker is not LoopVirtualValuesEvaluator)
		{
			if(ProcessedLoopStatements.Contains(whileStatement.Statement))
			{
				ProcessedLoopStatements.Remove(whileStatement.Statement);
			}
		}
		// Pops the lists gathered for this loop. An empty stack yields empty lists, so the merge
		// loops below do nothing.
		var breakContainers = BreakContainers.Count > 0 ? BreakContainers.Pop() : new List<VirtualValuesContainer>();
		var continueContainers = ContinueContainers.Count > 0 ? ContinueContainers.Pop() : new List<VirtualValuesContainer>();

		//Бесконечный цикл по условию
		var container = VirtualValuesFinder.GetVirtualValuesContainer(whileStatement);
		var conditionValue = Model.GetConstantValue(whileStatement.Condition);
		// Only a compile-time constant true, such as `while (true)`, counts as infinite; a
		// variable known to be true does not.
		var infiniteLoop = conditionValue.HasValue && conditionValue.Value is true;
		VirtualValuesContainer falseBranchContainer = null;
		if(!infiniteLoop)
		{
			var booleanEvaluator = new BooleanVirtualValuesEvaluator(Model, whileStatement.Condition, container, false, false,
				Walker.TimeoutAndGlobalCancellationToken);
			var value = booleanEvaluator.Evaluate();
			// If the condition is certainly true at the end of the body, the loop cannot exit
			// there, so the false state starts empty. A false or unknown result takes the
			// evaluator's false branch instead.
			if(value == true)
			{
				falseBranchContainer = new VirtualValuesContainer();
			}
			else
			{
				var virtualValuesEvaluator = new VirtualValuesEvaluator(Model, whileStatement.Condition, container, Walker.TimeoutAndGlobalCancellationToken);
				falseBranchContainer = virtualValuesEvaluator.GetFalseContainer();
			}

			//[s_Vb2Cs_T1005.cs]
			//Сценарии:
			//1) выполняемая часть цикла содержит конструкции if/switch/условный оператор которые закрывают доступ к условным переменным,
			//или что-то изменяют
			//либо
			//2) имеет место дополнительная проверка в конце цикла или сразу после него
			var virtualValuesEvaluatorInitCondition = new VirtualValuesEvaluator(Model, whileStatement.Condition, whileContainer, Walker.TimeoutAndGlobalCancellationToken);
			var initConditionFalseContainer = virtualValuesEvaluatorInitCondition.GetFalseContainer();
			// The loop can also be skipped entirely when the condition is false at entry. The
			// fourth flag is false only when the end-of-body condition was certainly true.
			VirtualValuesUtils.MergeVirtualValuesContainers(Model, initConditionFalseContainer, falseBranchContainer, value != true, true, true, false);
			// A continue jumps to the condition check, so the state after each continue also exits
			// the loop when the condition is false there.
			foreach(var continueContainer in continueContainers)
			{
				var virtualValuesEvaluatorContinue = new VirtualValuesEvaluator(Model, whileStatement.Condition, continueContainer,
					Walker.TimeoutAndGlobalCancellationToken);
				var continueFalseContainer = virtualValuesEvaluatorContinue.GetFalseContainer();
				VirtualValuesUtils.MergeVirtualValuesContainers(Model, continueFalseContainer, falseBranchContainer, value != true, true, true, false);
			}
		}
		else
		{
			// Without a condition exit, only break states can feed the post-loop state.
			falseBranchContainer = new VirtualValuesContainer();
		}

		foreach(var breakContainer in breakContainers)
		{
			// For an infinite loop the fourth flag is false, matching the do-while case.
			VirtualValuesUtils.MergeVirtualValuesContainers(Model, breakContainer, falseBranchContainer, !infiniteLoop, true, true, false);
		}

		PopConditionVariablesFromStack(falseBranchContainer, falseBranchContainer, whileStatement);
		// Snapshot taken before the copy below overwrites container, so that the pre-loop state is
		// still available for CopyAssignedContainersAfterLoop.
		var containerClone = container.Clone();
		VirtualValuesUtils.CopyVirtualValuesContainers(Model, falseBranchContainer, container, false);
		VirtualValuesUtils.CopyAssignedContainersAfterLoop(Model, containerClone, container);
		VirtualValuesUtils.CopyAssignedContainersAfterLoop(Model, whileContainer, container);
		foreach(var virtualValuesContainer in continueContainers)
		{
			VirtualValuesUtils.CopyAssignedContainersAfterLoop(Model, virtualValuesContainer, container, true);
		}
		foreach(var virtualValuesContainer in breakContainers)
		{
			VirtualValuesUtils.CopyAssignedContainersAfterLoop(Model, virtualValuesContainer, container, true);
		}

		// Values whose contract expression lies inside the loop condition are flagged as assigned,
		// because the loop may have evaluated that condition any number of times.
		foreach(var virtualVariable in container)
		{
			var value = virtualVariable.GetValue();
			if(whileStatement.Condition.Contains(value.ContractExpression))
			{
				value.Assigned = true;
			}
		}
		VirtualValuesUtils.ResetContractsAfterLoop(container.AllVariables, whileStatement.Condition);
		ResetVariablesWithRelationsAfterLoop(whileStatement, container, this.Model);
		// Pairs with OnEnteringCycle; a missing Before call leaves the frequency calculator
		// unbalanced.
		EventFrequencyCalculators.Peek().OnExitingCycle();
	}

	/// <summary>
	/// Pushes this loop's break and continue lists and returns, through doWhileContainer, a clone
	/// that the body will change. The clone is narrowed by the condition's true branch, evaluated
	/// on the state that GetDoWhileContainer builds.
	/// </summary>
	public void BeforeProcessDoWhile(DoStatementSyntax doWhileStatement, out VirtualValuesContainer doWhileContainer)
	{
		BreakContainers.Push(new List<VirtualValuesContainer>());

		ContinueContainers.Push(new List<VirtualValuesContainer>());

		var virtualValuesContainerDoWhile = VirtualValuesFinder.GetVirtualValuesContainer(doWhileStatement);

		// The clone lets doWhileContainer evolve apart from the finder's container, which
		// AfterProcessDoWhile overwrites later.
		doWhileContainer = virtualValuesContainerDoWhile.Clone();
		var doWhileBeforeFirstExecutionContainer =
			VirtualValuesUtils.GetDoWhileContainer(Model, doWhileStatement, virtualValuesContainerDoWhile, Walker.TimeoutAndGlobalCancellationToken, ProcessedLoopStatements, Walker is LoopVirtualValuesEvaluator);

		var virtualValuesEvaluator = new VirtualValuesEvaluator(Model, doWhileStatement.Condition, doWhileBeforeFirstExecutionContainer, Walker.TimeoutAndGlobalCancellationToken);
		var trueContainer = virtualValuesEvaluator.GetTrueContainer(true);
		VirtualValuesUtils.MergeVirtualValuesContainers(Model, trueContainer, doWhileContainer, true, true, true);
		EventFrequencyCalculators.Peek().OnEnteringCycle();
	}

	/// <summary>
	/// Like AfterProcessWhile, but without the entry-state check: the body of a do-while runs
	/// before the condition is first tested. All merges use a false fourth flag, and no
	/// condition-contract assigned marking is done.
	/// </summary>
	public void AfterProcessDoWhile(DoStatementSyntax doWhileStatement, VirtualValuesContainer doWhileContainer)
	{
		if (Walker is not LoopVirtualValuesEvaluator)
		{
			if(ProcessedLoopStatements.Contains(doWhileStatement.Statement))
			{
				ProcessedLoopStatements.Remove(doWhileStatement.Statement);
			}
		}
		var breakContainers = BreakContainers.Count > 0 ? BreakContainers.Pop() : new List<VirtualValuesContainer>();
		var continueContainers = ContinueContainers.Count > 0 ? ContinueContainers.Pop() : new List<VirtualValuesContainer>();

		var container = VirtualValuesFinder.GetVirtualValuesContainer(doWhileStatement);
		var conditionValue = Model.GetConstantValue(doWhileStatement.Condition);
		var infiniteLoop = conditionValue.HasValue && conditionValue.Value is true;
		VirtualValuesContainer falseBranchContainer = null;
		if(!infiniteLoop)
		{
			var virtualValuesEvaluator = new VirtualValuesEvaluator(Model, doWhileStatement.Condition, doWhileContainer, Walker.TimeoutAndGlobalCancellationToken);
			falseBranchContainer = virtualValuesEvaluator.GetFalseContainer();
			foreach(var continueContainer in continueContainers)
			{
				var virtualValuesEvaluatorContinue = new VirtualValuesEvaluator(Model, doWhileStatement.Condition, continueContainer, Walker.TimeoutAndGlobalCancellationToken);
				var continueFalseContainer = virtualValuesEvaluatorContinue.GetFalseContainer();
				VirtualValuesUtils.MergeVirtualValuesContainers(Model, continueFalseContainer, falseBranchContainer, false, true, true, false);
			}
		}
		else
		{
			falseBranchContainer = new VirtualValuesContainer();
		}
		foreach(var breakContainer in breakContainers)
		{
			VirtualValuesUtils.MergeVirtualValuesContainers(Model, breakContainer, falseBranchContainer, false, true, true, false);
		}
		// Snapshot of the pre-copy state, used in the same way as in the while case.
		var containerClone = container.Clone();
		VirtualValuesUtils.CopyVirtualValuesContainers(Model, falseBranchContainer, container, false);
		VirtualValuesUtils.CopyAssignedContainersAfterLoop(Model, containerClone, container);
		VirtualValuesUtils.CopyAssignedContainersAfterLoop(Model, doWhileContainer, container);
		foreach(var continueContainer in continueContainers)
		{
			VirtualValuesUtils.CopyAssignedContainersAfterLoop(Model, continueContainer, container, true);
		}
		foreach(var breakContainer in breakContainers)
		{
			VirtualValuesUtils.CopyAssignedContainersAfterLoop(Model, breakContainer, container, true);
		}

		VirtualValuesUtils.ResetContractsAfterLoop(container.AllVariables, doWhileStatement.Condition);
		ResetVariablesWithRelationsAfterLoop(doWhileStatement, container, this.Model);
		EventFrequencyCalculators.Peek().OnExitingCycle();
	}

	/// <summary>
	/// Before the body runs, variables that a declarator initializer or the resource expression may
	/// change are reset. Both the declaration and the expression forms are handled independently.
	/// </summary>
	public void BeforeProcessUsing(UsingStatementSyntax usingStatement)
	{
		var container = VirtualValuesFinder.GetVirtualValuesContainer(usingStatement);

		if (usingStatement.Declaration != null)
		{
			foreach (var variable in usingStatement.Declaration.Variables)
			{
				var initializer = variable.Initializer;
				if(initializer != null)
				{
					VirtualValuesUtils.ResetChangedVariables(Model, initializer.Value, container, true, true);
				}
			}
		}

		if(usingStatement.Expression != null)
		{
			VirtualValuesUtils.ResetChangedVariables(Model,  usingStatement.Expression, container, true, true);
		}
	}

	/// <summary>
	/// Declaration form: each reference variable with a Value-origin annotation whose site is one
	/// of the declarators gets one PotentiallyDisposed event; found stops both inner loops after
	/// the first match. Expression form: an assignment is split, so for `using (x = new R())` the
	/// variable x gets an event, and so does any reference variable whose origin site is the `new
	/// R()` node. A non-assignment expression serves as both sides.
	/// </summary>
	void SetPotentiallyDisposedAnnotation(UsingStatementSyntax usingStatement, VirtualValuesContainer parentContainer)
	{
		var refVirtualValues = parentContainer.ReferenceVariables;
		if (usingStatement.Declaration?.Variables is { } vars)
		{
			foreach (var vv in refVirtualValues)
			{
				var found = false;
				foreach (var originAnno in vv.Value.FindAnnotations(OriginType.Value))
				{
					foreach (var variable in vars)
					{
						if (originAnno.Site == variable)
						{
							vv.Value.AppendUtilizationEvent(vv.Node, UtilizationEventType.PotentiallyDisposed, usingStatement, vv.Value.Clone());
							found = true;
							break;
						}
					}
					if (found)
					{
						break;
					}
				}
			}
		}
		else if (usingStatement.Expression is { } expression)
		{
			var expressionLeft = expression;
			var expressionRight = expression;
			switch (expression)
			{
				case AssignmentExpressionSyntax assignmentExpression:
					expressionLeft = assignmentExpression.Left;
					expressionRight = assignmentExpression.Right;
					break;
			}
			if (expressionLeft is null)
			{
				return;
			}
			var virtualValue = VirtualValuesUtils.FindVirtualVariable<ReferenceVariable>(Model, parentContainer.ReferenceVariables, expressionLeft);
			virtualValue?.Value.AppendUtilizationEvent(expressionLeft, UtilizationEventType.PotentiallyDisposed, usingStatement, virtualValue.Value.Clone());
			foreach(var virtualValue2 in refVirtualValues)
			{			
				foreach(var originAnnotation in virtualValue2.Value.FindAnnotations(OriginType.Value))
				{
					if(originAnnotation.Site == expressionRight)
					{
						virtualValue2.Value.AppendUtilizationEvent(virtualValue2.Node, UtilizationEventType.PotentiallyDisposed, usingStatement, virtualValue2.Value.Clone());
						break;
					}
				}
			}
		}
	}

	/// <summary>
	/// Runs after the body, so the disposal events follow every use inside the using block.
	/// </summary>
	public void AfterProcessUsing(UsingStatementSyntax usingStatement)
	{
		var container = VirtualValuesFinder.GetVirtualValuesContainer(usingStatement);

		SetPotentiallyDisposedAnnotation(usingStatement, container);
	}

	/// <summary>
	/// For each bool variable that is neither read nor written in the loop body (a null analysis
	/// result counts as not used), relations sited inside the loop are visited. A reference
	/// variable that carries one of those relations as a BoolToVariableRelation annotation is reset
	/// to default, since the link can no longer be trusted after the loop.
	/// </summary>
	void ResetVariablesWithRelationsAfterLoop(SyntaxNode cycleNode, VirtualValuesContainer container, SemanticModelAdapter model)
	{
		foreach(var boolVirtualVariable in container.BooleanVariables)
		{
			if(!(SyntaxNodeUtils.AnalyzeUsageValueInBlock(model, boolVirtualVariable.Node, cycleNode, out var _, SyntaxNodeUtils.UsageAnalysisOptions.ReadWriteValue) ?? false))
			{
				// ToArray gives a snapshot, so resets run during the loop cannot alter the
				// sequence being enumerated.
				foreach(var relation in boolVirtualVariable.Value.GetRelations().ToArray())
				{
					if(cycleNode.Contains(relation.Site))
					{
						if((VirtualValuesUtils.FindVirtualVariable<IVirtualVariable>(model, container.ReferenceVariables, relation.DependentVariable) is ReferenceVariable referenceVariable)
							&& referenceVariable.Value.FindAnnotations(OriginType.BoolToVariableRelation).Contains(relation))
						{
							referenceVariable.Value.ResetToDefault(true, true, true, true);
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Resets a variable when it has no symbol, when it is a field or property, or when it is a
	/// ref, out or in parameter. A plain local keeps its value, though a MemberContainingValue
	/// still has its member values cleared whenever a symbol is found.
	/// </summary>
	void ResetFieldsAndProperties(SyntaxNode node)
	{
		foreach(var virtualVariable in VirtualValuesFinder.GetVirtualValuesContainer(node))
		{
			var varDeclarator = virtualVariable.GetNode();
			var symbol = Model.GetSymbol(varDeclarator);
			if(symbol is null)
			{
				virtualVariable.GetValue().ResetToDefault();
			}
			else
			{
				if(symbol.Kind is SymbolKind.Field or SymbolKind.Property)
				{
					virtualVariable.GetValue().ResetToDefault();
				}
				if(symbol.Kind == SymbolKind.Parameter)
				{
					if(symbol is IParameterSymbol parameterSymbol && parameterSymbol.RefKind != RefKind.None)
					{
						virtualVariable.GetValue().ResetToDefault();
					}
				}
				if(virtualVariable.GetValue() is MemberContainingValue memberContainingValue)
				{
					memberContainingValue.ResetMemberValues();
				}
			}
		}
	}

	public void ProcessLock(LockStatementSyntax lockStatement)
	{
		ResetFieldsAndProperties(lockStatement);
	}

	/// <summary>
	/// Resets shared state first, then strips parentheses, casts and as. The null check then looks
	/// at the awaited operand itself, so `await (Task)t` checks t.
	/// </summary>
	public void ProcessAwait(AwaitExpressionSyntax awaitExpression)
	{
		ResetFieldsAndProperties(awaitExpression);
		var awaitedExpression = awaitExpression.Expression.SkipParenthesizeCastAndAs();
		var container = VirtualValuesFinder.GetVirtualValuesContainer(awaitedExpression);
		SetAnnotationForPotentialNull(awaitedExpression, container, UtilizationEventType.AwaitedOnNullOrPotentialNull);
	}

	/// <summary>
	/// Every tracked value is reset at a label.
	/// </summary>
	public void ProcessLabel(LabeledStatementSyntax label)
	{
		var container = VirtualValuesFinder.GetVirtualValuesContainer(label);
		container.ResetToDefault();
	}

	/// <summary>
	/// Every tracked value is reset at an unsafe block.
	/// </summary>
	public void ProcessUnsafe(UnsafeStatementSyntax unsafeStatement)
	{
		var container = VirtualValuesFinder.GetVirtualValuesContainer(unsafeStatement);
		container.ResetToDefault();
	}

	public void AfterProcessYieldStatement(YieldStatementSyntax yieldStatement)
	{
		// Only yield return resets outer-scope variables; yield break is ignored.
		if(yieldStatement.Kind() == SyntaxKind.YieldReturnStatement)
		{
			var virtualValuesContainer = VirtualValuesFinder.GetVirtualValuesContainer(yieldStatement);
			VirtualValuesUtils.ResetOuterScopeVariablesForYield(Model, virtualValuesContainer);
		}
	}
	
	
	/// <summary>
	/// Marks debug invocations as rarely executed code and strips lazy LINQ annotations from the
	/// arguments. It returns a tuple of two nulls.
	/// </summary>
	internal System.Tuple<VirtualValuesContainer, List<VirtualValuesContainer>> BeforeProcessInvocation(InvocationExpressionSyntax node)
	{
		if (Utils.CodeFrequencyUtils.IsDebugInvocation(this.Model, node))
		{
			_contextManager.AddNodeContext(node, StaticContext.RarelyExecutedCode);
		}
		
		var container = this.VirtualValuesFinder.GetVirtualValuesContainer(node);
		if(node.ArgumentList is not null)
			RemoveLazyLinqAnnotationFromArguments(container, node.ArgumentList.Arguments);
		
		return System.Tuple.Create((VirtualValuesContainer) null, (List<VirtualValuesContainer>) null);
	}
}
