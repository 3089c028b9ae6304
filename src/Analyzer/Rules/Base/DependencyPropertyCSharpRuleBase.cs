using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base
{
    /// <summary>
    /// Base of the dependency-property rules: finds the classes derived from the dependency
    /// object type, the static fields initialized by DependencyProperty.Register(name, type,
    /// ownerType[, metadata]) and the wrapper properties whose accessors call GetValue/SetValue.
    /// </summary>
    public abstract class DependencyPropertyCSharpRuleBase
    {
        private const string RegisterMethodName = "Register";
        private const string DependencyPropertyTypeName = "DependencyProperty";
        private const string GetValueMethodName = "GetValue";
        private const string SetValueMethodName = "SetValue";

        /// <summary>
        /// The class derives, directly or through its bases, from a type of that simple name.
        /// </summary>
        protected static bool IsDependencyProperty(SemanticModelAdapter model, ClassDeclarationSyntax node, string baseTypeName)
        {
            if (model.GetSymbol(node) is not INamedTypeSymbol type)
                return false;

            for (var baseType = type.BaseType; baseType != null; baseType = baseType.BaseType)
            {
                if (baseType.Name == baseTypeName)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// The arguments of the DependencyProperty.Register call that initializes the field, or
        /// null when the field has another initializer or fewer than three arguments.
        /// </summary>
        protected static SeparatedSyntaxList<ArgumentSyntax>? GetInitializerExpression(SemanticModelAdapter model, VariableDeclaratorSyntax field)
        {
            if (field?.Initializer?.Value.SkipParenthesize() is not InvocationExpressionSyntax invocation)
                return null;

            if (invocation.Expression is not MemberAccessExpressionSyntax memberAccess
                || memberAccess.Name.Identifier.ValueText != RegisterMethodName)
                return null;

            if (model.GetSymbol(invocation) is IMethodSymbol method && method.ContainingType?.Name != DependencyPropertyTypeName)
                return null;

            var arguments = invocation.ArgumentList.Arguments;
            return arguments.Count >= 3 ? arguments : null;
        }

        /// <summary>
        /// The arguments of a metadata object creation (new PropertyMetadata(...) and its derived
        /// kinds), or null for any other expression.
        /// </summary>
        protected static SeparatedSyntaxList<ArgumentSyntax>? GetPropertyMetadataArguments(SemanticModelAdapter model, ExpressionSyntax expression)
        {
            if (expression is not BaseObjectCreationExpressionSyntax creation || creation.ArgumentList == null)
                return null;

            var type = model.GetTypeSymbol(creation);
            for (var current = type; current != null; current = current.BaseType)
            {
                if (current.Name == "PropertyMetadata")
                    return creation.ArgumentList.Arguments;
            }

            // Without the type, the name written in the creation decides.
            if (type == null && creation is ObjectCreationExpressionSyntax { Type: var typeSyntax }
                && typeSyntax.ToString().EndsWith("PropertyMetadata"))
            {
                return creation.ArgumentList.Arguments;
            }

            return null;
        }

        /// <summary>
        /// The default value passed to the metadata: its first argument.
        /// </summary>
        protected static ExpressionSyntax GetExpressionDefaulValue(SemanticModelAdapter model, SeparatedSyntaxList<ArgumentSyntax>? metadataArguments)
        {
            if (metadataArguments == null || metadataArguments.Value.Count == 0)
                return null;

            return metadataArguments.Value[0].Expression.SkipParenthesize();
        }

        /// <summary>
        /// Finds the dependency-property expressions passed to GetValue in the getter and to
        /// SetValue in the setter; false unless both are found.
        /// </summary>
        protected static bool FindDependencyPropertyMethods(SemanticModelAdapter model, PropertyDeclarationSyntax property,
                                                            ref ExpressionSyntax getPair, ref ExpressionSyntax setPair)
        {
            getPair = FindAccessorArgument(property, SyntaxKind.GetAccessorDeclaration, GetValueMethodName);
            setPair = FindAccessorArgument(property, SyntaxKind.SetAccessorDeclaration, SetValueMethodName);
            return getPair != null && setPair != null;
        }

        /// <summary>
        /// As the overload above, and also gives the Register arguments of the field that the
        /// getter reads.
        /// </summary>
        protected static bool FindDependencyPropertyMethods(SemanticModelAdapter model, PropertyDeclarationSyntax property,
                                                            out ExpressionSyntax getPair, out ExpressionSyntax setPair,
                                                            out SeparatedSyntaxList<ArgumentSyntax>? registerArguments)
        {
            getPair = null;
            setPair = null;
            registerArguments = null;

            if (!FindDependencyPropertyMethods(model, property, ref getPair, ref setPair))
                return false;

            if (model.GetSymbol(getPair) is not IFieldSymbol field)
                return false;

            var declarator = field.DeclaringSyntaxReferences.FirstOrDefault()?.GetSyntax() as VariableDeclaratorSyntax;
            registerArguments = GetInitializerExpression(model, declarator);
            return registerArguments != null;
        }

        private static ExpressionSyntax FindAccessorArgument(PropertyDeclarationSyntax property, SyntaxKind accessorKind, string methodName)
        {
            var accessor = property.AccessorList?.Accessors.FirstOrDefault(a => a.IsKind(accessorKind));
            SyntaxNode body = (SyntaxNode)accessor?.Body ?? accessor?.ExpressionBody;
            if (body == null && accessorKind == SyntaxKind.GetAccessorDeclaration)
                body = property.ExpressionBody;
            if (body == null)
                return null;

            var call = body.DescendantNodes()
                           .OfType<InvocationExpressionSyntax>()
                           .FirstOrDefault(i => GetCalledName(i) == methodName && i.ArgumentList.Arguments.Count >= 1);
            return call?.ArgumentList.Arguments[0].Expression.SkipParenthesize();
        }

        private static string GetCalledName(InvocationExpressionSyntax invocation)
        {
            return invocation.Expression switch
            {
                IdentifierNameSyntax identifier => identifier.Identifier.ValueText,
                MemberAccessExpressionSyntax memberAccess => memberAccess.Name.Identifier.ValueText,
                _ => null
            };
        }
    }
}
