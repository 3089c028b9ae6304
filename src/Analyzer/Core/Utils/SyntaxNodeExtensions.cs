using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace BelraVex.ObmeRix.Analyzer.Core.Utils;

/// <summary>
/// Syntax helpers that need no semantic model: text, wrappers, parents and the position of a
/// node in the statements around it.
/// </summary>
public static partial class SyntaxNodeExtensions
{
    #region Text and lines

    /// <summary>
    /// The text of the node without its outer trivia; any run of trivia inside it (spaces, line
    /// breaks, comments) becomes one space, so equal code written in other layouts gives equal
    /// text.
    /// </summary>
    public static string GetNormalizedText(this SyntaxNode? node)
    {
        if (node is null)
        {
            return string.Empty;
        }

        var builder = new StringBuilder();
        SyntaxToken previous = default;
        foreach (var token in node.DescendantTokens(descendIntoTrivia: false))
        {
            if (builder.Length > 0 && (previous.HasTrailingTrivia && previous.TrailingTrivia.Any(IsSignificantTrivia)
                                       || token.HasLeadingTrivia && token.LeadingTrivia.Any(IsSignificantTrivia)))
            {
                builder.Append(' ');
            }

            builder.Append(token.Text);
            previous = token;
        }

        return builder.ToString();

        static bool IsSignificantTrivia(SyntaxTrivia trivia) => !trivia.IsKind(SyntaxKind.None);
    }

    public static string GetNormalizedText(this SyntaxToken token) => token.Text;

    /// <summary>
    /// The 1-based line of the start of the node in its file.
    /// </summary>
    public static int GetLineNumber(this SyntaxNode node) => LineNumberCalculation.GetLineNumber(node);

    public static int GetLineNumber(this SyntaxToken token) => LineNumberCalculation.GetLineNumber(token);

    /// <summary>
    /// The 1-based line of the end of the node in its file.
    /// </summary>
    public static int GetEndingLineNumber(this SyntaxNode node) => LineNumberCalculation.GetEndingLineNumber(node);

    /// <summary>
    /// The name that a call, creation or attribute is known by: the method, type or attribute
    /// name without its qualifier and type arguments.
    /// </summary>
    public static string GetTokenName(this SyntaxNode? node)
    {
        switch (node)
        {
            case null:
                return string.Empty;
            case InvocationExpressionSyntax invocation:
                return invocation.Expression.GetTokenName();
            case BaseObjectCreationExpressionSyntax creation when creation is ObjectCreationExpressionSyntax objectCreation:
                return objectCreation.Type.GetTokenName();
            case ImplicitObjectCreationExpressionSyntax:
                return "new";
            case AttributeSyntax attribute:
                return attribute.Name.GetTokenName();
            case MemberAccessExpressionSyntax memberAccess:
                return memberAccess.Name.GetTokenName();
            case MemberBindingExpressionSyntax memberBinding:
                return memberBinding.Name.GetTokenName();
            case QualifiedNameSyntax qualifiedName:
                return qualifiedName.Right.GetTokenName();
            case AliasQualifiedNameSyntax aliasQualifiedName:
                return aliasQualifiedName.Name.GetTokenName();
            case SimpleNameSyntax simpleName:
                return simpleName.Identifier.ValueText;
            default:
                return node.GetNormalizedText();
        }
    }

    #endregion

    #region Wrappers

    private static SyntaxNode? Skip(SyntaxNode? node, bool parentheses, bool casts, bool asCasts, bool prefixUnary, bool suppressNullable)
    {
        while (node is not null)
        {
            switch (node)
            {
                case ParenthesizedExpressionSyntax parenthesized when parentheses:
                    node = parenthesized.Expression;
                    continue;
                case CastExpressionSyntax cast when casts:
                    node = cast.Expression;
                    continue;
                case BinaryExpressionSyntax binary when asCasts && binary.IsKind(SyntaxKind.AsExpression):
                    node = binary.Left;
                    continue;
                case PrefixUnaryExpressionSyntax prefix when prefixUnary:
                    node = prefix.Operand;
                    continue;
                case PostfixUnaryExpressionSyntax postfix when suppressNullable && postfix.IsKind(SyntaxKind.SuppressNullableWarningExpression):
                    node = postfix.Operand;
                    continue;
            }

            return node;
        }

        return null;
    }

    public static ExpressionSyntax? SkipParenthesize(this ExpressionSyntax? node) => (ExpressionSyntax?)Skip(node, true, false, false, false, false);
    public static SyntaxNode? SkipParenthesize(this SyntaxNode? node) => Skip(node, true, false, false, false, false);

    /// <summary>
    /// Skips the parentheses around a pattern: ((not null)) gives not null.
    /// </summary>
    public static PatternSyntax? SkipParenthesize(this PatternSyntax? pattern)
    {
        while (pattern is ParenthesizedPatternSyntax parenthesized)
        {
            pattern = parenthesized.Pattern;
        }

        return pattern;
    }

    public static ExpressionSyntax? SkipParenthesizeAndCast(this ExpressionSyntax? node) => (ExpressionSyntax?)Skip(node, true, true, false, false, false);
    public static SyntaxNode? SkipParenthesizeAndCast(this SyntaxNode? node) => Skip(node, true, true, false, false, false);
    public static T? SkipParenthesizeAndCast<T>(this SyntaxNode? node) where T : SyntaxNode => Skip(node, true, true, false, false, false) as T;

    /// <summary>
    /// Skips parentheses, casts and 'as' casts, as many as are nested.
    /// </summary>
    public static ExpressionSyntax? SkipParenthesizeCastAndAs(this ExpressionSyntax? node) => (ExpressionSyntax?)Skip(node, true, true, true, false, false);
    public static SyntaxNode? SkipParenthesizeCastAndAs(this SyntaxNode? node) => Skip(node, true, true, true, false, false);
    public static T? SkipParenthesizeCastAndAs<T>(this SyntaxNode? node) where T : SyntaxNode => Skip(node, true, true, true, false, false) as T;

    public static ExpressionSyntax? SkipParenthesizeCastAndPrefixUnary(this ExpressionSyntax? node) => (ExpressionSyntax?)Skip(node, true, true, false, true, false);
    public static ExpressionSyntax? SkipParenthesizeAndPrefixUnary(this ExpressionSyntax? node) => (ExpressionSyntax?)Skip(node, true, false, false, true, false);

    /// <summary>
    /// Skips the null-forgiving operator: x! gives x.
    /// </summary>
    public static ExpressionSyntax? SkipSuppressNullable(this ExpressionSyntax? node) => (ExpressionSyntax?)Skip(node, false, false, false, false, true);
    public static SyntaxNode? SkipSuppressNullable(this SyntaxNode? node) => Skip(node, false, false, false, false, true);

    /// <summary>
    /// The parentheses around the node, outermost first reached: (((x))) seen from x gives the
    /// outermost parenthesized expression; a node without parentheses gives itself.
    /// </summary>
    public static SyntaxNode SkipEnclosingParentheses(this SyntaxNode node)
    {
        while (node.Parent is ParenthesizedExpressionSyntax parent)
        {
            node = parent;
        }

        return node;
    }

    /// <summary>
    /// The enclosing parentheses and awaits of the node, outermost reached: await (x) seen from
    /// x gives the await expression.
    /// </summary>
    public static SyntaxNode SkipParentRoundBracketedAndAwaitableExpressions(this SyntaxNode node)
    {
        while (node.Parent is ParenthesizedExpressionSyntax or AwaitExpressionSyntax)
        {
            node = node.Parent;
        }

        return node;
    }

    /// <summary>
    /// Unwraps the kinds of wrapper the flags name (casts, 'as', element access, parentheses and
    /// the null-forgiving operator; all of them when none is named), as many as are nested.
    /// </summary>
    public static ExpressionSyntax? RetrieveExpression(this ExpressionSyntax? node, WrappingExpressions wrappers = WrappingExpressions.All)
        => (ExpressionSyntax?)((SyntaxNode?)node).RetrieveExpression(wrappers);

    public static SyntaxNode? RetrieveExpression(this SyntaxNode? node, WrappingExpressions wrappers)
    {
        while (node is not null)
        {
            switch (node)
            {
                case CastExpressionSyntax cast when (wrappers & WrappingExpressions.Cast) != 0:
                    node = cast.Expression;
                    continue;
                case BinaryExpressionSyntax binary when (wrappers & WrappingExpressions.CastAs) != 0 && binary.IsKind(SyntaxKind.AsExpression):
                    node = binary.Left;
                    continue;
                case ElementAccessExpressionSyntax elementAccess when (wrappers & WrappingExpressions.ElementAccess) != 0:
                    node = elementAccess.Expression;
                    continue;
                case ParenthesizedExpressionSyntax parenthesized when (wrappers & WrappingExpressions.Parenthesize) != 0:
                    node = parenthesized.Expression;
                    continue;
                case PostfixUnaryExpressionSyntax postfix when (wrappers & WrappingExpressions.SuppressNullable) != 0
                                                               && postfix.IsKind(SyntaxKind.SuppressNullableWarningExpression):
                    node = postfix.Operand;
                    continue;
            }

            return node;
        }

        return null;
    }

    /// <summary>
    /// The expression a node works on: the callee of a call, the receiver of a member or element
    /// access, the inner expression of a wrapper. A member binding (the .B of a?.B) has no
    /// receiver of its own, so the receiver of its conditional access is given.
    /// </summary>
    public static ExpressionSyntax? GetExpression(this SyntaxNode? node)
    {
        switch (node)
        {
            case InvocationExpressionSyntax invocation:
                return invocation.Expression;
            case MemberAccessExpressionSyntax memberAccess:
                return memberAccess.Expression;
            case ElementAccessExpressionSyntax elementAccess:
                return elementAccess.Expression;
            case ConditionalAccessExpressionSyntax conditionalAccess:
                return conditionalAccess.Expression;
            case MemberBindingExpressionSyntax or ElementBindingExpressionSyntax:
                return node.Ancestors().OfType<ConditionalAccessExpressionSyntax>()
                    .FirstOrDefault(c => c.WhenNotNull.Span.Contains(node.Span))?.Expression;
            case ParenthesizedExpressionSyntax parenthesized:
                return parenthesized.Expression;
            case CastExpressionSyntax cast:
                return cast.Expression;
            case ArgumentSyntax argument:
                return argument.Expression;
            case AwaitExpressionSyntax awaitExpression:
                return awaitExpression.Expression;
            case PostfixUnaryExpressionSyntax postfix:
                return postfix.Operand;
            case PrefixUnaryExpressionSyntax prefix:
                return prefix.Operand;
            case ExpressionStatementSyntax statement:
                return statement.Expression;
            case EqualsValueClauseSyntax equalsValue:
                return equalsValue.Value;
            case ReturnStatementSyntax returnStatement:
                return returnStatement.Expression;
            case ThrowStatementSyntax throwStatement:
                return throwStatement.Expression;
            case ThrowExpressionSyntax throwExpression:
                return throwExpression.Expression;
            case ArrowExpressionClauseSyntax arrow:
                return arrow.Expression;
            default:
                return null;
        }
    }

    /// <summary>
    /// The innermost receiver of an access chain: a.b.c[0].d() gives a. With
    /// skipInvocations false, the walk stops at the first call: a.b().c gives a.b().
    /// </summary>
    public static ExpressionSyntax? GetLowestDescendantByAccess(this SyntaxNode? node, bool skipInvocations = true)
    {
        var current = node as ExpressionSyntax;
        while (current is not null)
        {
            ExpressionSyntax? next = current switch
            {
                MemberAccessExpressionSyntax memberAccess => memberAccess.Expression,
                ElementAccessExpressionSyntax elementAccess => elementAccess.Expression,
                ConditionalAccessExpressionSyntax conditionalAccess => conditionalAccess.Expression,
                ParenthesizedExpressionSyntax parenthesized => parenthesized.Expression,
                PostfixUnaryExpressionSyntax postfix when postfix.IsKind(SyntaxKind.SuppressNullableWarningExpression) => postfix.Operand,
                InvocationExpressionSyntax invocation when skipInvocations => invocation.Expression,
                _ => null
            };

            if (next is null)
            {
                return current;
            }

            current = next;
        }

        return null;
    }

    /// <summary>
    /// The outermost access that the node is the last part of: c in a.b.c gives a.b.c, and the
    /// name of a call a.M() gives a.M.
    /// </summary>
    public static ExpressionSyntax? GetUpperDescendantByAccess(this SyntaxNode? node)
    {
        var current = node as ExpressionSyntax;
        while (current?.Parent is ExpressionSyntax parent)
        {
            var isPartOfAccess = parent switch
            {
                MemberAccessExpressionSyntax memberAccess => memberAccess.Name == current || memberAccess.Expression == current,
                MemberBindingExpressionSyntax memberBinding => memberBinding.Name == current,
                ConditionalAccessExpressionSyntax conditionalAccess => conditionalAccess.WhenNotNull == current,
                _ => false
            };

            if (!isPartOfAccess)
            {
                break;
            }

            current = parent;
        }

        return current;
    }

    #endregion

    #region Parents

    public static SyntaxNode? ParentSkippingParenthesized(this SyntaxNode? node)
    {
        var parent = node?.Parent;
        while (parent is ParenthesizedExpressionSyntax)
        {
            parent = parent.Parent;
        }

        return parent;
    }

    /// <summary>
    /// The parent, past any parentheses, casts and 'as' casts around the node.
    /// </summary>
    public static SyntaxNode? ParentSkippingCasts(this SyntaxNode? node)
    {
        var parent = node?.Parent;
        while (parent is ParenthesizedExpressionSyntax or CastExpressionSyntax
               || parent is BinaryExpressionSyntax binary && binary.IsKind(SyntaxKind.AsExpression) && binary.Left == node)
        {
            node = parent;
            parent = parent.Parent;
        }

        return parent;
    }

    /// <summary>
    /// The node itself or its nearest ancestor of one of the kinds.
    /// </summary>
    public static SyntaxNode? UpToKind(this SyntaxNode? node, params SyntaxKind[] kinds)
    {
        for (var current = node; current is not null; current = current.Parent)
        {
            if (kinds.Contains(current.Kind()))
            {
                return current;
            }
        }

        return null;
    }

    /// <summary>
    /// The node itself or its nearest ancestor of type T.
    /// </summary>
    public static T? UpTo<T>(this SyntaxNode? node) where T : SyntaxNode
    {
        for (var current = node; current is not null; current = current.Parent)
        {
            if (current is T result)
            {
                return result;
            }
        }

        return null;
    }

    /// <summary>
    /// The node itself or its nearest ancestor that matches, looking up only while the nodes
    /// pass whileCondition: the node itself when none matches before a node that fails it (the
    /// callers compare the result with the node).
    /// </summary>
    public static SyntaxNode? FirstAncestorOrSelf(this SyntaxNode? node, Func<SyntaxNode, bool> predicate, Func<SyntaxNode, bool> whileCondition)
    {
        for (var current = node; current is not null; current = current.Parent)
        {
            if (predicate(current))
            {
                return current;
            }

            if (!whileCondition(current))
            {
                return node;
            }
        }

        return node;
    }

    /// <summary>
    /// The nearest ancestor (not the node itself) of type T.
    /// </summary>
    public static T? GetFirstParent<T>(this SyntaxNode? node) where T : SyntaxNode
        => node?.Ancestors().OfType<T>().FirstOrDefault();

    /// <summary>
    /// The nearest block that holds the node.
    /// </summary>
    public static SyntaxNode? ParentFirstBlock(this SyntaxNode? node) => node?.Ancestors().OfType<BlockSyntax>().FirstOrDefault();

    /// <summary>
    /// The declaration that holds the node: a method, constructor, operator, accessor, property,
    /// indexer, event, field, local function or type. With a predicate, only a declaration that
    /// passes it.
    /// </summary>
    public static SyntaxNode? UpToDeclaration(this SyntaxNode? node, Func<SyntaxNode, bool>? predicate = null)
    {
        for (var current = node; current is not null; current = current.Parent)
        {
            if (current is MemberDeclarationSyntax or AccessorDeclarationSyntax or LocalFunctionStatementSyntax
                && (predicate is null || predicate(current)))
            {
                return current;
            }
        }

        return null;
    }

    /// <summary>
    /// The body (block or arrow expression) of the method, constructor, accessor, local function
    /// or lambda that holds the node; null outside a body.
    /// </summary>
    public static SyntaxNode? GetContainingMemberBodyOrNull(this SyntaxNode? node)
    {
        for (var current = node; current is not null; current = current.Parent)
        {
            SyntaxNode? body = current switch
            {
                BaseMethodDeclarationSyntax method => (SyntaxNode?)method.Body ?? method.ExpressionBody,
                AccessorDeclarationSyntax accessor => (SyntaxNode?)accessor.Body ?? accessor.ExpressionBody,
                LocalFunctionStatementSyntax localFunction => (SyntaxNode?)localFunction.Body ?? localFunction.ExpressionBody,
                AnonymousFunctionExpressionSyntax lambda => lambda.Body,
                PropertyDeclarationSyntax property => property.ExpressionBody,
                IndexerDeclarationSyntax indexer => indexer.ExpressionBody,
                _ => null
            };

            if (body is not null && body.Span.Contains(node!.Span))
            {
                return body;
            }
        }

        return null;
    }

    #endregion

    #region Position

    /// <summary>
    /// True when a lambda or anonymous method holds the node, below stopNode when one is given.
    /// </summary>
    public static bool IsInLambda(this SyntaxNode? node, SyntaxNode? stopNode = null) => node.IsInLambda(out _, stopNode);

    public static bool IsInLambda(this SyntaxNode? node, out AnonymousFunctionExpressionSyntax? lambda, SyntaxNode? stopNode = null)
    {
        for (var current = node?.Parent; current is not null && current != stopNode; current = current.Parent)
        {
            if (current is AnonymousFunctionExpressionSyntax anonymousFunction)
            {
                lambda = anonymousFunction;
                return true;
            }

            if (current is MemberDeclarationSyntax)
            {
                break;
            }
        }

        lambda = null;
        return false;
    }

    /// <summary>
    /// True when a T statement of the same member holds the node in one of the given parts. A block
    /// between them (the body of a lambda in the part) ends the search, as the loop finders end it.
    /// </summary>
    private static bool IsInside<T>(SyntaxNode? node, Func<T, IEnumerable<SyntaxNode?>> parts) where T : SyntaxNode
    {
        for (var current = node?.Parent; current is not null; current = current.Parent)
        {
            if (current is T owner && parts(owner).Any(part => part is not null && (part == node || part.Contains(node))))
            {
                return true;
            }

            if (current is MemberDeclarationSyntax or BlockSyntax)
            {
                return false;
            }
        }

        return false;
    }

    /// <summary>
    /// True when the node is in the declaration, initializers or condition of a for statement.
    /// </summary>
    public static bool IsInsideForDeclaration(this SyntaxNode? node)
        => IsInside<ForStatementSyntax>(node, f => new SyntaxNode?[] { f.Declaration, f.Condition }.Concat(f.Initializers));

    public static bool IsInsideForIncrementors(this SyntaxNode? node)
        => IsInside<ForStatementSyntax>(node, f => f.Incrementors);

    /// <summary>
    /// True when the node is in the collection expression of a foreach statement.
    /// </summary>
    public static bool IsInsideForEachExpression(this SyntaxNode? node)
        => IsInside<CommonForEachStatementSyntax>(node, f => new SyntaxNode?[] { f.Expression });

    public static bool IsInsideWhileCondition(this SyntaxNode? node)
        => IsInside<WhileStatementSyntax>(node, w => new SyntaxNode?[] { w.Condition });

    public static bool IsInsideDoWhileCondition(this SyntaxNode? node)
        => IsInside<DoStatementSyntax>(node, d => new SyntaxNode?[] { d.Condition });

    public static bool IsInsideIfCondition(this SyntaxNode? node)
        => IsInside<IfStatementSyntax>(node, i => new SyntaxNode?[] { i.Condition });

    /// <summary>
    /// True when a loop statement of the same body holds the node.
    /// </summary>
    public static bool IsInsideLoop(this SyntaxNode? node) => node.IsInsideLoop(out _);

    /// <summary>
    /// As IsInsideLoop; loop receives the nearest loop statement.
    /// </summary>
    public static bool IsInsideLoop(this SyntaxNode? node, out StatementSyntax? loop)
    {
        loop = null;
        for (var current = node?.Parent; current is not null; current = current.Parent)
        {
            if (current is ForStatementSyntax or CommonForEachStatementSyntax or WhileStatementSyntax or DoStatementSyntax)
            {
                loop = (StatementSyntax)current;
                return true;
            }

            if (current is MemberDeclarationSyntax or AnonymousFunctionExpressionSyntax or LocalFunctionStatementSyntax)
            {
                return false;
            }
        }

        return false;
    }

    /// <summary>
    /// True inside the argument of nameof(...).
    /// </summary>
    public static bool IsInsideNameof(this SyntaxNode? node)
    {
        return node?.Ancestors().OfType<InvocationExpressionSyntax>().Any(invocation =>
            invocation.Expression is IdentifierNameSyntax { Identifier.ValueText: "nameof" }) ?? false;
    }

    public static bool IsInsideUsingDeclaration(this SyntaxNode? node)
        => node?.Ancestors().OfType<LocalDeclarationStatementSyntax>().FirstOrDefault() is { } declaration
           && declaration.UsingKeyword != default && !declaration.UsingKeyword.IsMissing;

    /// <summary>
    /// True for a statement after which the code does not go on to the next statement: a return,
    /// throw, break, continue or goto, or a block or if/else whose every way ends so.
    /// </summary>
    public static bool IsTerminal(this SyntaxNode? node)
    {
        switch (node)
        {
            case ReturnStatementSyntax or ThrowStatementSyntax or BreakStatementSyntax or ContinueStatementSyntax or GotoStatementSyntax:
                return true;
            case ExpressionStatementSyntax { Expression: ThrowExpressionSyntax }:
                return true;
            case BlockSyntax block:
                return block.Statements.Any(IsTerminal);
            case IfStatementSyntax ifStatement:
                return ifStatement.Else is not null && ifStatement.Statement.IsTerminal() && ifStatement.Else.Statement.IsTerminal();
            default:
                return false;
        }
    }

    #endregion

    /// <summary>
    /// True when a try, catch or finally block, a lock, a using or a loop of the same member
    /// holds the node; blockType is the nearest such block.
    /// </summary>
    public static bool IsInsideSpecificBlock(this SyntaxNode? node, out BlockOriginType blockType)
    {
        for (var current = node; current?.Parent is not null; current = current.Parent)
        {
            blockType = current.Parent switch
            {
                TryStatementSyntax tryStatement when tryStatement.Block == current => BlockOriginType.Try,
                CatchClauseSyntax => BlockOriginType.Catch,
                FinallyClauseSyntax => BlockOriginType.Finally,
                LockStatementSyntax => BlockOriginType.Lock,
                UsingStatementSyntax => BlockOriginType.Using,
                ForStatementSyntax or CommonForEachStatementSyntax or WhileStatementSyntax or DoStatementSyntax => BlockOriginType.Loop,
                _ => BlockOriginType.None
            };

            if (blockType != BlockOriginType.None)
            {
                return true;
            }

            if (current.Parent is MemberDeclarationSyntax or AnonymousFunctionExpressionSyntax)
            {
                break;
            }
        }

        blockType = BlockOriginType.None;
        return false;
    }

    #region Operators

    public static bool IsPrefixOperation(this SyntaxNode? node)
        => node is PrefixUnaryExpressionSyntax prefix && (prefix.IsKind(SyntaxKind.PreIncrementExpression) || prefix.IsKind(SyntaxKind.PreDecrementExpression));

    public static bool IsPostfixOperation(this SyntaxNode? node)
        => node is PostfixUnaryExpressionSyntax postfix && (postfix.IsKind(SyntaxKind.PostIncrementExpression) || postfix.IsKind(SyntaxKind.PostDecrementExpression));

    public static bool IsIncrementOrDecrement(this SyntaxNode? node) => node.IsPrefixOperation() || node.IsPostfixOperation();

    public static bool IsOperatorEqual(this SyntaxToken token, SyntaxToken other) => token.Kind() == other.Kind() && token.Text == other.Text;

    public static bool IsOperatorEqual(this SyntaxToken token, string operatorText) => token.Text == operatorText;

    /// <summary>
    /// The logical operators &&, || and !.
    /// </summary>
    public static bool IsBoolOperation(this SyntaxToken token)
        => token.IsKind(SyntaxKind.AmpersandAmpersandToken) || token.IsKind(SyntaxKind.BarBarToken) || token.IsKind(SyntaxKind.ExclamationToken);

    /// <summary>
    /// The bitwise operators &, |, ^ and ~.
    /// </summary>
    public static bool IsBitwiseOperation(this SyntaxToken token)
        => token.IsKind(SyntaxKind.AmpersandToken) || token.IsKind(SyntaxKind.BarToken) || token.IsKind(SyntaxKind.CaretToken) || token.IsKind(SyntaxKind.TildeToken);

    public static bool IsAddOrSubtractOperation(this SyntaxKind kind) => kind is SyntaxKind.AddExpression or SyntaxKind.SubtractExpression;

    public static bool IsDivideOrMultiplyOperation(this SyntaxKind kind) => kind is SyntaxKind.DivideExpression or SyntaxKind.MultiplyExpression;

    public static bool IsAddOrSubtractAssignmentOperation(this SyntaxKind kind) => kind is SyntaxKind.AddAssignmentExpression or SyntaxKind.SubtractAssignmentExpression;

    public static bool IsDivideOrMultiplyAssignmentOperation(this SyntaxKind kind) => kind is SyntaxKind.DivideAssignmentExpression or SyntaxKind.MultiplyAssignmentExpression;

    /// <summary>
    /// The compound assignments of arithmetic: +=, -=, *=, /= and %=.
    /// </summary>
    public static bool IsMathAssignmentOperation(this SyntaxKind kind)
        => kind.IsAddOrSubtractAssignmentOperation() || kind.IsDivideOrMultiplyAssignmentOperation() || kind == SyntaxKind.ModuloAssignmentExpression;

    /// <summary>
    /// Any assignment, simple or compound.
    /// </summary>
    public static bool IsAssignmentOperation(this SyntaxKind kind) => SyntaxFacts.IsAssignmentExpression(kind);

    /// <summary>
    /// The logical expressions &&, || and !.
    /// </summary>
    public static bool IsBoolOperations(this SyntaxKind kind)
        => kind is SyntaxKind.LogicalAndExpression or SyntaxKind.LogicalOrExpression or SyntaxKind.LogicalNotExpression;

    /// <summary>
    /// The bitwise expressions &, |, ^ and ~.
    /// </summary>
    public static bool IsBitwiseOperations(this SyntaxKind kind)
        => kind is SyntaxKind.BitwiseAndExpression or SyntaxKind.BitwiseOrExpression or SyntaxKind.ExclusiveOrExpression or SyntaxKind.BitwiseNotExpression;

    public static bool IsBitwiseOrBitshiftOperations(this SyntaxKind kind)
        => kind.IsBitwiseOperations() || kind is SyntaxKind.LeftShiftExpression or SyntaxKind.RightShiftExpression or SyntaxKind.UnsignedRightShiftExpression;

    /// <summary>
    /// A numeric literal of value zero, inside any parentheses and casts.
    /// </summary>
    public static bool IsZeroLiteral(this ExpressionSyntax? node)
    {
        return node.SkipParenthesizeAndCast() is LiteralExpressionSyntax literal
               && literal.IsKind(SyntaxKind.NumericLiteralExpression)
               && literal.Token.Value is { } value
               && Convert.ToDecimal(value) == 0;
    }

    #endregion

    /// <summary>
    /// The expressions of the access chain that the node heads, outermost first: for a.b.c() the
    /// call's receivers a.b.c, a.b and a (and, with ReturnFirstElement, the node itself first).
    /// The wrappers named are looked through (an element access, parentheses, casts …). With
    /// GetElementaryNode each expression is given by its last name (c for a.b.c).
    /// </summary>
    internal static List<ExpressionSyntax> GetAllExpressions(this SyntaxNode? node, WrappingExpressions wrappers = WrappingExpressions.None,
        AllExpressionsOptions options = AllExpressionsOptions.None)
    {
        var result = new List<ExpressionSyntax>();
        var current = node as ExpressionSyntax;
        if (current is null)
        {
            return result;
        }

        if ((options & AllExpressionsOptions.ReturnFirstElement) != 0)
        {
            result.Add(current);
        }

        while (true)
        {
            current = current.RetrieveExpression(wrappers);
            ExpressionSyntax? next = current switch
            {
                MemberAccessExpressionSyntax memberAccess => memberAccess.Expression,
                InvocationExpressionSyntax invocation => invocation.Expression,
                ConditionalAccessExpressionSyntax conditionalAccess => conditionalAccess.Expression,
                ElementAccessExpressionSyntax elementAccess => elementAccess.Expression,
                _ => null
            };

            if (next is null)
            {
                break;
            }

            result.Add(next);
            current = next;
        }

        if ((options & AllExpressionsOptions.GetElementaryNode) != 0)
        {
            for (int i = 0; i < result.Count; i++)
            {
                result[i] = result[i] switch
                {
                    MemberAccessExpressionSyntax memberAccess => memberAccess.Name,
                    MemberBindingExpressionSyntax memberBinding => memberBinding.Name,
                    var other => other
                };
            }
        }

        return result;
    }

    #region Kinds

    public static bool IsKindEqual(this SyntaxNode? node, params SyntaxKind[] kinds) => node is not null && kinds.Contains(node.Kind());

    public static bool IsKindEqual(this SyntaxToken token, params SyntaxKind[] kinds) => kinds.Contains(token.Kind());

    public static bool IsLambda(this SyntaxKind kind)
        => kind is SyntaxKind.SimpleLambdaExpression or SyntaxKind.ParenthesizedLambdaExpression or SyntaxKind.AnonymousMethodExpression;

    /// <summary>
    /// A literal, inside any parentheses, casts and unary signs: 1, -1, "a", null, true.
    /// </summary>
    public static bool IsLiteral(this SyntaxNode? node)
        => (node as ExpressionSyntax).SkipParenthesizeCastAndPrefixUnary() is LiteralExpressionSyntax;

    /// <summary>
    /// A case label whose value is not a constant: a pattern other than a constant, or any label
    /// with a when clause.
    /// </summary>
    public static bool IsUnknown(this SwitchLabelSyntax label)
    {
        return label switch
        {
            CasePatternSwitchLabelSyntax patternLabel => patternLabel.WhenClause is not null || patternLabel.Pattern is not ConstantPatternSyntax,
            _ => false
        };
    }

    /// <summary>
    /// The access at the end of a chain of conditional accesses: a?.b?.c() gives .c().
    /// </summary>
    public static ExpressionSyntax GetWhenNotNullSkippingConditionalAccess(this ConditionalAccessExpressionSyntax conditionalAccess)
    {
        var whenNotNull = conditionalAccess.WhenNotNull;
        while (whenNotNull is ConditionalAccessExpressionSyntax inner)
        {
            whenNotNull = inner.WhenNotNull;
        }

        return whenNotNull;
    }

    #endregion
}
