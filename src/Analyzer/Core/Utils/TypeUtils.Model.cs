using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace BelraVex.ObmeRix.Analyzer.Core.Utils;

public static partial class TypeUtils
{
    public static bool IsNullableMember(SemanticModelAdapter model, MemberAccessExpressionSyntax memberAccess, string memberName)
        => model.IsNullableMember(memberAccess, memberName);

    /// <summary>
    /// A member of Nullable&lt;T&gt; other than Value: reading it does not throw on a null receiver.
    /// </summary>
    public static bool IsNullableMember(SemanticModelAdapter model, MemberAccessExpressionSyntax memberAccess)
        => model.GetTypeSymbol(memberAccess.Expression) is { OriginalDefinition.SpecialType: SpecialType.System_Nullable_T }
           && memberAccess.Name.Identifier.ValueText != "Value";

    public static bool IsNullableMemberOrExtensionMethod(SemanticModelAdapter model, MemberAccessExpressionSyntax memberAccess)
        => model.IsNullableMemberOrExtensionMethod(memberAccess);

    /// <summary>
    /// True when the node names an extension method called on a receiver (x.M()).
    /// </summary>
    public static bool IsExtensionMethod(SemanticModelAdapter model, SyntaxNode node)
        => model.GetSymbol(node) is IMethodSymbol { MethodKind: MethodKind.ReducedExtension };

    /// <summary>
    /// Whether reading the property always gives the same value until it is written: true for
    /// an auto-property and for a getter that only returns a field (or, with returnProperty,
    /// another property) of the same object; false for any other getter; null when the source of
    /// the property cannot be seen.
    /// </summary>
    public static bool? IsTrivialProperty(SemanticModelAdapter model, IPropertySymbol? property, bool returnProperty)
        => IsTrivialProperty(model, property, returnProperty, out ISymbol? _);

    /// <summary>
    /// The same, with the declarator of the field (or the declaration of the property) that a
    /// trivial getter returns; null for an auto-property.
    /// </summary>
    public static bool? IsTrivialProperty(SemanticModelAdapter model, IPropertySymbol? property, out SyntaxNode? declarator, bool returnProperty)
    {
        var result = IsTrivialProperty(model, property, returnProperty, out ISymbol? member);
        declarator = result == true ? member?.DeclaringSyntaxReferences.FirstOrDefault()?.GetSyntax() : null;
        return result;
    }

    private static bool? IsTrivialProperty(SemanticModelAdapter model, IPropertySymbol? property, bool returnProperty, out ISymbol? member)
    {
        member = null;
        if (property is null)
        {
            return null;
        }

        var declaration = property.DeclaringSyntaxReferences.Select(r => r.GetSyntax()).OfType<PropertyDeclarationSyntax>().FirstOrDefault();
        if (declaration is null)
        {
            return null;
        }

        ExpressionSyntax? returned;
        if (declaration.ExpressionBody is not null)
        {
            returned = declaration.ExpressionBody.Expression;
        }
        else
        {
            var getter = declaration.AccessorList?.Accessors.FirstOrDefault(a => a.IsKind(SyntaxKind.GetAccessorDeclaration));
            if (getter is null)
            {
                return false;
            }

            if (getter.Body is null && getter.ExpressionBody is null)
            {
                // An auto-property.
                return true;
            }

            returned = getter.ExpressionBody?.Expression
                       ?? (getter.Body!.Statements.Count == 1 ? (getter.Body.Statements[0] as ReturnStatementSyntax)?.Expression : null);
        }

        if (returned is null)
        {
            return false;
        }

        returned = returned.SkipParenthesize();
        if (returned is MemberAccessExpressionSyntax { Expression: ThisExpressionSyntax } thisAccess)
        {
            returned = thisAccess.Name;
        }

        if (returned is not IdentifierNameSyntax identifier)
        {
            return false;
        }

        member = property.ContainingType.GetMembers(identifier.Identifier.ValueText).FirstOrDefault();
        return member is IFieldSymbol || returnProperty && member is IPropertySymbol;
    }
}
