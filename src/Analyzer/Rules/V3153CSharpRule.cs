/*
 * Reports values produced by `?.` that may be null and are then dereferenced. For foreach, the
 * collection expression is searched for a conditional access through `??` and `?:`. Enumerating
 * null throws, so the chain is reported when a receiver there may be null. For a standalone
 * conditional access, a report is made when its result is the direct target of a member or element
 * access and its receiver is not proven non-null. Both paths skip values marked as
 * null-suppressed.
 */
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
using static
EvbenorReportsLibrary.AnalyzerReport.Enums.AnalyzerType;
using static BelraVex.ObmeRix.AnalyzerResources;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
	public class V3153CSharpRule : ISingleErrorCodeRule, IVisitForEachStatementRule,
		IVisitConditionalAccessExpressionRule
	{
		public EvbenorReportsLibrary.AnalyzerReport.Enums.AnalyzerType AnalyzerType => Cs;
		public const string errorCode = "V3153";
		public string ErrorCode => errorCode;
		public uint Level => 1;
		public uint CWEId => 476;

		public void VisitForEachStatement(
			SemanticModelAdapter model,
			VisitInfo visitInfo,
			ForEachStatementSyntax node,
			AnalysisResults results)
		{
			// Given `foreach (var x in a ?? b?.Items)`, the conditional access `b?.Items` is
			// found.
			var nodeExpression = GetConditionalAccess(node.Expression);
			if (nodeExpression == null)
				return;

			// A receiver qualifies unless it is known NotNull or marked as null-suppressed.
			bool predicate(ConditionalAccessExpressionSyntax expression)
			{
				var val = VirtualValuesUtils.GetReferenceVirtualValue(model, visitInfo.ParentContainer,
					expression.Expression,
					visitInfo.ParentContainer.Walker.TimeoutAndGlobalCancellationToken, true);

				return val.ValueNullState != NullState.NotNull &&
					   !val.IsNullSuppressedValue();
			}

			var validSequence =
				SyntaxNodeUtils.GetMostRightSuitableConditionalAccess(nodeExpression, predicate);
			if (validSequence == null)
				return;

			results.AppendError(this, validSequence, V3153ForeachMessage,
				string.Format(V3153ForeachMessageVerbose,
					validSequence.GetNormalizedText()),
				securityTags: new[] { "SEC-NULL" });
		}

		public void VisitConditionalAccessExpression(SemanticModelAdapter model, VisitInfo visitInfo,
			ConditionalAccessExpressionSyntax node, AnalysisResults results)
		{
			// A `??` inside the receiver skips the check altogether.
			if (node.Expression.DescendantNodesAndSelf().Any(x => x.IsKind(SyntaxKind.CoalesceExpression)))
				return;

			// The climb looks for the nearest member or element access but stops at a statement,
			// method or property declaration. Code outside the current statement is therefore
			// never taken as the dereference.
			var parent = node.FirstAncestorOrSelf(
				x => x is MemberAccessExpressionSyntax or ElementAccessExpressionSyntax,
				x => !IsSearchStopNode(x));

			// Without a member or element access on the result nothing is dereferenced; a parent
			// that is itself a conditional access carries the null on, and it never throws.
			if (parent is null or ConditionalAccessExpressionSyntax)
				return;

			if (parent is MemberAccessExpressionSyntax mae)
			{
				// The conditional access must be the direct receiver, as in `(a?.B).C`. Extension
				// methods and Nullable members found by TypeUtils are exempt because calling them
				// does not dereference a null instance.
				if (TypeUtils.IsNullableMemberOrExtensionMethod(model, mae) || mae.Expression.SkipParenthesize() != node)
					return;
			}

			// For element access the conditional access must likewise be the indexed expression,
			// as in `(a?.B)[0]`.
			if (parent is ElementAccessExpressionSyntax eae && eae.Expression.SkipParenthesize() != node)
				return;

			var val = VirtualValuesUtils.GetReferenceVirtualValue(
				model, visitInfo.ParentContainer, node.Expression.SkipParenthesize(), true);

			// The report stands unless the receiver is proven not null or its value is marked as
			// suppressed.
			if (val.IsNull == false || val.IsNullSuppressedValue(true))
				return;

			var message = AnalysisResults.ChooseCorrectMessage(
				V3153Message,
				string.Format(V3153MessageVerbose, node.GetNormalizedText()),
				V3153MessageVerbose.Length);

			results.AppendError(this, node, message, "",
				securityTags: new[] { "SEC-NULL" });
		}

		/// <summary>
		/// Parentheses and casts are stripped first. For `??` only the right operand is searched.
		/// For `?:` the true branch is tried before the false branch. Any other expression returns
		/// null unless it is itself a conditional access.
		/// </summary>
		public static ConditionalAccessExpressionSyntax GetConditionalAccess(ExpressionSyntax node)
		{
			var expr = node.SkipParenthesizeAndCast();
			if (expr.IsKind(SyntaxKind.CoalesceExpression))
			{
				if (expr is BinaryExpressionSyntax bes)
					return GetConditionalAccess(bes.Right);
			}

			if (expr.IsKind(SyntaxKind.ConditionalExpression))
			{
				if (expr is ConditionalExpressionSyntax ces)
				{
					return GetConditionalAccess(ces.WhenTrue) ??
						   GetConditionalAccess(ces.WhenFalse);
				}
			}

			return expr as ConditionalAccessExpressionSyntax;
		}

		private bool IsSearchStopNode(SyntaxNode node)
		{
			return node is StatementSyntax or // e.g, x && User?.Identity.Name ? 1 : 0;
				   MethodDeclarationSyntax or PropertyDeclarationSyntax;
		}
	}
}
