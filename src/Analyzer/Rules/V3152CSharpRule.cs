/*
 * Reports a division or modulo whose divisor was compared with zero earlier and may still be zero.
 * Direct `/`, `%`, `/=` and `%=` send the divisor to ApplyRule3152, which looks through the
 * divisor's ComparedToZero annotations. Call arguments, constructor arguments and values assigned
 * to properties go to CheckArguments instead. It needs both a Division and a ComparedToZero
 * annotation on the argument's value. Both paths collect source positions and end in AppendError,
 * which picks the message by case. If statements hand AppendError as a callback to the base-class
 * check, which runs once the node has been visited.
 */
#pragma warning disable RS1024 // Compare symbols correctly

using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.CommonTypes;
using BelraVex.ObmeRix.Core.VirtualValues;
using BelraVex.ObmeRix.Rules.Base;
using static EvbenorReportsLibrary.AnalyzerReport.Enums.AnalyzerType;
using static BelraVex.ObmeRix.AnalyzerResources;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
	public class V3152CSharpRule : CompareWithZeroBaseRule, ISingleErrorCodeRule,
		IVisitBinaryExpressionRule, IVisitAssignmentExpressionRule, IVisitIfStatementRule,
		IVisitInvocationExpressionRule, IVisitObjectCreationExpressionRule
	{
		public EvbenorReportsLibrary.AnalyzerReport.Enums.AnalyzerType AnalyzerType => Cs;
		public const string errorCode = "V3152";
		public string ErrorCode => errorCode;
		public uint Level => 2;

		// CWE category
		public uint CWEId => 369;

		#region Visitors methods

		public void VisitBinaryExpression(
			SemanticModelAdapter model,
			VisitInfo visitInfo,
			BinaryExpressionSyntax node,
			AnalysisResults results)
		{
			// Only `/` and `%` are checked, and for both the divisor is the right operand.
			if (node.Kind() == SyntaxKind.DivideExpression ||
				node.Kind() == SyntaxKind.ModuloExpression)
			{
				ApplyRule3152(model, visitInfo, node.Right, results);
			}
		}

		public void VisitIfStatement(
			SemanticModelAdapter model,
			VisitInfo visitInfo,
			IfStatementSyntax node,
			AnalysisResults results)
		{
			// The check is deferred through AfterNodeVisit, so it runs after the if statement has
			// been visited rather than on entry.
			visitInfo.AfterNodeVisit += (_, x) =>
				AfterIfStatementCheckError(x, false, AppendError);
		}

		public void VisitAssignmentExpression(
			SemanticModelAdapter model,
			VisitInfo visitInfo,
			AssignmentExpressionSyntax node,
			AnalysisResults results)
		{
			if (node.Kind() == SyntaxKind.DivideAssignmentExpression ||
				node.Kind() == SyntaxKind.ModuloAssignmentExpression)
			{
				ApplyRule3152(model, visitInfo, node.Right, results);
			}

			// A property setter receives its value like a parameter, so the right side is checked
			// as an argument. The -1 later makes CheckArguments choose InterProcProp.
			if(model.GetSymbol(node.Left)?.Kind == SymbolKind.Property)
			{
				CheckArguments(model, visitInfo, node.Right, node.Left,-1);
			}
		}

		public void VisitInvocationExpression(
			SemanticModelAdapter model,
			VisitInfo visitInfo,
			InvocationExpressionSyntax node,
			AnalysisResults results)
		{
			// An object creation written without parentheses has no argument list.
			if (node.ArgumentList == null) return;
			for (int i = 0; i < node.ArgumentList.Arguments.Count; ++i)
			{
				// Argument numbers are 1-based and later turned into ordinal text for the message.
				CheckArguments(model, visitInfo, node.ArgumentList.Arguments[i].Expression, node, i + 1);
			}
		}

		public void VisitObjectCreationExpression(
			SemanticModelAdapter model,
			VisitInfo visitInfo,
			ObjectCreationExpressionSyntax node,
			AnalysisResults results)
		{
			if (node.ArgumentList == null) return;
			for (int i = 0; i < node.ArgumentList.Arguments.Count; ++i)
			{
				CheckArguments(model, visitInfo, node.ArgumentList.Arguments[i].Expression, node, i + 1);
			}
		}
		#endregion

		private void CheckArguments(SemanticModelAdapter model,
				VisitInfo visitInfo,
				ExpressionSyntax argument,
				ExpressionSyntax invocation,
				int argNum)
		{
			var container = VirtualValuesFinder
			.Create(model, visitInfo.ParentContainer, invocation, visitInfo.ParentContainer.Walker.TimeoutAndGlobalCancellationToken)
			.GetVirtualValuesContainer(invocation);

			// Only the first integer virtual value found for the argument is examined.
			var vVal = VirtualValuesUtils.GetAnnotatedValuesFromArgument(
					model, container,
					invocation, argument,
					visitInfo.ParentContainer.Walker.TimeoutAndGlobalCancellationToken)
				.OfType<IntegerVirtualValue>().FirstOrDefault();

			var dAnnot = vVal?.FindAnnotation(UtilizationEventType.Division);
			var cAnnot = vVal?.FindAnnotation(UtilizationEventType.ComparedToZero);
			// The argument must be both divided by, inside the callee or setter, and compared with
			// zero before the call; either annotation alone is not reported.
			if (dAnnot == null || cAnnot == null || vVal == null)
				return;

			if (dAnnot.ValueAtSite is not IntegerVirtualValue ivv)
				return;

			// The value reaching the division site must still allow zero. A value already narrowed
			// away from zero by the comparison is not reported.
			if (!ivv.IsInRange(0))
				return;

			// A comparison that is part of a `for` condition does not count.
			if (IsNodeInForCondition(cAnnot.Site))
				return;

			// The division annotation must originate inside the call or assignment syntax itself.
			if (!invocation.Contains(dAnnot.OriginatingNode))
				return;

			var node = GetCorrectOriginNode(cAnnot, invocation, vVal);
			var positions = AnalysisResults.GetPositionsOfNodes(node, argument, dAnnot.Site, cAnnot.Site);

			// Node order matters to AppendError: lines come from the origin node and the
			// comparison, and the verbose text comes from the argument. A null origin node makes
			// AppendError report nothing.
			AppendError(visitInfo.Results, argNum < 0 ? AnalyzeInfo.InterProcProp : AnalyzeInfo.InterProcMethod,
				argNum, positions, node, cAnnot.OriginatingNode, argument);
		}

		private void ApplyRule3152(SemanticModelAdapter model,
				VisitInfo visitInfo,
				ExpressionSyntax node,
				AnalysisResults results)
		{
			IntegerVirtualValue? ivv = VirtualValuesUtils.GetIntegerVirtualValue(model, visitInfo.ParentContainer, node);
			SyntaxNode? badSyntaxNode = null;
			VariableAnnotation<UtilizationEventType>? dAnnot = null;

			foreach (var i in ivv.FindAnnotations(UtilizationEventType.ComparedToZero).Reverse())
			{
				if (i.OriginatingNode.GetLineNumber() < node.GetLineNumber())
				{
					badSyntaxNode = GetCorrectOriginNode(i, node, ivv);

					if (badSyntaxNode is not null)
					{
						dAnnot = i;
						break;
					}
				}
			}

			// Without a qualifying earlier comparison there is nothing to report.
			if (dAnnot == null)
				return;
			if (IsNodeInForCondition(badSyntaxNode))
				return;
			// Any `?:` in the divisor, such as `a / (b == 0 ? 1 : b)`, suppresses the warning.
			if (node.DescendantNodesAndSelf().Any(x => x is ConditionalExpressionSyntax))
				return;
			if (!ivv.IsInRange(0)) // uninitialized value, or has zero outside the range
				return;

			var positions = AnalysisResults.GetPositionsOfNodes(node, badSyntaxNode, dAnnot.Site);

			// A value known to be exactly zero uses the general message. A range that merely
			// includes zero, such as -5..5, uses the range message.
			_ = AppendError(results, ivv.IsSingleValue ? AnalyzeInfo.GeneralCase : AnalyzeInfo.ZeroInRangeCase,
				null, positions, node, badSyntaxNode);
		}

		private bool AppendError(AnalysisResults results,
					AnalyzeInfo analyzeInfo,
					int? argNum,
					IEnumerable<SourceFilePosition> positions,
					params SyntaxNode[] nodes)
		{
			// A null node, for example an origin that GetCorrectOriginNode could not find, cancels
			// the report and returns false.
			if (analyzeInfo == AnalyzeInfo.NoError ||
				nodes.Any(x => x == null))
			{
				return false;
			}

			// The text shown to the user drops parentheses, casts and `as`; line numbers come from
			// the unstripped nodes.
			var nodeList = nodes.Select(x => x.SkipParenthesizeCastAndAs()).ToList();
			string? message = null;
			string? secondMessages = null;
			uint warningLevel = Level;
			var lineNumbersList = nodes.Select(x => x.GetLineNumber()).ToList();
			switch (analyzeInfo)
			{
				case AnalyzeInfo.GeneralCase:
					message = string.Format(V3152Message, lineNumbersList[0], lineNumbersList[1]);
					secondMessages = string.Format(V3152MessageVerbose, nodeList[0].GetNormalizedText(),
						lineNumbersList[0], lineNumbersList[1]);
					break;
				case AnalyzeInfo.ZeroInRangeCase:
					message = string.Format(V3152MessageRanges, lineNumbersList[0], lineNumbersList[1]);
					secondMessages = string.Format(V3152MessageRangesVerbose,
						nodeList[0].GetNormalizedText(), lineNumbersList[0], lineNumbersList[1]);
					break;
				case AnalyzeInfo.InterProcMethod:
					// argNum is non-null here because only CheckArguments passes InterProcMethod,
					// and it always supplies a number.
					var arg = EnvironmentUtils.GetOrdinal((ulong) argNum!);
					message = string.Format(V3152MessageMethod, arg, lineNumbersList[0], lineNumbersList[1]);
					secondMessages = string.Format(V3152MessageMethodVerbose,
						arg, nodeList[2].GetNormalizedText(), lineNumbersList[0], lineNumbersList[1]);
					break;
				case AnalyzeInfo.InterProcProp:
					message = string.Format(V3152MessageProp, lineNumbersList[0], lineNumbersList[1]);
					secondMessages = string.Format(V3152MessagePropVerbose, nodeList[2].GetNormalizedText(),
						lineNumbersList[0], lineNumbersList[1]);
					break;
				default:
					// NoError is filtered out above, so this branch only catches an AnalyzeInfo
					// value not handled by the cases.
					throw new Exception("Rule 3152: not suppoted case in AnalyzeInfo");
			}

			// nodes[1] is the comparison. If it compares directly against a literal zero, as in
			// `if (x == 0)`, the warning level goes through IncreaseWarningLevel.
			if (nodes[1].DescendantNodesAndSelf().OfType<BinaryExpressionSyntax>()
				.Any(x => (x.Left.IsZeroLiteral() || x.Right.IsZeroLiteral())))
			{
				SyntaxNodeUtils.IncreaseWarningLevel(ref warningLevel);
			}

			results.AppendError(this, positions, message, secondMessages, warningLevel);

			return true;
		}
	}
}
