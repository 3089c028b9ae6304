using System.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace BelraVex.ObmeRix.Analyzer.Core.Utils;

internal static class InvocationExpressionExtension
{
    public static ITypeSymbol? GetReturnType(this InvocationExpressionSyntax node, SemanticModelAdapter model)
    {
        // ConstructedFrom gives the generic definition, so the return type may hold type
        // parameters such as T rather than the call's type arguments.
        return model.GetSymbol(node) is IMethodSymbol methodSymbol ? methodSymbol.ConstructedFrom?.ReturnType : null;
    }

    public static ITypeSymbol? GetOwnerTypeSymbol(this InvocationExpressionSyntax node, SemanticModelAdapter model)
    {
        var expression = node.GetExpression()?.SkipParenthesize();

        if (expression == null)
        {
            return null;
        }

        // For a member access this is the receiver, so the owner is the receiver's type; for a
        // bare name there is none and the name's own type is used.
        var callerExpression = expression.SkipParenthesize().GetExpression();

        return callerExpression != null ? model.GetTypeSymbol(callerExpression) : model.GetTypeSymbol(expression);
    }

    public static string? GetConstructorName(this BaseObjectCreationExpressionSyntax node, SemanticModelAdapter model)
    {
        return node switch
        {
            ObjectCreationExpressionSyntax initNode => initNode.Type switch
            {
				QualifiedNameSyntax qualifiedName => qualifiedName.Right.Identifier.ValueText,
                IdentifierNameSyntax identifierName => identifierName.Identifier.ValueText,
                GenericNameSyntax genericName => genericName.Identifier.ValueText,
                _ => null
            },
            _ => model.GetTypeSymbol(node) is not { } typeSymbol ? null : typeSymbol.GetCachedSymbolString().Split('.').LastOrDefault()
        };
    }

    /// <summary>
    /// Searches for a method call in the tree up to the parent and returns the caller expression as text.
    /// If the call goes through several expressions, for example, <c>IQuery&lt;List&lt;int>></c> returns the very first expression. <br/>
    /// It can be used in case analysis depends not on the variable type
    /// </summary>
    /// <param name="node">Node for processing</param>
    /// <returns>The caller expression as text</returns>
    public static string? GetMethodCallerString(this InvocationExpressionSyntax node)
    {
        if (node == null)
        {
            return null;
        }

        SyntaxNode root = node;
        // Climbs to the outermost member access or conditional access so the text starts at the
        // first expression of the chain.
        while (root.Parent is MemberAccessExpressionSyntax or ConditionalAccessExpressionSyntax)
        {
            root = root.Parent;
        }

        // Both offsets are in the same tree, so their difference is the length of the prefix up to
        // the method's name token, which is then cut off. Whitespace runs and line breaks of a
        // chain written over several lines become one space, as in the normalized text.
        var lastTokenSpanStart = node.Expression.GetLastToken().Span.Start;
        var rootNodeStart = root.SpanStart;
        var fullConditionText = string.Join(" ", root.ToString()
            .Substring(0, lastTokenSpanStart - rootNodeStart)
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
            .TrimEnd('.', '?', '!', ' ');
        return !string.IsNullOrEmpty(fullConditionText) ? fullConditionText : null;
    }

    public static string? GetMethodName(this InvocationExpressionSyntax node)
    {
        // GenericNameSyntax covers calls like Foo<int>() made without a receiver.
        return node?.Expression switch
        {
            IdentifierNameSyntax identifierName => identifierName.Identifier.ValueText,
            MemberAccessExpressionSyntax memberAccess => memberAccess.Name.Identifier.ValueText,
            MemberBindingExpressionSyntax memberBinding => memberBinding.Name.Identifier.ValueText,
            GenericNameSyntax genericName => genericName.Identifier.ValueText,
            _ => null
        };
    }
}
