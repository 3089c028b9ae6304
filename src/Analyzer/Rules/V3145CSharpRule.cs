/*
 * Reports dereferences of an expression whose value is not known to be non-null and is annotated
 * as coming from a WeakReference target: member access, indexing, a foreach source or a call
 * target. Each visit method passes the dereferenced expression to ApplyRuleV3145. That method
 * drops the case if a WeakReference is created in the annotation's block, or if the same variable
 * was already reported. Otherwise it picks a level from any enclosing if or ?: condition that
 * reads WeakReference.IsAlive. Reported nodes are stored in TargetNodes on this instance, so later
 * uses of the same variable are skipped.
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
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.Core.VirtualValues;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
	public class V3145CSharpRule : ISingleErrorCodeRule, IVisitMemberAccessExpressionRule, IVisitElementAccessExpressionRule,
		IVisitForEachStatementRule, IVisitInvocationExpressionRule
	{
		public string ErrorCode => "V3145";
		public uint Level => 2;
		/// <summary>
		/// CWE-476 is NULL Pointer Dereference.
		/// </summary>
		public uint CWEId => 476;

		public AnalyzerType AnalyzerType => AnalyzerType.General;
		
		public void VisitMemberAccessExpression(SemanticModelAdapter model, VisitInfo visitInfo, MemberAccessExpressionSyntax node, AnalysisResults results)
		{
			// Unlike the other visitors, the receiver is passed as written, without stripping
			// parentheses, casts or as.
			ApplyRuleV3145(model, visitInfo, node.Expression, results);
		}

		public void VisitElementAccessExpression(SemanticModelAdapter model, VisitInfo visitInfo, ElementAccessExpressionSyntax node, AnalysisResults results)
		{
			ApplyRuleV3145(model, visitInfo, node.Expression.SkipParenthesizeCastAndAs(), results);
		}

		public void VisitForEachStatement(SemanticModelAdapter model, VisitInfo visitInfo, ForEachStatementSyntax node, AnalysisResults results)
		{
			ApplyRuleV3145(model, visitInfo, node.Expression.SkipParenthesizeCastAndAs(), results);
		}

		public void VisitInvocationExpression(SemanticModelAdapter model, VisitInfo visitInfo, InvocationExpressionSyntax node, AnalysisResults results)
		{
			ApplyRuleV3145(model, visitInfo, node.Expression.SkipParenthesizeCastAndAs(), results);
		}

		private void ApplyRuleV3145(SemanticModelAdapter model, VisitInfo visitInfo, ExpressionSyntax node, AnalysisResults results)
		{
			var weakAnnotation = GetWeakAnnotation(model, visitInfo, node);
			
			if (weakAnnotation == null)
				return;

			// A WeakReference constructed in the same block as the annotation's site suppresses
			// the warning entirely.
			if (HasWeakCtorInBlock(model, weakAnnotation.Site))
				return;
			
			// These flags decide when an earlier reported node and the current one count as the
			// same variable.
			var compareOptions = SyntaxNodeUtils.NodesComparrisonOptions.CompareByExpressionValue |
				SyntaxNodeUtils.NodesComparrisonOptions.CompareEnumsByValue |
				SyntaxNodeUtils.NodesComparrisonOptions.CompareConstByValue |
				SyntaxNodeUtils.NodesComparrisonOptions.CompareLiteralByValue |
				SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueRest |
				SyntaxNodeUtils.NodesComparrisonOptions.NoCompareObjectCreationExpressions;
			
			// Only the first dereference of a given variable is reported; AddError records it in
			// TargetNodes.
			if(TargetNodes.Any(x => SyntaxNodeUtils.AreNodesTheSameVariable(model, node, x, compareOptions)))
				return;
			
			var multipleUsageWarning = CheckIsAliveInParent(model, visitInfo, node, weakAnnotation.Site);

			// CheckIsAliveInParent returns Level (2) when no IsAlive check is found, and
			// uint.MaxValue to suppress, so only results below 3 are reported.
			if(multipleUsageWarning < 3)
				AddError(multipleUsageWarning, node, results);
		}

		private VariableAnnotation<OriginType> GetWeakAnnotation(SemanticModelAdapter model, VisitInfo visitInfo, ExpressionSyntax node)
		{
			var referenceValue = model.GetReferenceVirtualValue(visitInfo.ParentContainer, node);
			
			// A value proven non-null needs no warning, whatever its origin.
			if (referenceValue.ValueNullState == NullState.NotNull)
				return null;
			
			var annotation = referenceValue.FindAnnotation<OriginType>(OriginType.WeakReferenceTarget);
			
			if (annotation == null)
				return null;

			return annotation;
		}

		private bool HasWeakCtorInBlock(SemanticModelAdapter model, SyntaxNode node)
		{
			// The search for an enclosing block stops at class, method and property declarations,
			// so an expression-bodied member yields no block and returns false.
			var block  = node.FirstAncestorOrSelf(x => x is BlockSyntax, x => x is not ClassDeclarationSyntax && 
																			x is not MethodDeclarationSyntax && 
																			x is not PropertyDeclarationSyntax);

			if (block is not BlockSyntax)
				return false;

			// Lambdas and local functions are not entered. A creation matches by resolved full
			// type name or, when the type is unresolved, by the literal text WeakReference.
			return block.DescendantNodes(x => x is not AnonymousFunctionExpressionSyntax && 
											  x is not LocalFunctionStatementSyntax, false)
						.OfType<ObjectCreationExpressionSyntax>()
						.Where(x => model.GetTypeSymbol(x)?.FullName() == typeof(WeakReference).FullName || 
									x.Type.ToString() == "WeakReference")
						.Any();
		}

		private uint CheckIsAliveInParent(SemanticModelAdapter model, VisitInfo visitInfo, SyntaxNode node, SyntaxNode weakSite)
		{
			// Only if statements and conditional expressions among the parent containers are
			// examined, in the order ParentContainer yields them; the first IsAlive found decides.
			foreach (var site in visitInfo.ParentContainer
											.Where(x => x.Node.IsKind(SyntaxKind.IfStatement) || 
														x.Node.IsKind(SyntaxKind.ConditionalExpression))
											.Select(x => x.Node))
			{
				if (site is null)
					continue;

				ExpressionSyntax condition;

				if (site is IfStatementSyntax ifStatement)
					condition = ifStatement.Condition;
				else if (site is ConditionalExpressionSyntax operatorExpression)
					condition = operatorExpression.Condition;
				else
					continue;
				
				foreach (var memberAccess in condition.DescendantNodesAndSelf().OfType<MemberAccessExpressionSyntax>())
				{
					// The member must resolve to System.WeakReference.IsAlive; a same-named member
					// on another type does not count.
					if (SymbolNameCache.GetCachedSymbolString(model.GetSymbol(memberAccess)) == typeof(WeakReference).FullName + ".IsAlive")
						return CheckIsAliveOrder(condition, weakSite);
				}
			}

			// No IsAlive check in any enclosing condition gives the base level.
			return Level;
		}

		private uint CheckIsAliveOrder(ExpressionSyntax isAliveCheck, SyntaxNode weakSite)
		{
			var warningLevel = Level;

			SyntaxNodeUtils.IncreaseWarningLevel(ref warningLevel);

			// Finds the nearest declaration or assignment around the annotation's site, not
			// crossing member, lambda or local function boundaries.
			var declarationSite = weakSite.FirstAncestorOrSelf(x => x is VariableDeclarationSyntax ||
																	x is AssignmentExpressionSyntax,
																x => x is not ClassDeclarationSyntax && 
																	 x is not MethodDeclarationSyntax && 
																	 x is not PropertyDeclarationSyntax && 
																	 x is not AnonymousFunctionExpressionSyntax && 
																	 x is not LocalFunctionStatementSyntax);

			// If the weak target was stored in a declaration or assignment before the IsAlive
			// check, the check is taken as covering it and the warning is suppressed.
			if (declarationSite != weakSite && declarationSite.SpanStart < isAliveCheck.SpanStart)
				return uint.MaxValue;

			return warningLevel;
		}
		
		private void AddError(uint level, SyntaxNode node, AnalysisResults results)
		{
			string message;
			
			// Base level uses the plain message; any other level uses the IsAlive variant, with
			// the node text formatted into the verbose form.
			if (level == Level)
				message = AnalysisResults.ChooseCorrectMessage(AnalyzerResources.V3145Message, string.Format(AnalyzerResources.V3145VerboseMessage, node.GetNormalizedText()), AnalyzerResources.V3145VerboseMessage.Length);
			else
				message = AnalysisResults.ChooseCorrectMessage(AnalyzerResources.V3145MessageIsAlive, string.Format(AnalyzerResources.V3145VerboseMessageIsAlive, node.GetNormalizedText()), AnalyzerResources.V3145VerboseMessageIsAlive.Length);

			results.AppendError(this, node, message, level: level);
			// Recording the node lets ApplyRuleV3145 skip later accesses to the same variable.
			TargetNodes.Add(node);
		}
		
		private List<SyntaxNode> TargetNodes { get; } = new();
	}
}
