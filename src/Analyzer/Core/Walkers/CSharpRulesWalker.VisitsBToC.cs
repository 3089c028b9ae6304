/*
 * Handles C# syntax kinds from B to C by passing each node to the shared CommonVisit helper. Each
 * call passes the rule interface type, a callback that runs one rule with Model, the visit info,
 * the node and Result, and a callback that continues the base walk into the children. Some kinds
 * also pass hooks into VirtualValuesProcessor. The before hook returns a tuple of a new container
 * and a list, either of which may be default. The after hook takes a containers argument, which
 * VisitBlock reads as that tuple. VisitBlock sets the shared _disableControlFlowAnalysis field on
 * the outermost block and clears it when that block finishes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using System.Runtime.CompilerServices;
using BelraVex.ObmeRix.Core.VirtualValues;
using VisibleVariablesContainer = BelraVex.ObmeRix.Analyzer.Core.Walkers.CSharpRulesWalker.VisibleVariablesContainer;

namespace BelraVex.ObmeRix.Analyzer.Core.Walkers;

public partial class CSharpRulesWalker : CSharpSyntaxWalker, IDisposable
{
	/// <summary>
	/// The as-cast gives null for a rule that does not implement IVisitBadDirectiveTriviaRule, so
	/// this callback, like every other one here, relies on being called only with rules of the
	/// interface type passed beside it.
	/// </summary>
	public override void VisitBadDirectiveTrivia(BadDirectiveTriviaSyntax node) =>
		CommonVisit(
			typeof(IVisitBadDirectiveTriviaRule),
			node,
			(rule, visitInfo) =>
				(rule as IVisitBadDirectiveTriviaRule).VisitBadDirectiveTrivia(Model, visitInfo, node, Result),
			() => base.VisitBadDirectiveTrivia(node));

	public override void VisitBaseExpression(BaseExpressionSyntax node) =>
		CommonVisit(
			typeof(IVisitBaseExpressionRule),
			node,
			(rule, visitInfo) => (rule as IVisitBaseExpressionRule).VisitBaseExpression(Model, visitInfo, node, Result),
			() => base.VisitBaseExpression(node));

	public override void VisitBaseList(BaseListSyntax node) =>
		CommonVisit(
			typeof(IVisitBaseListRule),
			node,
			(rule, visitInfo) => (rule as IVisitBaseListRule).VisitBaseList(Model, visitInfo, node, Result),
			() => base.VisitBaseList(node));

	/// <summary>
	/// BeforeProcessBinaryExpression is passed directly as the before hook, so its return value
	/// must already be the container tuple that CommonVisit expects. The after hook ignores that
	/// tuple.
	/// </summary>
	public override void VisitBinaryExpression(BinaryExpressionSyntax node) => CommonVisit(
		typeof(IVisitBinaryExpressionRule),
		node,
		(rule, visitInfo) => (rule as IVisitBinaryExpressionRule).VisitBinaryExpression(Model, visitInfo, node,
			Result),
		() => base.VisitBinaryExpression(node),
		() => VirtualValuesProcessor.BeforeProcessBinaryExpression(node),
		containers => VirtualValuesProcessor.AfterProcessBinaryExpression(node));

	public override void VisitBinaryPattern(BinaryPatternSyntax node) =>
		CommonVisit(
			typeof(IVisitBinaryPatternRule),
			node,
			(rule, visitInfo) => (rule as IVisitBinaryPatternRule).VisitBinaryPattern(Model, visitInfo, node, Result),
			() => base.VisitBinaryPattern(node));

	/// <summary>
	/// Besides the usual rule dispatch, the outermost block decides once whether control flow
	/// analysis is turned off for everything nested inside it.
	/// </summary>
	public override void VisitBlock(BlockSyntax node)
	{
		var shouldUpdate = false;

		// The value is computed only when the field is null, so nested blocks reuse the outermost
		// block's value instead of recounting their own subtrees. shouldUpdate marks this call as
		// the owner that must clear it.
		if (_disableControlFlowAnalysis == null)
		{
			// DescendantNodesAndSelf also reaches returns inside nested lambdas and local
			// functions, and 500 is the threshold passed to the count.
			var countOfReturns = node.DescendantNodesAndSelf().CountOfTypeGreaterThan<ReturnStatementSyntax>(500);

			_disableControlFlowAnalysis = countOfReturns;
			shouldUpdate = true;
		}

		CommonVisit(
			typeof(IVisitBlockRule),
			node,
			(rule, visitInfo) => (rule as IVisitBlockRule).VisitBlock(Model, visitInfo, node, Result),
			() => base.VisitBlock(node),
			() =>
			{
				// The out container from BeforeProcessBlock becomes Item1 of the tuple, which lets
				// the after hook give the same container to AfterProcessBlock.
				VirtualValuesProcessor.BeforeProcessBlock(node, out var newVirtualValuesContainer);
				return Tuple.Create(newVirtualValuesContainer, default(List<VirtualValuesContainer>));
			},
			containers => VirtualValuesProcessor.AfterProcessBlock(node, containers.Item1));

		// Clearing the field afterwards makes the next top-level block, such as another method
		// body, compute its own value. Nested calls skip this because their shouldUpdate stays
		// false.
		if (shouldUpdate)
		{
			_disableControlFlowAnalysis = null;
		}
	}

	public override void VisitBracketedArgumentList(BracketedArgumentListSyntax node) => CommonVisit(
		typeof(IVisitBracketedArgumentListRule),
		node,
		(rule, visitInfo) => (rule as IVisitBracketedArgumentListRule).VisitBracketedArgumentList(Model, visitInfo,
			node, Result),
		() => base.VisitBracketedArgumentList(node));

	public override void VisitBracketedParameterList(BracketedParameterListSyntax node) => CommonVisit(
		typeof(IVisitBracketedParameterListRule),
		node,
		(rule, visitInfo) => (rule as IVisitBracketedParameterListRule).VisitBracketedParameterList(Model, visitInfo,
			node, Result),
		() => base.VisitBracketedParameterList(node));

	/// <summary>
	/// A break has only a before step and no after hook. It opens no container, so the returned
	/// tuple holds only defaults.
	/// </summary>
	public override void VisitBreakStatement(BreakStatementSyntax node) => CommonVisit(
		typeof(IVisitBreakStatementRule),
		node,
		(rule, visitInfo) =>
			(rule as IVisitBreakStatementRule).VisitBreakStatement(Model, visitInfo, node, Result),
		() => base.VisitBreakStatement(node),
		() =>
		{
			VirtualValuesProcessor.ProcessBreakStatement(node);
			return Tuple.Create(default(VirtualValuesContainer), default(List<VirtualValuesContainer>));
		}
	);


	public override void VisitCaseSwitchLabel(CaseSwitchLabelSyntax node) => CommonVisit(
		typeof(IVisitCaseSwitchLabelRule),
		node,
		(rule, visitInfo) => (rule as IVisitCaseSwitchLabelRule).VisitCaseSwitchLabel(Model, visitInfo, node, Result),
		() => base.VisitCaseSwitchLabel(node));

	public override void VisitCastExpression(CastExpressionSyntax node) => CommonVisit(
		typeof(IVisitCastExpressionRule),
		node,
		(rule, visitInfo) => (rule as IVisitCastExpressionRule).VisitCastExpression(Model, visitInfo, node, Result),
		() => base.VisitCastExpression(node));

	/// <summary>
	/// Visible variables are supplied only when the catch names its exception variable. For
	/// example, catch (IOException e) yields a container holding the declaration, while catch
	/// (IOException) or a bare catch passes null because the identifier is empty or Declaration is
	/// null.
	/// </summary>
	public override void VisitCatchClause(CatchClauseSyntax node)
	{
		CommonVisit(
			typeof(IVisitCatchClauseRule),
			node,
			(rule, visitInfo) => (rule as IVisitCatchClauseRule).VisitCatchClause(Model, visitInfo, node, Result),
			() => base.VisitCatchClause(node),
			() => VirtualValuesProcessor.BeforeProcessCatchClause(node),
			containers => VirtualValuesProcessor.AfterProcessCatchClause(node),
			visibleVariables: !string.IsNullOrEmpty(node.Declaration?.Identifier.Text) ? new VisibleVariablesContainer(node, new SyntaxNode[] { node.Declaration }) : null);
	}

	public override void VisitCatchDeclaration(CatchDeclarationSyntax node) => CommonVisit(
		typeof(IVisitCatchDeclarationRule),
		node,
		(rule, visitInfo) =>
			(rule as IVisitCatchDeclarationRule).VisitCatchDeclaration(Model, visitInfo, node, Result),
		() => base.VisitCatchDeclaration(node));

	public override void VisitCatchFilterClause(CatchFilterClauseSyntax node) => CommonVisit(
		typeof(IVisitCatchFilterClauseRule),
		node,
		(rule, visitInfo) =>
			(rule as IVisitCatchFilterClauseRule).VisitCatchFilterClause(Model, visitInfo, node, Result),
		() => base.VisitCatchFilterClause(node));

	public override void VisitCheckedExpression(CheckedExpressionSyntax node) => CommonVisit(
		typeof(IVisitCheckedExpressionRule),
		node,
		(rule, visitInfo) =>
			(rule as IVisitCheckedExpressionRule).VisitCheckedExpression(Model, visitInfo, node, Result),
		() => base.VisitCheckedExpression(node));

	public override void VisitCheckedStatement(CheckedStatementSyntax node) => CommonVisit(
		typeof(IVisitCheckedStatementRule),
		node,
		(rule, visitInfo) =>
			(rule as IVisitCheckedStatementRule).VisitCheckedStatement(Model, visitInfo, node, Result),
		() => base.VisitCheckedStatement(node));

	/// <summary>
	/// An unsafe class returns before CommonVisit, so no class rules run and the base walk never
	/// descends. Its members and nested types are not visited at all.
	/// </summary>
	public override void VisitClassDeclaration(ClassDeclarationSyntax node)
	{
		if (node.Modifiers.Any(m => m.IsKind(SyntaxKind.UnsafeKeyword)))
		{
			return;
		}

		// Collects the grandchildren of the class node under its field declarations (not the
		// methods' parameters and bodies) as the scope's visible variables.
		var childrenNodes = node.ChildNodes().OfType<BaseFieldDeclarationSyntax>().SelectMany(x => x.ChildNodes()).Where(x => x != null);

		// When the class has no field or event-field declarations, such as a class with only
		// methods, visibleVariables is null and no container is created.
		CommonVisit(
			typeof(IVisitClassDeclarationRule),
			node,
			(rule, visitInfo) => (rule as IVisitClassDeclarationRule).VisitClassDeclaration(Model, visitInfo, node, Result),
			() => base.VisitClassDeclaration(node),
			visibleVariables: childrenNodes.Any() ? new VisibleVariablesContainer(node, childrenNodes) : null);
	}

	/// <summary>
	/// Follows the class handling: unsafe records are skipped entirely, and field declarations
	/// supply the visible variables.
	/// </summary>
	public override void VisitRecordDeclaration(RecordDeclarationSyntax node)
	{
		if (node.Modifiers.Any(m => m.IsKind(SyntaxKind.UnsafeKeyword)))
		{
			return;
		}

		// For a field such as private int a, b; the child taken is the single
		// VariableDeclarationSyntax holding both declarators. Any attribute lists on the field are
		// collected as well.
		var childrenNodes = node.ChildNodes().OfType<BaseFieldDeclarationSyntax>().SelectMany(x => x.ChildNodes()).Where(x => x != null);

		CommonVisit(
			typeof(IVisitRecordDeclarationRule),
			node,
			(rule, visitInfo) => (rule as IVisitRecordDeclarationRule).VisitRecordDeclaration(Model, visitInfo, node,
				Result),
			() => base.VisitRecordDeclaration(node),
			visibleVariables: childrenNodes.Any() ? new VisibleVariablesContainer(node, childrenNodes) : null);
	}

	public override void VisitClassOrStructConstraint(ClassOrStructConstraintSyntax node) => CommonVisit(
		typeof(IVisitClassOrStructConstraintRule),
		node,
		(rule, visitInfo) =>
			(rule as IVisitClassOrStructConstraintRule).VisitClassOrStructConstraint(Model, visitInfo, node, Result),
		() => base.VisitClassOrStructConstraint(node));

	/// <summary>
	/// The root node of a file goes through the plain dispatch with no virtual-value hooks.
	/// </summary>
	public override void VisitCompilationUnit(CompilationUnitSyntax node) => CommonVisit(
		typeof(IVisitCompilationUnitRule),
		node,
		(rule, visitInfo) =>
			(rule as IVisitCompilationUnitRule).VisitCompilationUnit(Model, visitInfo, node, Result),
		() => base.VisitCompilationUnit(node));

	/// <summary>
	/// The before hook does no work and only supplies an empty tuple. All virtual-value processing
	/// for a conditional access happens in AfterProcessConditionalAccessExpression.
	/// </summary>
	public override void VisitConditionalAccessExpression(ConditionalAccessExpressionSyntax node) => CommonVisit(
		typeof(IVisitConditionalAccessExpressionRule),
		node,
		(rule, visitInfo) =>
			(rule as IVisitConditionalAccessExpressionRule).VisitConditionalAccessExpression(Model, visitInfo, node,
				Result),
		() => base.VisitConditionalAccessExpression(node),
		() => Tuple.Create(default(VirtualValuesContainer), default(List<VirtualValuesContainer>)),
		containers => VirtualValuesProcessor.AfterProcessConditionalAccessExpression(node)
	);

	/// <summary>
	/// The before and after hooks both run for a conditional expression, and neither creates a
	/// container, so the tuple stays default.
	/// </summary>
	public override void VisitConditionalExpression(ConditionalExpressionSyntax node) => CommonVisit(
		typeof(IVisitConditionalExpressionRule),
		node,
		(rule, visitInfo) =>
			(rule as IVisitConditionalExpressionRule).VisitConditionalExpression(Model, visitInfo, node, Result),
		() => base.VisitConditionalExpression(node),
		() =>
		{
			VirtualValuesProcessor.BeforeProcessConditionalExpression(node);
			return Tuple.Create(default(VirtualValuesContainer), default(List<VirtualValuesContainer>));
		},
		containers => VirtualValuesProcessor.AfterProcessConditionalExpression(node)
	);

	/// <summary>
	/// A new() constraint uses the plain dispatch with no virtual-value hooks or visible variables.
	/// </summary>
	public override void VisitConstructorConstraint(ConstructorConstraintSyntax node) => CommonVisit(
		typeof(IVisitConstructorConstraintRule),
		node,
		(rule, visitInfo) =>
			(rule as IVisitConstructorConstraintRule).VisitConstructorConstraint(Model, visitInfo, node, Result),
		() => base.VisitConstructorConstraint(node));
}
