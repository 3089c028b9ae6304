/*
 * Reports an if statement that begins on the same line as the closing brace of the if statement
 * just before it in the same block or switch section, when at least one of the two has an else
 * branch. VisitIfStatement passes each if node to ApplyRuleV3018, which finds the preceding
 * sibling, walks its else-if chain to the last branch and checks where that branch's brace sits.
 * CheckConditions evaluates both conditions as virtual values over the enclosing block and,
 * together with AnalyzeUsageBetweenWithInfoDeclaration, can silence the rule when the conditions'
 * true branches do not overlap. An earlier branch ending in return, or holding goto, continue or
 * break, is also left alone.
 */
#nullable disable

using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.Core.VirtualValues;
using EvbenorReportsLibrary.AnalyzerReport.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using static BelraVex.ObmeRix.Analyzer.Core.Utils.SyntaxNodeExtensions;
using static BelraVex.ObmeRix.Analyzer.Core.Utils.SyntaxNodeUtils;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
	public class V3018CSharpRule : ISingleErrorCodeRule, IVisitIfStatementRule
	{
		public const string errorCode = "V3018";

		private const uint defaultLevel = 2;

		private uint level = defaultLevel;

		public AnalyzerType AnalyzerType => AnalyzerType.CSharp;

		public string ErrorCode => errorCode;

		public uint Level => level;
		public uint CWEId => 670;

		public void VisitIfStatement(SemanticModelAdapter model, VisitInfo visitInfo, IfStatementSyntax node, AnalysisResults results)
		{
			if (ApplyRuleV3018(node, model, visitInfo))
				results.AppendError(this, node, AnalyzerResources.V3018Message, "");
		}

		private bool ApplyRuleV3018(IfStatementSyntax node, SemanticModelAdapter model, VisitInfo visitInfo)
		{
			// Only an if with a Block or SwitchSection ancestor is checked, and that container's
			// statement list supplies the preceding sibling.
			if (node.UpToKind(SyntaxKind.Block, SyntaxKind.SwitchSection) is not SyntaxNode parentNode)
				return false;

			SyntaxList<StatementSyntax> statements;
			if (parentNode.IsKind(SyntaxKind.Block))
			{
				statements = (parentNode as BlockSyntax).Statements;
			}
			else if (parentNode.IsKind(SyntaxKind.SwitchSection))
			{
				statements = (parentNode as SwitchSectionSyntax).Statements;
			}
			else
				return false;

			var nodeIndex = statements.IndexOf(node);
			// Index 0 means the if is the first statement, and -1 means it is not a direct member
			// of that list, so neither case has a previous statement to pair with.
			if (nodeIndex <= 0) return false;
			var prevSibling = statements.ElementAt(nodeIndex - 1);

			// The previous statement is followed through labels, loops and if bodies to its
			// innermost statement, whose parent must be an if; for `for (...) if (a) { }` this
			// yields the inner if. An earlier if that starts on the same line as the second one is
			// skipped.
			if (DescendToLowerNode(prevSibling)?.Parent is not IfStatementSyntax firstStatement ||
				firstStatement.GetLineNumber() == node.GetLineNumber())
				return false;

			// When the conditions are judged unable to hold together and
			// AnalyzeUsageBetweenWithInfoDeclaration also returns true, the pair is not reported.
			if (CheckConditions(parentNode, firstStatement, node, model, visitInfo) &&
				AnalyzeUsageBetweenWithInfoDeclaration(model, firstStatement, node))
				return false;

			// Without an else on either statement the pair is skipped.
			if (firstStatement.Else == null && node.Else == null)
				return false;

			// Move to the last branch of the else-if chain, whose closing brace is the one that
			// can precede the second if.
			while (firstStatement.Else != null && firstStatement.Else.Statement.IsKind(SyntaxKind.IfStatement))
			{
				firstStatement = (IfStatementSyntax)firstStatement.Else.Statement;
			}

			// That branch's body must be a block whose closing brace shares a line with the second
			// if, as in `} if (b)`; a body without braces, or a line break after the brace, ends
			// the check.
			if ((DescendToLowerNode(firstStatement)?.Parent as IfStatementSyntax)?.Statement is not BlockSyntax block
				|| block.CloseBraceToken.GetLineNumber() != node.GetLineNumber())
			{
				return false;
			}

			// Only top-level statements of the block are inspected: a final return, or any goto,
			// continue or break, stops the report.
			if (block.Statements.Count > 0
				&& (block.Statements.Last().IsKind(SyntaxKind.ReturnStatement)
				|| block.Statements.Any(x => x.IsKind(SyntaxKind.GotoStatement) ||
					x.IsKind(SyntaxKind.ContinueStatement) ||
					x.IsKind(SyntaxKind.BreakStatement)
				)))
				return false;

			return true;
		}

		/// <summary>
		/// Repeatedly takes the body of a labeled, for, foreach, while, if or do statement and
		/// returns the first node of any other kind, blocks included; null gives null. For `L:
		/// while (x) if (y) z();` the result is `z();`. For an if only the then-branch is followed.
		/// </summary>
		private SyntaxNode DescendToLowerNode(SyntaxNode node)
		{
			if (node == null)
				return null;

			var result = node;
			if (node.IsKind(SyntaxKind.LabeledStatement))
				result = DescendToLowerNode(((LabeledStatementSyntax)node)?.Statement);
			else if (node.IsKind(SyntaxKind.ForStatement))
				result = DescendToLowerNode(((ForStatementSyntax)node)?.Statement);
			else if (node.IsKind(SyntaxKind.ForEachStatement) || node.IsKind(SyntaxKind.ForEachVariableStatement))
				result = DescendToLowerNode(((CommonForEachStatementSyntax)node)?.Statement);
			else if (node.IsKind(SyntaxKind.WhileStatement))
				result = DescendToLowerNode(((WhileStatementSyntax)node)?.Statement);
			else if (node.IsKind(SyntaxKind.IfStatement))
				result = DescendToLowerNode(((IfStatementSyntax)node)?.Statement);
			else if (node.IsKind(SyntaxKind.DoStatement))
				result = DescendToLowerNode(((DoStatementSyntax)node)?.Statement);

			return result;
		}

		/// <summary>
		/// Returns false when an operand's intersection is non-empty or when no shared variable is
		/// found, and true otherwise, including for condition shapes other than binary expressions,
		/// simple names and member accesses.
		/// </summary>
		private bool CheckConditions(SyntaxNode blockSyntax, IfStatementSyntax firstStatement,
			IfStatementSyntax secondStatement, SemanticModelAdapter model, VisitInfo visitInfo)
		{
			VirtualValuesFinder virtFinder = VirtualValuesFinder.Create(model, visitInfo.ParentContainer,
				blockSyntax, visitInfo.ParentContainer.Walker.TimeoutAndGlobalCancellationToken);
			// Each condition is evaluated against its own clone of the block's container.
			VirtualValuesContainer virtContainer = virtFinder.GetVirtualValuesContainer(blockSyntax).Clone(false);

			VirtualValuesEvaluator trueVceFirst = new VirtualValuesEvaluator(model, firstStatement.Condition, virtContainer, visitInfo.ParentContainer.Walker.TimeoutAndGlobalCancellationToken);
			var trueFirstContainer = trueVceFirst.GetTrueContainer(true);

			VirtualValuesFinder virtFinderSecond = VirtualValuesFinder.Create(model, visitInfo.ParentContainer,
				blockSyntax, visitInfo.ParentContainer.Walker.TimeoutAndGlobalCancellationToken);
			var secondStatementVVC = virtFinder.GetVirtualValuesContainer(blockSyntax).Clone(false);
			VirtualValuesEvaluator trueVceSecond = new VirtualValuesEvaluator(model, secondStatement.Condition, secondStatementVVC, visitInfo.ParentContainer.Walker.TimeoutAndGlobalCancellationToken);
			var trueSecondContainer = trueVceSecond.GetTrueContainer(true);

			// Per variable, the values allowed by both true branches, keyed by the first
			// condition's node. Only integer and boolean pairs are combined, and only the first
			// match for each key is kept.
			Dictionary<SyntaxNode, IVirtualValue> intersections = new Dictionary<SyntaxNode, IVirtualValue>();
			foreach (var trueFirstVariable in trueSecondContainer.AllVariables)
			{
				foreach (var variable in trueFirstContainer.AllVariables.Where(x => AreNodesTheSameVariable(model, x.GetNode(), trueFirstVariable.GetNode())))
				{
					if (variable is IntegerVariable firstInteger && trueFirstVariable is IntegerVariable secondInteger
						&& !intersections.ContainsKey(variable.GetNode()))
					{
						intersections.Add(variable.GetNode(), firstInteger.Value & secondInteger.Value);
					}
					else
					{
						if (variable is BooleanVariable firstBoolean && trueFirstVariable is BooleanVariable secondBoolean
							&& !intersections.ContainsKey(variable.GetNode()))
						{
							intersections.Add(variable.GetNode(), firstBoolean.Value & secondBoolean.Value);
						}
					}
				}
			}

			var equallyOperator = secondStatement.Condition as BinaryExpressionSyntax;
			if (equallyOperator != null)
			{
				var chain = ExpandBinaryExpression(equallyOperator);
				var operands = chain.Item1;
				var countOfNulls = 0;
				foreach (var operand in operands)
				{
					// A missing match gives a default pair with a null key and null value;
					// CheckVirtualValue returns false for null, so such an operand only increments
					// countOfNulls.
					var masVarVirtValue = intersections.Where(x => AreNodesTheSameVariable(model, x.Key, operand)).FirstOrDefault();

					if (masVarVirtValue.Key == null)
					{
						countOfNulls++;
					}

					if (CheckVirtualValue(masVarVirtValue.Value))
					{
						return false;
					}
				}

				// If no operand matched a shared variable, false is returned.
				if (countOfNulls == operands.Count)
				{
					return false;
				}
			}

			// A bare name or member access as the whole condition is looked up the same way; an
			// overlap or no match gives false.
			if (secondStatement.Condition is SimpleNameSyntax || secondStatement.Condition is MemberAccessExpressionSyntax)
			{
				var masVarVirtValue = intersections.Where(x => AreNodesTheSameVariable(model, x.Key, secondStatement.Condition)).FirstOrDefault();

				if (CheckVirtualValue(masVarVirtValue.Value))
				{
					return false;
				}

				if (masVarVirtValue.Key == null)
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// True when the value still allows something: an integer value with at least one range, or
		/// a boolean whose state is not Empty. Null and other value types give false.
		/// </summary>
		private bool CheckVirtualValue(IVirtualValue valueToCheck)
		{
			if (valueToCheck is IntegerVirtualValue integerValue && integerValue.GetRanges().Count != 0)
				return true;
			if (valueToCheck is BooleanVirtualValue boolValue && boolValue.State != VirtualState.Empty)
				return true;

			return false;
		}
	}
}
