/*
 * Gives the rules walker private forwarders that each run CSharpSyntaxWalker's own Visit method
 * for one node kind. Each call is written as base.VisitX, so it binds non-virtually to the base
 * walker and reaches the default traversal even if this class has its own VisitX for that kind.
 * The default traversal goes through the node's child nodes in source order and sends each one
 * back through Visit, and so into whatever overrides the class has. Tokens and structured trivia
 * are reached only as far as the walker's depth setting allows. DebuggerHidden keeps the debugger
 * from stopping or holding breakpoints inside these one-line methods.
 */
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using System;
using System.Diagnostics;

namespace BelraVex.ObmeRix.Analyzer.Core.Walkers;

public partial class CSharpRulesWalker : CSharpSyntaxWalker, IDisposable
{
    /// <summary>
    /// A continue statement has no child nodes, only the keyword and semicolon tokens, so the base
    /// walk reaches those tokens only when the depth includes tokens.
    /// </summary>
    [DebuggerHidden]
    private void BaseVisitContinueStatement(ContinueStatementSyntax node)
    {
        base.VisitContinueStatement(node);
    }

    /// <summary>
    /// The base walk visits attribute lists, the target type, the parameter list and then the block
    /// body or expression body, in the order they appear in source.
    /// </summary>
    [DebuggerHidden]
    private void BaseVisitConversionOperatorDeclaration(ConversionOperatorDeclarationSyntax node)
    {
        base.VisitConversionOperatorDeclaration(node);
    }

    /// <summary>
    /// Cref nodes like this one exist only inside documentation comment trivia. The walk therefore
    /// reaches them only when the walker's depth is StructuredTrivia.
    /// </summary>
    [DebuggerHidden]
    private void BaseVisitConversionOperatorMemberCref(ConversionOperatorMemberCrefSyntax node)
    {
        base.VisitConversionOperatorMemberCref(node);
    }

    /// <summary>
    /// Covers the square-bracket parameter list of an indexer cref. The round-bracket form goes
    /// through the CrefParameterList forwarder instead.
    /// </summary>
    [DebuggerHidden]
    private void BaseVisitCrefBracketedParameterList(CrefBracketedParameterListSyntax node)
    {
        base.VisitCrefBracketedParameterList(node);
    }

    [DebuggerHidden]
    private void BaseVisitCrefParameter(CrefParameterSyntax node)
    {
        base.VisitCrefParameter(node);
    }

    [DebuggerHidden]
    private void BaseVisitCrefParameterList(CrefParameterListSyntax node)
    {
        base.VisitCrefParameterList(node);
    }

    /// <summary>
    /// For default(T), the base walk visits the type in the parentheses. A bare default literal is
    /// a LiteralExpression and goes through that forwarder instead.
    /// </summary>
    [DebuggerHidden]
    private void BaseVisitDefaultExpression(DefaultExpressionSyntax node)
    {
        base.VisitDefaultExpression(node);
    }

    /// <summary>
    /// A default switch label holds only tokens, so this adds no child nodes to the walk.
    /// </summary>
    [DebuggerHidden]
    private void BaseVisitDefaultSwitchLabel(DefaultSwitchLabelSyntax node)
    {
        base.VisitDefaultSwitchLabel(node);
    }

    /// <summary>
    /// Directive trivia such as #define is structured trivia and is visited only at
    /// StructuredTrivia depth. At a lower depth the walk never calls this.
    /// </summary>
    [DebuggerHidden]
    private void BaseVisitDefineDirectiveTrivia(DefineDirectiveTriviaSyntax node)
    {
        base.VisitDefineDirectiveTrivia(node);
    }

    [DebuggerHidden]
    private void BaseVisitDelegateDeclaration(DelegateDeclarationSyntax node)
    {
        base.VisitDelegateDeclaration(node);
    }

    [DebuggerHidden]
    private void BaseVisitDestructorDeclaration(DestructorDeclarationSyntax node)
    {
        base.VisitDestructorDeclaration(node);
    }

    [DebuggerHidden]
    private void BaseVisitDocumentationCommentTrivia(DocumentationCommentTriviaSyntax node)
    {
        base.VisitDocumentationCommentTrivia(node);
    }

    /// <summary>
    /// Children come in source order, so the loop body is visited before the while condition, even
    /// though the condition is what runs after each pass.
    /// </summary>
    [DebuggerHidden]
    private void BaseVisitDoStatement(DoStatementSyntax node)
    {
        base.VisitDoStatement(node);
    }

    [DebuggerHidden]
    private void BaseVisitElementAccessExpression(ElementAccessExpressionSyntax node)
    {
        base.VisitElementAccessExpression(node);
    }

    /// <summary>
    /// Covers the [i] part of a conditional access such as a?[i]. The base walk visits its
    /// bracketed argument list.
    /// </summary>
    [DebuggerHidden]
    private void BaseVisitElementBindingExpression(ElementBindingExpressionSyntax node)
    {
        base.VisitElementBindingExpression(node);
    }

    [DebuggerHidden]
    private void BaseVisitElifDirectiveTrivia(ElifDirectiveTriviaSyntax node)
    {
        base.VisitElifDirectiveTrivia(node);
    }

    /// <summary>
    /// The else clause's statement can itself be an IfStatement, so forwarding here carries the
    /// walk into each link of an else-if chain in turn.
    /// </summary>
    [DebuggerHidden]
    private void BaseVisitElseClause(ElseClauseSyntax node)
    {
        base.VisitElseClause(node);
    }

    [DebuggerHidden]
    private void BaseVisitElseDirectiveTrivia(ElseDirectiveTriviaSyntax node)
    {
        base.VisitElseDirectiveTrivia(node);
    }

    /// <summary>
    /// An empty statement is only a semicolon token and has no child nodes.
    /// </summary>
    [DebuggerHidden]
    private void BaseVisitEmptyStatement(EmptyStatementSyntax node)
    {
        base.VisitEmptyStatement(node);
    }

    [DebuggerHidden]
    private void BaseVisitEndIfDirectiveTrivia(EndIfDirectiveTriviaSyntax node)
    {
        base.VisitEndIfDirectiveTrivia(node);
    }

    [DebuggerHidden]
    private void BaseVisitEndRegionDirectiveTrivia(EndRegionDirectiveTriviaSyntax node)
    {
        base.VisitEndRegionDirectiveTrivia(node);
    }

    [DebuggerHidden]
    private void BaseVisitEnumDeclaration(EnumDeclarationSyntax node)
    {
        base.VisitEnumDeclaration(node);
    }

    /// <summary>
    /// The base walk visits the member's attributes and any EqualsValueClause that holds its
    /// explicit value.
    /// </summary>
    [DebuggerHidden]
    private void BaseVisitEnumMemberDeclaration(EnumMemberDeclarationSyntax node)
    {
        base.VisitEnumMemberDeclaration(node);
    }

    [DebuggerHidden]
    private void BaseVisitEqualsValueClause(EqualsValueClauseSyntax node)
    {
        base.VisitEqualsValueClause(node);
    }

    [DebuggerHidden]
    private void BaseVisitErrorDirectiveTrivia(ErrorDirectiveTriviaSyntax node)
    {
        base.VisitErrorDirectiveTrivia(node);
    }

    [DebuggerHidden]
    private void BaseVisitEventDeclaration(EventDeclarationSyntax node)
    {
        base.VisitEventDeclaration(node);
    }

    [DebuggerHidden]
    private void BaseVisitEventFieldDeclaration(EventFieldDeclarationSyntax node)
    {
        base.VisitEventFieldDeclaration(node);
    }

    /// <summary>
    /// Covers the interface name in explicit implementations such as IDisposable.Dispose. The base
    /// walk visits that name.
    /// </summary>
    [DebuggerHidden]
    private void BaseVisitExplicitInterfaceSpecifier(ExplicitInterfaceSpecifierSyntax node)
    {
        base.VisitExplicitInterfaceSpecifier(node);
    }

    [DebuggerHidden]
    private void BaseVisitExpressionStatement(ExpressionStatementSyntax node)
    {
        base.VisitExpressionStatement(node);
    }

    [DebuggerHidden]
    private void BaseVisitExternAliasDirective(ExternAliasDirectiveSyntax node)
    {
        base.VisitExternAliasDirective(node);
    }

    [DebuggerHidden]
    private void BaseVisitFieldDeclaration(FieldDeclarationSyntax node)
    {
        base.VisitFieldDeclaration(node);
    }

    [DebuggerHidden]
    private void BaseVisitFinallyClause(FinallyClauseSyntax node)
    {
        base.VisitFinallyClause(node);
    }

    [DebuggerHidden]
    private void BaseVisitFixedStatement(FixedStatementSyntax node)
    {
        base.VisitFixedStatement(node);
    }

    /// <summary>
    /// Covers foreach with a single declared variable. The deconstructing form, foreach (var (a, b)
    /// in x), is a ForEachVariableStatement and uses the next forwarder.
    /// </summary>
    [DebuggerHidden]
    private void BaseVisitForEachStatement(ForEachStatementSyntax node)
    {
        base.VisitForEachStatement(node);
    }

    [DebuggerHidden]
    private void BaseVisitForEachVariableStatement(ForEachVariableStatementSyntax node)
    {
        base.VisitForEachVariableStatement(node);
    }

    /// <summary>
    /// Children come in source order: declaration, initializers, condition, incrementors and then
    /// the body. So the incrementors are visited before the body, although they run after it.
    /// </summary>
    [DebuggerHidden]
    private void BaseVisitForStatement(ForStatementSyntax node)
    {
        base.VisitForStatement(node);
    }

    [DebuggerHidden]
    private void BaseVisitFromClause(FromClauseSyntax node)
    {
        base.VisitFromClause(node);
    }

    [DebuggerHidden]
    private void BaseVisitGenericName(GenericNameSyntax node)
    {
        base.VisitGenericName(node);
    }

    /// <summary>
    /// Top-level statements outside any type are each wrapped in a GlobalStatement. The base walk
    /// visits the wrapped statement.
    /// </summary>
    [DebuggerHidden]
    private void BaseVisitGlobalStatement(GlobalStatementSyntax node)
    {
        base.VisitGlobalStatement(node);
    }

    [DebuggerHidden]
    private void BaseVisitGotoStatement(GotoStatementSyntax node)
    {
        base.VisitGotoStatement(node);
    }

    [DebuggerHidden]
    private void BaseVisitGroupClause(GroupClauseSyntax node)
    {
        base.VisitGroupClause(node);
    }

    /// <summary>
    /// An identifier name holds only its identifier token.
    /// </summary>
    [DebuggerHidden]
    private void BaseVisitIdentifierName(IdentifierNameSyntax node)
    {
        base.VisitIdentifierName(node);
    }

    [DebuggerHidden]
    private void BaseVisitIfDirectiveTrivia(IfDirectiveTriviaSyntax node)
    {
        base.VisitIfDirectiveTrivia(node);
    }

    /// <summary>
    /// The base walk visits the condition, then the statement, then the else clause if there is
    /// one.
    /// </summary>
    [DebuggerHidden]
    private void BaseVisitIfStatement(IfStatementSyntax node)
    {
        base.VisitIfStatement(node);
    }

    [DebuggerHidden]
    private void BaseVisitImplicitArrayCreationExpression(ImplicitArrayCreationExpressionSyntax node)
    {
        base.VisitImplicitArrayCreationExpression(node);
    }

    [DebuggerHidden]
    private void BaseVisitImplicitElementAccess(ImplicitElementAccessSyntax node)
    {
        base.VisitImplicitElementAccess(node);
    }

    /// <summary>
    /// The parser produces incomplete members for invalid member text. The base walk still visits
    /// whatever attributes and type they hold.
    /// </summary>
    [DebuggerHidden]
    private void BaseVisitIncompleteMember(IncompleteMemberSyntax node)
    {
        base.VisitIncompleteMember(node);
    }

    [DebuggerHidden]
    private void BaseVisitIndexerDeclaration(IndexerDeclarationSyntax node)
    {
        base.VisitIndexerDeclaration(node);
    }

    [DebuggerHidden]
    private void BaseVisitIndexerMemberCref(IndexerMemberCrefSyntax node)
    {
        base.VisitIndexerMemberCref(node);
    }

    [DebuggerHidden]
    private void BaseVisitInitializerExpression(InitializerExpressionSyntax node)
    {
        base.VisitInitializerExpression(node);
    }

    [DebuggerHidden]
    private void BaseVisitInterfaceDeclaration(InterfaceDeclarationSyntax node)
    {
        base.VisitInterfaceDeclaration(node);
    }

    /// <summary>
    /// The contents of an interpolated string are a sequence of InterpolatedStringText and
    /// Interpolation nodes, visited in source order.
    /// </summary>
    [DebuggerHidden]
    private void BaseVisitInterpolatedStringExpression(InterpolatedStringExpressionSyntax node)
    {
        base.VisitInterpolatedStringExpression(node);
    }

    [DebuggerHidden]
    private void BaseVisitInterpolatedStringText(InterpolatedStringTextSyntax node)
    {
        base.VisitInterpolatedStringText(node);
    }

    /// <summary>
    /// The base walk visits the interpolated expression, then the alignment clause and format
    /// clause if present.
    /// </summary>
    [DebuggerHidden]
    private void BaseVisitInterpolation(InterpolationSyntax node)
    {
        base.VisitInterpolation(node);
    }

    [DebuggerHidden]
    private void BaseVisitInterpolationAlignmentClause(InterpolationAlignmentClauseSyntax node)
    {
        base.VisitInterpolationAlignmentClause(node);
    }

    [DebuggerHidden]
    private void BaseVisitInterpolationFormatClause(InterpolationFormatClauseSyntax node)
    {
        base.VisitInterpolationFormatClause(node);
    }

    /// <summary>
    /// The base walk visits each argument of the tuple in order.
    /// </summary>
    [DebuggerHidden]
    private void BaseVisitTupleExpression(TupleExpressionSyntax node)
    {
        base.VisitTupleExpression(node);
    }

    /// <summary>
    /// The base walk visits the invoked expression before the argument list. So for a.M(x), the
    /// member access is visited before x.
    /// </summary>
    [DebuggerHidden]
    private void BaseVisitInvocationExpression(InvocationExpressionSyntax node)
    {
        base.VisitInvocationExpression(node);
    }

    [DebuggerHidden]
    private void BaseVisitJoinClause(JoinClauseSyntax node)
    {
        base.VisitJoinClause(node);
    }

    [DebuggerHidden]
    private void BaseVisitJoinIntoClause(JoinIntoClauseSyntax node)
    {
        base.VisitJoinIntoClause(node);
    }

    /// <summary>
    /// The base walk visits the labelled statement, which may be any statement kind.
    /// </summary>
    [DebuggerHidden]
    private void BaseVisitLabeledStatement(LabeledStatementSyntax node)
    {
        base.VisitLabeledStatement(node);
    }

    [DebuggerHidden]
    private void BaseVisitLetClause(LetClauseSyntax node)
    {
        base.VisitLetClause(node);
    }

    [DebuggerHidden]
    private void BaseVisitLineDirectiveTrivia(LineDirectiveTriviaSyntax node)
    {
        base.VisitLineDirectiveTrivia(node);
    }

    [DebuggerHidden]
    private void BaseVisitLiteralExpression(LiteralExpressionSyntax node)
    {
        base.VisitLiteralExpression(node);
    }

    [DebuggerHidden]
    private void BaseVisitLocalDeclarationStatement(LocalDeclarationStatementSyntax node)
    {
        base.VisitLocalDeclarationStatement(node);
    }

    [DebuggerHidden]
    private void BaseVisitLockStatement(LockStatementSyntax node)
    {
        base.VisitLockStatement(node);
    }

    /// <summary>
    /// A local function's body is walked as part of the enclosing member's walk, not separately.
    /// </summary>
    [DebuggerHidden]
    private void BaseVisitLocalFunctionStatement(LocalFunctionStatementSyntax node)
    {
        base.VisitLocalFunctionStatement(node);
    }

    /// <summary>
    /// __makeref, __reftype and __refvalue are the typed-reference keywords. Each of the three
    /// forwarders visits the operand expressions and, for __refvalue, the type.
    /// </summary>
    [DebuggerHidden]
    private void BaseVisitMakeRefExpression(MakeRefExpressionSyntax node)
    {
        base.VisitMakeRefExpression(node);
    }

    /// <summary>
    /// The base walk visits the left expression and then the name. For a.b.c, the outer access
    /// (a.b).c is visited first, then a.b, then a.
    /// </summary>
    [DebuggerHidden]
    private void BaseVisitMemberAccessExpression(MemberAccessExpressionSyntax node)
    {
        base.VisitMemberAccessExpression(node);
    }

    [DebuggerHidden]
    private void BaseVisitMemberBindingExpression(MemberBindingExpressionSyntax node)
    {
        base.VisitMemberBindingExpression(node);
    }

    [DebuggerHidden]
    private void BaseVisitMethodDeclaration(MethodDeclarationSyntax node)
    {
        base.VisitMethodDeclaration(node);
    }

    [DebuggerHidden]
    private void BaseVisitNameColon(NameColonSyntax node)
    {
        base.VisitNameColon(node);
    }

    [DebuggerHidden]
    private void BaseVisitNameEquals(NameEqualsSyntax node)
    {
        base.VisitNameEquals(node);
    }

    [DebuggerHidden]
    private void BaseVisitNameMemberCref(NameMemberCrefSyntax node)
    {
        base.VisitNameMemberCref(node);
    }

    /// <summary>
    /// Only block-scoped namespace declarations arrive here. A file-scoped namespace like the one
    /// above is a different node type.
    /// </summary>
    [DebuggerHidden]
    private void BaseVisitNamespaceDeclaration(NamespaceDeclarationSyntax node)
    {
        base.VisitNamespaceDeclaration(node);
    }

    [DebuggerHidden]
    private void BaseVisitNullableType(NullableTypeSyntax node)
    {
        base.VisitNullableType(node);
    }

    [DebuggerHidden]
    private void BaseVisitObjectCreationExpression(ObjectCreationExpressionSyntax node)
    {
        base.VisitObjectCreationExpression(node);
    }

    /// <summary>
    /// Covers target-typed new(), which has no type node, so only the argument list and initializer
    /// are walked.
    /// </summary>
    [DebuggerHidden]
    private void BaseVisitImplicitObjectCreationExpression(ImplicitObjectCreationExpressionSyntax node)
    {
        base.VisitImplicitObjectCreationExpression(node);
    }

    /// <summary>
    /// Covers the empty size slot in forms like new int[] { 1 } and the empty type argument in
    /// typeof(List&lt;&gt;). Both hold only an omitted token.
    /// </summary>
    [DebuggerHidden]
    private void BaseVisitOmittedArraySizeExpression(OmittedArraySizeExpressionSyntax node)
    {
        base.VisitOmittedArraySizeExpression(node);
    }

    [DebuggerHidden]
    private void BaseVisitOmittedTypeArgument(OmittedTypeArgumentSyntax node)
    {
        base.VisitOmittedTypeArgument(node);
    }

    [DebuggerHidden]
    private void BaseVisitOperatorDeclaration(OperatorDeclarationSyntax node)
    {
        base.VisitOperatorDeclaration(node);
    }

    [DebuggerHidden]
    private void BaseVisitOperatorMemberCref(OperatorMemberCrefSyntax node)
    {
        base.VisitOperatorMemberCref(node);
    }

    [DebuggerHidden]
    private void BaseVisitOrderByClause(OrderByClauseSyntax node)
    {
        base.VisitOrderByClause(node);
    }

    [DebuggerHidden]
    private void BaseVisitOrdering(OrderingSyntax node)
    {
        base.VisitOrdering(node);
    }

    [DebuggerHidden]
    private void BaseVisitParameter(ParameterSyntax node)
    {
        base.VisitParameter(node);
    }

    [DebuggerHidden]
    private void BaseVisitParameterList(ParameterListSyntax node)
    {
        base.VisitParameterList(node);
    }

    /// <summary>
    /// The base walk visits the inner expression, so parentheses add a level of nesting but do not
    /// change which expressions are reached.
    /// </summary>
    [DebuggerHidden]
    private void BaseVisitParenthesizedExpression(ParenthesizedExpressionSyntax node)
    {
        base.VisitParenthesizedExpression(node);
    }

    /// <summary>
    /// Lambdas with a parenthesized parameter list land here. A single parameter with no
    /// parentheses goes to the SimpleLambdaExpression forwarder.
    /// </summary>
    [DebuggerHidden]
    private void BaseVisitParenthesizedLambdaExpression(ParenthesizedLambdaExpressionSyntax node)
    {
        base.VisitParenthesizedLambdaExpression(node);
    }

    [DebuggerHidden]
    private void BaseVisitPointerType(PointerTypeSyntax node)
    {
        base.VisitPointerType(node);
    }

    /// <summary>
    /// Postfix forms such as x++ and the null-forgiving x! share this node kind. The base walk
    /// visits the operand.
    /// </summary>
    [DebuggerHidden]
    private void BaseVisitPostfixUnaryExpression(PostfixUnaryExpressionSyntax node)
    {
        base.VisitPostfixUnaryExpression(node);
    }

    [DebuggerHidden]
    private void BaseVisitPragmaChecksumDirectiveTrivia(PragmaChecksumDirectiveTriviaSyntax node)
    {
        base.VisitPragmaChecksumDirectiveTrivia(node);
    }

    [DebuggerHidden]
    private void BaseVisitPragmaWarningDirectiveTrivia(PragmaWarningDirectiveTriviaSyntax node)
    {
        base.VisitPragmaWarningDirectiveTrivia(node);
    }

    [DebuggerHidden]
    private void BaseVisitPredefinedType(PredefinedTypeSyntax node)
    {
        base.VisitPredefinedType(node);
    }

    [DebuggerHidden]
    private void BaseVisitPrefixUnaryExpression(PrefixUnaryExpressionSyntax node)
    {
        base.VisitPrefixUnaryExpression(node);
    }

    [DebuggerHidden]
    private void BaseVisitPropertyDeclaration(PropertyDeclarationSyntax node)
    {
        base.VisitPropertyDeclaration(node);
    }

    [DebuggerHidden]
    private void BaseVisitQualifiedCref(QualifiedCrefSyntax node)
    {
        base.VisitQualifiedCref(node);
    }

    /// <summary>
    /// The base walk visits the left part before the right. For A.B.C, the left part is itself the
    /// qualified name A.B.
    /// </summary>
    [DebuggerHidden]
    private void BaseVisitQualifiedName(QualifiedNameSyntax node)
    {
        base.VisitQualifiedName(node);
    }

    [DebuggerHidden]
    private void BaseVisitQueryBody(QueryBodySyntax node)
    {
        base.VisitQueryBody(node);
    }

    [DebuggerHidden]
    private void BaseVisitQueryContinuation(QueryContinuationSyntax node)
    {
        base.VisitQueryContinuation(node);
    }

    /// <summary>
    /// A query is walked as its first from clause and then its body. The body holds the further
    /// clauses, the select or group clause, and any into continuation, which carries its own body.
    /// </summary>
    [DebuggerHidden]
    private void BaseVisitQueryExpression(QueryExpressionSyntax node)
    {
        base.VisitQueryExpression(node);
    }

    [DebuggerHidden]
    private void BaseVisitReferenceDirectiveTrivia(ReferenceDirectiveTriviaSyntax node)
    {
        base.VisitReferenceDirectiveTrivia(node);
    }

    [DebuggerHidden]
    private void BaseVisitRefTypeExpression(RefTypeExpressionSyntax node)
    {
        base.VisitRefTypeExpression(node);
    }

    [DebuggerHidden]
    private void BaseVisitRefValueExpression(RefValueExpressionSyntax node)
    {
        base.VisitRefValueExpression(node);
    }

    [DebuggerHidden]
    private void BaseVisitRegionDirectiveTrivia(RegionDirectiveTriviaSyntax node)
    {
        base.VisitRegionDirectiveTrivia(node);
    }

    [DebuggerHidden]
    private void BaseVisitReturnStatement(ReturnStatementSyntax node)
    {
        base.VisitReturnStatement(node);
    }

    [DebuggerHidden]
    private void BaseVisitSelectClause(SelectClauseSyntax node)
    {
        base.VisitSelectClause(node);
    }

    [DebuggerHidden]
    private void BaseVisitSimpleBaseType(SimpleBaseTypeSyntax node)
    {
        base.VisitSimpleBaseType(node);
    }

    [DebuggerHidden]
    private void BaseVisitSimpleLambdaExpression(SimpleLambdaExpressionSyntax node)
    {
        base.VisitSimpleLambdaExpression(node);
    }

    [DebuggerHidden]
    private void BaseVisitSizeOfExpression(SizeOfExpressionSyntax node)
    {
        base.VisitSizeOfExpression(node);
    }

    /// <summary>
    /// Skipped-tokens trivia holds tokens the parser could not place, such as stray text in broken
    /// code. It is walked only at StructuredTrivia depth.
    /// </summary>
    [DebuggerHidden]
    private void BaseVisitSkippedTokensTrivia(SkippedTokensTriviaSyntax node)
    {
        base.VisitSkippedTokensTrivia(node);
    }

    /// <summary>
    /// The base walk visits the array type, including its size expression, and then any
    /// initializer.
    /// </summary>
    [DebuggerHidden]
    private void BaseVisitStackAllocArrayCreationExpression(StackAllocArrayCreationExpressionSyntax node)
    {
        base.VisitStackAllocArrayCreationExpression(node);
    }

    /// <summary>
    /// The base walk visits attributes, type parameters, the base list, constraints and then each
    /// member. Member declarations therefore come back through Visit in declaration order.
    /// </summary>
    [DebuggerHidden]
    private void BaseVisitStructDeclaration(StructDeclarationSyntax node)
    {
        base.VisitStructDeclaration(node);
    }
}
