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
    /// LINQ operators whose result is evaluated only when it is enumerated.
    /// </summary>
    private static readonly HashSet<string> LazyLinqMethods = new()
    {
        "Where", "Select", "SelectMany", "OrderBy", "OrderByDescending", "ThenBy", "ThenByDescending", "Skip", "SkipWhile",
        "SkipLast", "Take", "TakeWhile", "TakeLast", "Concat", "Distinct", "DistinctBy", "GroupBy", "GroupJoin", "Join",
        "Zip", "Reverse", "Cast", "OfType", "Append", "Prepend", "DefaultIfEmpty", "Except", "ExceptBy", "Intersect",
        "IntersectBy", "Union", "UnionBy", "Chunk", "Order", "OrderDescending", "AsEnumerable"
    };

    /// <summary>
    /// True for the kinds of declaration that own a body: methods, constructors, destructors,
    /// operators and accessors.
    /// </summary>
    public static bool IsDeclaration(this SyntaxKind kind)
        => kind is SyntaxKind.MethodDeclaration or SyntaxKind.ConstructorDeclaration or SyntaxKind.DestructorDeclaration
            or SyntaxKind.OperatorDeclaration or SyntaxKind.ConversionOperatorDeclaration
            or SyntaxKind.GetAccessorDeclaration or SyntaxKind.SetAccessorDeclaration or SyntaxKind.InitAccessorDeclaration
            or SyntaxKind.AddAccessorDeclaration or SyntaxKind.RemoveAccessorDeclaration;

    public static bool IsDeclaration(SyntaxNode? node) => node is not null && node.Kind().IsDeclaration();

    /// <summary>
    /// True for a call of a LINQ operator (of Enumerable or Queryable) whose result is evaluated
    /// only when enumerated.
    /// </summary>
    public static bool IsLazyLinqCall(this InvocationExpressionSyntax invocation, SemanticModelAdapter model)
        => IsLinqMethod(invocation, model, out var name) && LazyLinqMethods.Contains(name);

    /// <summary>
    /// True for a call of a LINQ method that enumerates its source at once (ToList, Count,
    /// First, Any …), which ends the laziness of the source.
    /// </summary>
    public static bool IsMethodResetLazyLinqStatus(this InvocationExpressionSyntax invocation, SemanticModelAdapter model)
        => IsLinqMethod(invocation, model, out var name) && !LazyLinqMethods.Contains(name);

    private static bool IsLinqMethod(InvocationExpressionSyntax invocation, SemanticModelAdapter model, out string name)
    {
        name = string.Empty;
        if (model.GetSymbol(invocation) is not IMethodSymbol method)
        {
            return false;
        }

        var containingType = (method.ReducedFrom ?? method).ContainingType;
        if (!containingType.AreTypesEqual(typeof(Enumerable)) && !containingType.AreTypesEqual(typeof(Queryable)))
        {
            return false;
        }

        name = method.Name;
        return true;
    }

    /// <summary>
    /// True inside the body of a query expression (from … select).
    /// </summary>
    public static bool IsInsideQueryBody(SyntaxNode? node) => node?.Ancestors().Any(a => a is QueryBodySyntax) ?? false;

    /// <summary>
    /// True when the node is part of the value given to a variable or an assigned target: the
    /// initializer of a declarator, or the right side of an assignment.
    /// </summary>
    public static bool IsInsideDeclarationOrAssignment(SyntaxNode? node)
    {
        for (var current = node; current?.Parent is not null; current = current.Parent)
        {
            switch (current.Parent)
            {
                case EqualsValueClauseSyntax { Parent: VariableDeclaratorSyntax }:
                    return true;
                case AssignmentExpressionSyntax assignment when assignment.Right == current:
                    return true;
                case StatementSyntax or MemberDeclarationSyntax or AnonymousFunctionExpressionSyntax:
                    return false;
            }
        }

        return false;
    }

    /// <summary>
    /// True when the node stands in an expression that runs it only in some cases or whose
    /// result is handed on: a conditional, a ?? or ??=, a switch expression, an argument or an
    /// interpolation. exceptions may accept such an expression as simple.
    /// </summary>
    public static bool IsInsideComplexExpression(SyntaxNode? node, SemanticModelAdapter model, Func<SyntaxNode, SemanticModelAdapter, bool>? exceptions = null)
    {
        for (var current = node?.Parent; current is not null; current = current.Parent)
        {
            if (current is StatementSyntax or MemberDeclarationSyntax or AnonymousFunctionExpressionSyntax)
            {
                return false;
            }

            var isComplex = current is ConditionalExpressionSyntax or SwitchExpressionSyntax or ArgumentSyntax or InterpolationSyntax
                            || current.IsKindEqual(SyntaxKind.CoalesceExpression, SyntaxKind.CoalesceAssignmentExpression);
            if (isComplex && exceptions?.Invoke(current, model) != true)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// True inside the arguments of an assertion (see IsInsideAssertArguments).
    /// </summary>
    public static bool IsInsideAssertMethod(SyntaxNode? node, SemanticModelAdapter model) => node.IsInsideAssertArguments(model);

    /// <summary>
    /// True when the expression uses one of the identifiers (the same variable, as
    /// AreNodesTheSameVariable tells it).
    /// </summary>
    public static bool ExpressionContainsIdentifiers(SemanticModelAdapter model, SyntaxNode? expression, IEnumerable<SyntaxNode> identifiers)
    {
        if (expression is null)
        {
            return false;
        }

        var list = identifiers.ToList();
        return expression.DescendantNodesAndSelf()
                         .OfType<ExpressionSyntax>()
                         .Any(e => list.Any(identifier => AreNodesTheSameVariable(model, e, identifier)));
    }

    public static bool ExpressionContainsIdentifiers(SemanticModelAdapter model, SyntaxNode? expression, SyntaxNode identifier)
        => ExpressionContainsIdentifiers(model, expression, new[] { identifier });

    /// <summary>
    /// Two variable designations (t, _, (a, b)) that declare the same names.
    /// </summary>
    private static bool AreVariableDesignationEqual(VariableDesignationSyntax designation1, VariableDesignationSyntax designation2)
        => designation1.GetNormalizedText() == designation2.GetNormalizedText();

    /// <summary>
    /// True when the identifier is read inside a lambda or local function that the local it
    /// names is declared outside of: the function may run after the local is assigned later.
    /// </summary>
    public static bool IsCaptured(SemanticModelAdapter model, SyntaxNode identifier, ISymbol localSymbol)
    {
        var function = identifier.Ancestors().FirstOrDefault(a => a is AnonymousFunctionExpressionSyntax or LocalFunctionStatementSyntax);
        if (function is null)
        {
            return false;
        }

        return localSymbol.DeclaringSyntaxReferences.Any(reference => !function.Span.Contains(reference.Span));
    }

    /// <summary>
    /// True when the first expression is a constant whose value the second gives as well
    /// (1 + 1 and 2), as AreConstantNodesEqual compares them under the options.
    /// </summary>
    private static bool IsConstantTransposition(SemanticModelAdapter model, NodesComparrisonOptions options, SyntaxNode expression1, SyntaxNode expression2)
        => expression1 is LiteralExpressionSyntax && AreConstantNodesEqual(model, expression1, expression2, options);

    /// <summary>
    /// The variables that the expression changes (assigned, incremented, passed by ref or out).
    /// </summary>
    private static IEnumerable<ExpressionSyntax> GetChangedVars(SyntaxNode node)
        => ChangedVariablesCollector.Collect(null, node, false, true).OfType<ExpressionSyntax>();

    public static bool IsLazyLinqCall(SemanticModelAdapter model, InvocationExpressionSyntax invocation) => invocation.IsLazyLinqCall(model);

    public static bool IsMethodResetLazyLinqStatus(SemanticModelAdapter model, InvocationExpressionSyntax invocation) => invocation.IsMethodResetLazyLinqStatus(model);

    /// <summary>
    /// The text that float.Parse(text) parses, or null for any other expression.
    /// </summary>
    private static ExpressionSyntax? FloatParseUnwrap(ExpressionSyntax? expression)
    {
        return expression.SkipParenthesize() is InvocationExpressionSyntax
               {
                   Expression: MemberAccessExpressionSyntax { Name.Identifier.ValueText: "Parse" } memberAccess,
                   ArgumentList.Arguments: { Count: > 0 } arguments
               } && memberAccess.Expression.GetNormalizedText() is "float" or "Single" or "System.Single"
            ? arguments[0].Expression
            : null;
    }
}
