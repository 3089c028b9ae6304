/*
 * Sends each syntax node kind, from collection expressions to yield statements, through
 * CommonVisit. Each call gives CommonVisit the rule interface to look for, the node, a callback
 * that calls a rule's visit method with Model, the visit info and the shared Result, and a
 * delegate that runs the base walk into the node's children. Node kinds that change tracked values
 * also pass a before delegate, which returns a container and a list, and an after delegate, which
 * calls VirtualValuesProcessor for the same node. Try, while, using and variable declarators pair
 * a before call with an after call. Unsafe has only a before call, and throw and yield have only
 * an after call.
 */
using System;
using System.Collections.Generic;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.Core.VirtualValues;

namespace BelraVex.ObmeRix.Analyzer.Core.Walkers;

public partial class CSharpRulesWalker : CSharpSyntaxWalker, IDisposable
{

	/// <summary>
	/// Most overrides here take this form: only the rule callback and the base walk are passed, so
	/// CommonVisit gets no before or after delegate and the processor is never called for this node
	/// kind.
	/// </summary>
	public override void VisitCollectionExpression(CollectionExpressionSyntax node) => CommonVisit(
		typeof(IVisitCollectionExpressionRule),
		node,
		(rule, visitInfo) => (rule as IVisitCollectionExpressionRule).VisitCollectionExpression(Model, visitInfo, node, Result),
		() => base.VisitCollectionExpression(node));

	/// <summary>
	/// There is no before work, but a before delegate must fill its place for the after delegate to
	/// follow it as an argument. So it returns a null container and a null list, and
	/// AfterProcessThrowExpression gets only the node.
	/// </summary>
	public override void VisitThrowExpression(ThrowExpressionSyntax node) => CommonVisit(
		typeof(IVisitThrowExpressionRule),
		node,
		(rule, visitInfo) => (rule as IVisitThrowExpressionRule).VisitThrowExpression(Model, visitInfo, node, Result),
		() => base.VisitThrowExpression(node),
		() => Tuple.Create(default(VirtualValuesContainer), default(List<VirtualValuesContainer>)),
		containers => VirtualValuesProcessor.AfterProcessThrowExpression(node));

	/// <summary>
	/// The try statement opens the container of the try block; the catch and finally containers
	/// live on its TryVisitInfo, which AfterProcessTryStatement merges.
	/// </summary>
	public override void VisitTryStatement(TryStatementSyntax node) => CommonVisit(
		typeof(IVisitTryStatementRule),
		node,
		(rule, visitInfo) => (rule as IVisitTryStatementRule).VisitTryStatement(Model, visitInfo, node, Result),
		() => base.VisitTryStatement(node),
		() =>
		{
			// The try block's container comes back through out and becomes the tuple's first item,
			// and the list stays null. The after delegate does not read this two-item tuple; it
			// reads Item3 of what CommonVisit hands it and passes
			// TimeoutAndGlobalCancellationToken on to the merge.
			VirtualValuesProcessor.BeforeProcessTry(node, out var tryContainer);
			return Tuple.Create(tryContainer, default(List<VirtualValuesContainer>));
		},
		containers => VirtualValuesProcessor.AfterProcessTryStatement(node, containers.Item3, TimeoutAndGlobalCancellationToken));

	public override void VisitTypeOfExpression(TypeOfExpressionSyntax node) => CommonVisit(
		typeof(IVisitTypeOfExpressionRule),
		node,
		(rule, visitInfo) => (rule as IVisitTypeOfExpressionRule).VisitTypeOfExpression(Model, visitInfo, node, Result),
		() => base.VisitTypeOfExpression(node));

	public override void VisitTypeParameter(TypeParameterSyntax node) => CommonVisit(
		typeof(IVisitTypeParameterRule),
		node,
		(rule, visitInfo) => (rule as IVisitTypeParameterRule).VisitTypeParameter(Model, visitInfo, node, Result),
		() => base.VisitTypeParameter(node));

	public override void VisitTypeParameterConstraintClause(TypeParameterConstraintClauseSyntax node) => CommonVisit(
		typeof(IVisitTypeParameterConstraintClauseRule),
		node,
		(rule, visitInfo) => (rule as IVisitTypeParameterConstraintClauseRule).VisitTypeParameterConstraintClause(Model, visitInfo, node, Result),
		() => base.VisitTypeParameterConstraintClause(node));

	public override void VisitTypeParameterList(TypeParameterListSyntax node) => CommonVisit(
		typeof(IVisitTypeParameterListRule),
		node,
		(rule, visitInfo) => (rule as IVisitTypeParameterListRule).VisitTypeParameterList(Model, visitInfo, node, Result),
		() => base.VisitTypeParameterList(node));

	public override void VisitUndefDirectiveTrivia(UndefDirectiveTriviaSyntax node) => CommonVisit(
		typeof(IVisitUndefDirectiveTriviaRule),
		node,
		(rule, visitInfo) => (rule as IVisitUndefDirectiveTriviaRule).VisitUndefDirectiveTrivia(Model, visitInfo, node, Result),
		() => base.VisitUndefDirectiveTrivia(node));

	/// <summary>
	/// The values tracked before an unsafe block are reset, as pointers may change any of them.
	/// </summary>
	public override void VisitUnsafeStatement(UnsafeStatementSyntax node) => CommonVisit(
		typeof(IVisitUnsafeStatementRule),
		node,
		(rule, visitInfo) => (rule as IVisitUnsafeStatementRule).VisitUnsafeStatement(Model, visitInfo, node, Result),
		() => base.VisitUnsafeStatement(node),
		() =>
		{
			// The reset is done here in the before delegate, and the tuple carries no container.
			// No after delegate is passed, so no later processor call pairs with this one.
			VirtualValuesProcessor.ProcessUnsafe(node);
			return Tuple.Create(default(VirtualValuesContainer), default(List<VirtualValuesContainer>));
		});

	public override void VisitUsingDirective(UsingDirectiveSyntax node) => CommonVisit(
		typeof(IVisitUsingDirectiveRule),
		node,
		(rule, visitInfo) => (rule as IVisitUsingDirectiveRule).VisitUsingDirective(Model, visitInfo, node, Result),
		() => base.VisitUsingDirective(node));

	/// <summary>
	/// The resources declared by a using statement are visible inside it.
	/// </summary>
	public override void VisitUsingStatement(UsingStatementSyntax node) => CommonVisit(
		typeof(IVisitUsingStatementRule),
		node,
		(rule, visitInfo) => (rule as IVisitUsingStatementRule).VisitUsingStatement(Model, visitInfo, node, Result),
		() => base.VisitUsingStatement(node),
		() =>
		{
			// BeforeProcessUsing and AfterProcessUsing take the same node, and the tuple carries
			// nothing, so nothing passes between them through CommonVisit.
			VirtualValuesProcessor.BeforeProcessUsing(node);
			// visibleVariables is built only when the statement declares its resources. For using
			// (var a = Open(), b = Open()) it gives a container over a and b, while using (stream)
			// has a null Declaration and passes null.
			return Tuple.Create(default(VirtualValuesContainer), default(List<VirtualValuesContainer>));
		},
		containers => VirtualValuesProcessor.AfterProcessUsing(node),
		visibleVariables: node.Declaration?.Variables != null ? new VisibleVariablesContainer(node, node.Declaration.Variables) : null);

	public override void VisitVariableDeclaration(VariableDeclarationSyntax node) => CommonVisit(
		typeof(IVisitVariableDeclarationRule),
		node,
		(rule, visitInfo) => (rule as IVisitVariableDeclarationRule).VisitVariableDeclaration(Model, visitInfo, node, Result),
		() => base.VisitVariableDeclaration(node));

	public override void VisitVariableDeclarator(VariableDeclaratorSyntax node) => CommonVisit(
		typeof(IVisitVariableDeclaratorRule),
		node,
		(rule, visitInfo) => (rule as IVisitVariableDeclaratorRule).VisitVariableDeclarator(Model, visitInfo, node, Result),
		() => base.VisitVariableDeclarator(node),
		() =>
		{
			// Declarators get a before and an after call on the same node with no container in the
			// tuple, unlike the while loop, which hands its container from one call to the other.
			VirtualValuesProcessor.BeforeProcessVariableDeclarator(node);
			return Tuple.Create(default(VirtualValuesContainer), default(List<VirtualValuesContainer>));
		},
		containers => VirtualValuesProcessor.AfterProcessVariableDeclarator(node));

	public override void VisitWarningDirectiveTrivia(WarningDirectiveTriviaSyntax node) => CommonVisit(
		typeof(IVisitWarningDirectiveTriviaRule),
		node,
		(rule, visitInfo) => (rule as IVisitWarningDirectiveTriviaRule).VisitWarningDirectiveTrivia(Model, visitInfo, node, Result),
		() => base.VisitWarningDirectiveTrivia(node));

	public override void VisitWhereClause(WhereClauseSyntax node) => CommonVisit(
		typeof(IVisitWhereClauseRule),
		node,
		(rule, visitInfo) => (rule as IVisitWhereClauseRule).VisitWhereClause(Model, visitInfo, node, Result),
		() => base.VisitWhereClause(node));

	/// <summary>
	/// As for the do statement, the container made before the loop is the one closed after it.
	/// </summary>
	public override void VisitWhileStatement(WhileStatementSyntax node)
	{
		// Both delegates capture this local: the before delegate fills it through out, and the
		// after delegate passes that same container to AfterProcessWhile. If the before delegate
		// has not run, the after delegate passes null.
		VirtualValuesContainer whileContainer = null;

		// CommonVisit is called as a statement here, not as an expression body, because the local
		// must be declared before the delegates that capture it.
		CommonVisit(
			typeof(IVisitWhileStatementRule),
			node,
			(rule, visitInfo) => (rule as IVisitWhileStatementRule).VisitWhileStatement(Model, visitInfo, node, Result),
			() => base.VisitWhileStatement(node),
			() =>
			{
				// Assigning through out writes the captured local, so the container reaches
				// AfterProcessWhile without going through CommonVisit.
				VirtualValuesProcessor.BeforeProcessWhile(node, out whileContainer);
				return Tuple.Create(whileContainer, default(List<VirtualValuesContainer>));
			},
			containers => VirtualValuesProcessor.AfterProcessWhile(node, whileContainer));
	}

	/// <summary>
	/// The Xml overrides from here to the text attribute take the plain form: they run rules on XML
	/// syntax nodes and walk their children without touching tracked values.
	/// </summary>
	public override void VisitXmlCDataSection(XmlCDataSectionSyntax node) => CommonVisit(
		typeof(IVisitXmlCDataSectionRule),
		node,
		(rule, visitInfo) => (rule as IVisitXmlCDataSectionRule).VisitXmlCDataSection(Model, visitInfo, node, Result),
		() => base.VisitXmlCDataSection(node));

	public override void VisitXmlComment(XmlCommentSyntax node) => CommonVisit(
		typeof(IVisitXmlCommentRule),
		node,
		(rule, visitInfo) => (rule as IVisitXmlCommentRule).VisitXmlComment(Model, visitInfo, node, Result),
		() => base.VisitXmlComment(node));

	public override void VisitXmlCrefAttribute(XmlCrefAttributeSyntax node) => CommonVisit(
		typeof(IVisitXmlCrefAttributeRule),
		node,
		(rule, visitInfo) => (rule as IVisitXmlCrefAttributeRule).VisitXmlCrefAttribute(Model, visitInfo, node, Result),
		() => base.VisitXmlCrefAttribute(node));

	public override void VisitXmlElement(XmlElementSyntax node) => CommonVisit(
		typeof(IVisitXmlElementRule),
		node,
		(rule, visitInfo) => (rule as IVisitXmlElementRule).VisitXmlElement(Model, visitInfo, node, Result),
		() => base.VisitXmlElement(node));

	public override void VisitXmlElementEndTag(XmlElementEndTagSyntax node) => CommonVisit(
		typeof(IVisitXmlElementEndTagRule),
		node,
		(rule, visitInfo) => (rule as IVisitXmlElementEndTagRule).VisitXmlElementEndTag(Model, visitInfo, node, Result),
		() => base.VisitXmlElementEndTag(node));

	public override void VisitXmlElementStartTag(XmlElementStartTagSyntax node) => CommonVisit(
		typeof(IVisitXmlElementStartTagRule),
		node,
		(rule, visitInfo) => (rule as IVisitXmlElementStartTagRule).VisitXmlElementStartTag(Model, visitInfo, node, Result),
		() => base.VisitXmlElementStartTag(node));

	public override void VisitXmlEmptyElement(XmlEmptyElementSyntax node) => CommonVisit(
		typeof(IVisitXmlEmptyElementRule),
		node,
		(rule, visitInfo) => (rule as IVisitXmlEmptyElementRule).VisitXmlEmptyElement(Model, visitInfo, node, Result),
		() => base.VisitXmlEmptyElement(node));

	public override void VisitXmlName(XmlNameSyntax node) => CommonVisit(
		typeof(IVisitXmlNameRule),
		node,
		(rule, visitInfo) => (rule as IVisitXmlNameRule).VisitXmlName(Model, visitInfo, node, Result),
		() => base.VisitXmlName(node));

	public override void VisitXmlNameAttribute(XmlNameAttributeSyntax node) => CommonVisit(
		typeof(IVisitXmlNameAttributeRule),
		node,
		(rule, visitInfo) => (rule as IVisitXmlNameAttributeRule).VisitXmlNameAttribute(Model, visitInfo, node, Result),
		() => base.VisitXmlNameAttribute(node));

	public override void VisitXmlPrefix(XmlPrefixSyntax node) => CommonVisit(
		typeof(IVisitXmlPrefixRule),
		node,
		(rule, visitInfo) => (rule as IVisitXmlPrefixRule).VisitXmlPrefix(Model, visitInfo, node, Result),
		() => base.VisitXmlPrefix(node));

	public override void VisitXmlProcessingInstruction(XmlProcessingInstructionSyntax node) => CommonVisit(
		typeof(IVisitXmlProcessingInstructionRule),
		node,
		(rule, visitInfo) => (rule as IVisitXmlProcessingInstructionRule).VisitXmlProcessingInstruction(Model, visitInfo, node, Result),
		() => base.VisitXmlProcessingInstruction(node));

	public override void VisitXmlText(XmlTextSyntax node) => CommonVisit(
		typeof(IVisitXmlTextRule),
		node,
		(rule, visitInfo) => (rule as IVisitXmlTextRule).VisitXmlText(Model, visitInfo, node, Result),
		() => base.VisitXmlText(node));

	public override void VisitXmlTextAttribute(XmlTextAttributeSyntax node) => CommonVisit(
		typeof(IVisitXmlTextAttributeRule),
		node,
		(rule, visitInfo) => (rule as IVisitXmlTextAttributeRule).VisitXmlTextAttribute(Model, visitInfo, node, Result),
		() => base.VisitXmlTextAttribute(node));

	/// <summary>
	/// Same shape as the throw expression: an empty before delegate keeps the argument order, and
	/// only AfterProcessYieldStatement does any work.
	/// </summary>
	public override void VisitYieldStatement(YieldStatementSyntax node) => CommonVisit(
		typeof(IVisitYieldStatementRule),
		node,
		(rule, visitInfo) => (rule as IVisitYieldStatementRule).VisitYieldStatement(Model, visitInfo, node, Result),
		() => base.VisitYieldStatement(node),
		() => Tuple.Create(default(VirtualValuesContainer), default(List<VirtualValuesContainer>)),
		containers => VirtualValuesProcessor.AfterProcessYieldStatement(node));
}
