using System;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Core.VirtualValues;

namespace BelraVex.ObmeRix.Analyzer.Core.Utils;

/// <summary>
/// Syntax helpers that ask the semantic model: what an expression refers to, and where it
/// stands (a unit test, an assertion, a try block).
/// </summary>
public static class ExpressionSyntaxExtensions
{
    private static readonly string[] UnitTestAttributeNames =
    {
        "Test", "TestMethod", "Fact", "Theory", "TestCase", "TestCaseSource", "DataTestMethod", "TestClass", "TestFixture"
    };

    /// <summary>
    /// True for this, base, and a member of the class that holds the expression: this.x, base.x,
    /// or a plain name that is a field, property, event or method of that class. Without
    /// checkSemantic only the shape is looked at: this/base and access through them, and any
    /// plain name. A call is judged by the member it calls.
    /// </summary>
    public static bool IsMemberThisClass(this ExpressionSyntax? expression, SemanticModelAdapter model, bool checkSemantic = true)
    {
        var node = expression.SkipParenthesize();
        switch (node)
        {
            case ThisExpressionSyntax or BaseExpressionSyntax:
                return true;
            case InvocationExpressionSyntax invocation:
                return invocation.Expression.IsMemberThisClass(model, checkSemantic);
            case MemberAccessExpressionSyntax { Expression: ThisExpressionSyntax or BaseExpressionSyntax }:
                return true;
            case IdentifierNameSyntax identifier:
                if (!checkSemantic)
                {
                    return true;
                }

                var symbol = model.GetSymbol(identifier);
                if (symbol is not (IFieldSymbol or IPropertySymbol or IEventSymbol or IMethodSymbol { MethodKind: MethodKind.Ordinary }))
                {
                    return false;
                }

                var containingType = identifier.Ancestors().OfType<TypeDeclarationSyntax>().FirstOrDefault();
                var typeSymbol = containingType is null ? null : model.GetSymbol(containingType) as ITypeSymbol;
                return typeSymbol.IsEqualOrBaseType(symbol.ContainingType);
            default:
                return false;
        }
    }

    /// <summary>
    /// True for a local variable (or a local declared by a pattern or out var).
    /// </summary>
    public static bool IsLocal(this SyntaxNode? expression, SemanticModelAdapter model)
        => expression is not null && model.GetSymbol(expression.SkipParenthesize()!) is ILocalSymbol;

    /// <summary>
    /// True for a parameter passed by value: no ref, out or in.
    /// </summary>
    public static bool IsParameterWithoutKeyword(this ExpressionSyntax? expression, SemanticModelAdapter model)
        => expression is not null && model.GetSymbol(expression.SkipParenthesize()!) is IParameterSymbol { RefKind: RefKind.None };

    /// <summary>
    /// True inside a method or class that a unit-test attribute marks (NUnit, MSTest, xUnit).
    /// </summary>
    public static bool IsInsideUnitTestMarked(this SyntaxNode? node, SemanticModelAdapter model)
    {
        if (node is null)
        {
            return false;
        }

        foreach (var declaration in node.AncestorsAndSelf().OfType<MemberDeclarationSyntax>())
        {
            foreach (var attribute in declaration.AttributeLists.SelectMany(list => list.Attributes))
            {
                var name = attribute.Name.GetTokenName();
                if (name.EndsWith("Attribute", StringComparison.Ordinal))
                {
                    name = name.Substring(0, name.Length - "Attribute".Length);
                }

                if (UnitTestAttributeNames.Contains(name))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// True inside an argument of an assertion: a method of a class named Assert, or
    /// Debug.Assert/Trace.Assert.
    /// </summary>
    public static bool IsInsideAssertArguments(this SyntaxNode? node, SemanticModelAdapter model)
    {
        if (node is null)
        {
            return false;
        }

        foreach (var argument in node.AncestorsAndSelf().OfType<ArgumentSyntax>())
        {
            if (argument.Parent?.Parent is not InvocationExpressionSyntax invocation)
            {
                continue;
            }

            if (model.GetSymbol(invocation) is IMethodSymbol method)
            {
                if (method.ContainingType?.Name == "Assert"
                    || method.Name == "Assert" && method.ContainingType?.Name is "Debug" or "Trace")
                {
                    return true;
                }
            }
            else if (invocation.Expression is MemberAccessExpressionSyntax { Expression: var owner } && owner.GetTokenName() == "Assert")
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// True inside the try block of a try statement that catches one of the exception types (or
    /// a base of one of them, or everything).
    /// </summary>
    public static bool IsInsideTryCatch(this SyntaxNode? node, SemanticModelAdapter model, Type[] exceptionTypes)
    {
        for (var current = node; current?.Parent is not null; current = current.Parent)
        {
            if (current.Parent is TryStatementSyntax tryStatement && tryStatement.Block == current)
            {
                foreach (var catchClause in tryStatement.Catches)
                {
                    if (catchClause.Declaration is null)
                    {
                        return true;
                    }

                    var caught = model.GetTypeSymbol(catchClause.Declaration.Type);
                    if (exceptionTypes.Any(type => IsTypeOrBase(caught, type)))
                    {
                        return true;
                    }
                }
            }

            if (current is MemberDeclarationSyntax)
            {
                break;
            }
        }

        return false;

        static bool IsTypeOrBase(ITypeSymbol? caught, Type exceptionType)
        {
            for (var type = exceptionType; type is not null; type = type.BaseType)
            {
                if (TypeUtils.AreTypesEqual(caught, type))
                {
                    return true;
                }
            }

            return false;
        }
    }

    public static bool AreNodesEqual(this SyntaxNode node1, SemanticModelAdapter model, SyntaxNode node2)
        => VirtualValuesUtils.AreNodesEqual(model, node1, node2);

    public static bool CompareExpressions(this ExpressionSyntax expression1, SemanticModelAdapter model, ExpressionSyntax expression2,
        SyntaxNodeUtils.NodesComparrisonOptions options = SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways)
        => SyntaxNodeUtils.CompareExpressions(model, expression1, expression2, options);

    public static ExpressionSyntax? GetOwner(this SyntaxNode? expression, SemanticModelAdapter model)
        => VirtualValuesUtils.GetOwner(expression);

    /// <summary>
    /// Whether a property reads back what was written to it (an auto-property, or a getter that
    /// returns a field): null when the expression is not a property or its source is unknown.
    /// </summary>
    public static bool? IsFieldLikeProperty(this ExpressionSyntax expression, SemanticModelAdapter model)
        => model.GetSymbol(expression) is IPropertySymbol property ? TypeUtils.IsTrivialProperty(model, property, false) : null;

    /// <summary>
    /// True when the expression is used as a condition by itself (if (x), while (!x), x &amp;&amp; y,
    /// x ? a : b); boolExpression is the whole condition.
    /// </summary>
    public static bool IsInsideBoolExpression(this ExpressionSyntax expression, out ExpressionSyntax? boolExpression)
    {
        SyntaxNode current = expression;
        while (current.Parent is ParenthesizedExpressionSyntax or PrefixUnaryExpressionSyntax { RawKind: (int)SyntaxKind.LogicalNotExpression }
               || current.Parent is BinaryExpressionSyntax binary && binary.Kind() is SyntaxKind.LogicalAndExpression or SyntaxKind.LogicalOrExpression)
        {
            current = current.Parent;
        }

        boolExpression = current.Parent switch
        {
            IfStatementSyntax ifStatement when ifStatement.Condition == current => ifStatement.Condition,
            WhileStatementSyntax whileStatement when whileStatement.Condition == current => whileStatement.Condition,
            DoStatementSyntax doStatement when doStatement.Condition == current => doStatement.Condition,
            ForStatementSyntax forStatement when forStatement.Condition == current => forStatement.Condition,
            ConditionalExpressionSyntax conditional when conditional.Condition == current => conditional.Condition,
            _ => current != expression ? (ExpressionSyntax)current : null
        };

        return boolExpression is not null;
    }
}
