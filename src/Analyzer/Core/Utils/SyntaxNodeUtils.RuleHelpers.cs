using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace BelraVex.ObmeRix.Analyzer.Core.Utils;

public static partial class SyntaxNodeUtils
{
    /// <summary>
    /// Splits a chain of one boolean operator (a &amp;&amp; b &amp;&amp; (c &amp;&amp; d)) into its operands,
    /// parentheses skipped, in source order; an operand joined by another operator stays whole.
    /// The variables that the operands change (assignments, ++/--, ref and out arguments) go to
    /// changedVariables.
    /// </summary>
    public static void ParseBooleanBinaryExpression(SemanticModelAdapter model, List<ExpressionSyntax> operands,
                                                    List<ExpressionSyntax> changedVariables, BinaryExpressionSyntax? node,
                                                    SyntaxToken operatorToken)
    {
        if (node is null)
            return;

        foreach (var side in new[] { node.Left, node.Right })
        {
            var operand = side.SkipParenthesize();
            if (operand is BinaryExpressionSyntax binary && binary.OperatorToken.RawKind == operatorToken.RawKind)
            {
                ParseBooleanBinaryExpression(model, operands, changedVariables, binary, operatorToken);
                continue;
            }

            operands.Add(operand);
            changedVariables.AddRange(ChangedVariablesCollector.Collect(model, operand, false, true));
        }
    }

    /// <summary>
    /// Whether the kind is a local function (a method declared inside another member).
    /// </summary>
    public static bool IsLocalMethod(this SyntaxKind kind) => kind == SyntaxKind.LocalFunctionStatement;

    /// <summary>
    /// The tabs and spaces that indent the node's first line; false when other text stands
    /// before the node on that line.
    /// </summary>
    public static bool TryGetTabsAndWSCount(this SyntaxNode node, out int tabs, out int wsCount)
    {
        tabs = wsCount = 0;
        var text = node.SyntaxTree.GetText();
        var line = text.Lines.GetLineFromPosition(node.SpanStart);
        var indent = text.ToString(Microsoft.CodeAnalysis.Text.TextSpan.FromBounds(line.Start, node.SpanStart));
        if (indent.Any(c => c != '\t' && c != ' '))
            return false;

        tabs = indent.Count(c => c == '\t');
        wsCount = indent.Length - tabs;
        return true;
    }

    /// <summary>
    /// Whether the method is virtual or abstract, so derived types may override it.
    /// </summary>
    public static bool IsVirtual(this MethodDeclarationSyntax method, SemanticModelAdapter model)
        => model.GetSymbol(method) is IMethodSymbol { IsVirtual: true } or IMethodSymbol { IsAbstract: true };

    /// <summary>
    /// Whether the method overrides a base method or implements a member of an interface of its type.
    /// </summary>
    public static bool IsOverrideOrImplementationForInterface(this MethodDeclarationSyntax method, SemanticModelAdapter model)
    {
        if (model.GetSymbol(method) is not IMethodSymbol symbol)
            return false;

        if (symbol.IsOverride || symbol.ExplicitInterfaceImplementations.Length > 0)
            return true;

        var type = symbol.ContainingType;
        return type != null && type.AllInterfaces.SelectMany(i => i.GetMembers().OfType<IMethodSymbol>())
                                   .Any(member => SymbolEqualityComparer.Default.Equals(type.FindImplementationForInterfaceMember(member), symbol));
    }

    /// <summary>
    /// The nearest TNode at or above the node that matches the predicate, going up while
    /// ascendWhile holds for the node just checked; null when none is found before that.
    /// </summary>
    public static TNode? FirstAncestorOrSelf<TNode>(this SyntaxNode? node, Func<TNode, bool> predicate, Func<SyntaxNode, bool> ascendWhile)
        where TNode : SyntaxNode
    {
        for (var current = node; current != null; current = current.Parent)
        {
            if (current is TNode candidate && predicate(candidate))
                return candidate;
            if (!ascendWhile(current))
                return null;
        }
        return null;
    }
}
