/*
 * Evaluates a loop body as a block over a private clone of the values in force at loop entry, and
 * keeps the uncloned container for comparison. The constructor strips condition-relation
 * annotations from the clone and installs it as the first visit container. It then builds a
 * VirtualValuesProcessor and hands it the left sides of plain assignments in the body, plus the
 * break and continue lists. After Evaluate walks the body, the loop, break and continue containers
 * are cleaned again, and each variable's Value-origin annotations are reset to those of its
 * counterpart at loop entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis;
using System.Threading;
using BelraVex.ObmeRix.Analyzer.Core;
using Microsoft.CodeAnalysis.CSharp;
using BelraVex.ObmeRix.Analyzer.Core.Utils;

namespace BelraVex.ObmeRix.Core.VirtualValues
{
	public class LoopVirtualValuesEvaluator : BlockVirtualValuesEvaluator
	{
		private readonly VirtualValuesContainer _originLoopContainer;

		public List<VirtualValuesContainer> BreakContainers { get; } = new List<VirtualValuesContainer>(2);
		public List<VirtualValuesContainer> ContinueContainers { get; } = new List<VirtualValuesContainer>(2);
		public VirtualValuesContainer LoopContainer { get; private set; }
		public StatementSyntax LoopBody { get; }
		
		/// <summary>
		/// This constructor leaves LoopContainer and LoopBody unset; ProcessSpecificAnnotations
		/// returns early on a null container.
		/// </summary>
		protected LoopVirtualValuesEvaluator(SemanticModelAdapter model, CancellationToken cancellationToken)
			: base(model, cancellationToken)
		{
		}

		public LoopVirtualValuesEvaluator(SemanticModelAdapter model, StatementSyntax loopStatement, StatementSyntax loopBody, 
			VirtualValuesContainer loopContainer, CancellationToken cancellationToken, 
			List<StatementSyntax> processedLoopStatements = null, bool preserveAssignments = false, bool resetAssignedVariables = true)
			: base(model, loopStatement, cancellationToken)
		{
			// Working on a clone leaves the caller's container, kept in _originLoopContainer,
			// unchanged by the walk.
			LoopContainer = loopContainer.Clone(preserveAssignments);
			_originLoopContainer = loopContainer;
			// Passing false removes the relation annotations without replacing Value annotations
			// from _originLoopContainer.
			ProcessSpecificAnnotations(LoopContainer, false);
			VisitInfoContainer.First().VirtualValues = LoopContainer;
			LoopBody = loopBody;

			// Only SimpleAssignmentExpression (plain =) is collected, at any nesting depth in the
			// body; compound forms such as += are not. With resetAssignedVariables false, the
			// processor receives an empty list.
			var assignedNodes = resetAssignedVariables
				? loopBody.DescendantNodesAndSelf().Where(item => item.Kind() == SyntaxKind.SimpleAssignmentExpression).OfType<AssignmentExpressionSyntax>().Select(item => item.Left).ToList()
				: new List<ExpressionSyntax>();
			VirtualValuesProcessor = new VirtualValuesProcessor(model, this.VisitInfoContainer, true, this, assignedNodes,
				BreakContainers, ContinueContainers, processedLoopStatements);
		}
		

		public override void Evaluate(SyntaxNode node)
		{
			base.Evaluate(node);
			// Cleaning runs after the walk, so relation annotations present once the body has been
			// processed are removed.
			ProcessSpecificAnnotations(LoopContainer);
			foreach (var breakContainer in BreakContainers)
			{
				ProcessSpecificAnnotations(breakContainer);
			}

			foreach (var continueContainer in ContinueContainers)
			{
				ProcessSpecificAnnotations(continueContainer);
			}
		}

		private void ProcessSpecificAnnotations(VirtualValuesContainer container, bool needRollbackSpecAnnotations = true)
		{
			if (container == null)
			{
				return;
			}

			foreach (var containerAllVariable in container.AllVariables)
			{
				RemoveSpecificAnnotations(containerAllVariable);
				if (needRollbackSpecAnnotations)
				{
					RollbackSpecificAnnotations(containerAllVariable);
				}
			}
		}

		private void RemoveSpecificAnnotations(IVirtualVariable variable)
		{
			// IntegersRelation annotations are dropped only from IntegerVariable instances;
			// AssignedValToConditionRelation is dropped from every variable.
			variable.GetValue().RemoveAnnotations<OriginType>(OriginType.AssignedValToConditionRelation);

			if (variable is IntegerVariable)
			{
				variable.GetValue().RemoveAnnotations<OriginType>(OriginType.IntegersRelation);
			}
		}

		private void RollbackSpecificAnnotations(IVirtualVariable currentVariable)
		{
			// Variables with no counterpart in the loop-entry container, for example ones declared
			// inside the body, keep their current Value annotations.
			var originVariable = VirtualValuesUtils.FindVirtualVariable(Model, _originLoopContainer, currentVariable);
			if (originVariable == null)
			{
				return;
			}

			currentVariable.GetValue().RemoveAnnotations<OriginType>(OriginType.Value);
			currentVariable.GetValue().AppendAnnotations(originVariable.GetValue().FindAnnotations(OriginType.Value));
		}

		/// <summary>
		/// An empty override, so the base hook does nothing after expression statements inside the
		/// loop.
		/// </summary>
		protected override void AfterProcessExpressionStatement(ExpressionStatementSyntax node)
		{
		}
	}
}
