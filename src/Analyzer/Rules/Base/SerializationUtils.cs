using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base
{
    /// <summary>
    /// Names and checks of the runtime serialization contract shared by the serialization rules.
    /// </summary>
    public static class SerializationUtils
    {
        public const string SerializationInfoName = "System.Runtime.Serialization.SerializationInfo";
        public const string StreamingContextName = "System.Runtime.Serialization.StreamingContext";
        public const string NonSerializedAttributeName = "System.NonSerializedAttribute";

        /// <summary>
        /// The first source declaration of the symbol (a field gives its declarator), or null for
        /// a symbol declared only in metadata.
        /// </summary>
        public static SyntaxNode GetNodeDeclaration(this ISymbol symbol)
        {
            return symbol?.DeclaringSyntaxReferences.FirstOrDefault()?.GetSyntax();
        }

        /// <summary>
        /// The constructor (SerializationInfo, StreamingContext) that deserialization calls.
        /// </summary>
        public static bool IsSerializationConstructor(IMethodSymbol method)
        {
            return method != null
                && method.MethodKind == MethodKind.Constructor
                && method.Parameters.Length == 2
                && GetFullName(method.Parameters[0].Type) == SerializationInfoName
                && GetFullName(method.Parameters[1].Type) == StreamingContextName;
        }

        /// <summary>
        /// The members the runtime serializer writes: instance fields and auto-properties (their
        /// backing fields) that are not marked [NonSerialized].
        /// </summary>
        public static IEnumerable<ISymbol> GetSerializedMembers(this IEnumerable<ISymbol> members)
        {
            foreach (var member in members)
            {
                if (member.IsStatic || member.IsImplicitlyDeclared)
                    continue;

                if (member is IFieldSymbol field)
                {
                    if (!field.IsConst && !HasAttribute(field, NonSerializedAttributeName))
                        yield return field;
                }
                else if (member is IPropertySymbol property && IsAutoProperty(property))
                {
                    var backingField = property.ContainingType?.GetMembers().OfType<IFieldSymbol>()
                                               .FirstOrDefault(f => SymbolEqualityComparer.Default.Equals(f.AssociatedSymbol, property));
                    if (backingField == null || !HasAttribute(backingField, NonSerializedAttributeName))
                        yield return property;
                }
            }
        }

        /// <summary>
        /// True for types the runtime serializer accepts (primitives, enums, delegates, types
        /// marked serializable, arrays and nullables of such types), false for the others, null
        /// when it cannot be known here (interfaces, type parameters, unresolved types).
        /// </summary>
        public static bool? IsSerializableType(this ITypeSymbol type)
        {
            switch (type)
            {
                case null:
                    return null;
                case IArrayTypeSymbol array:
                    return array.ElementType.IsSerializableType();
                case ITypeParameterSymbol:
                    return null;
                case INamedTypeSymbol named:
                    if (named.TypeKind == TypeKind.Error || named.TypeKind == TypeKind.Interface || named.TypeKind == TypeKind.Dynamic)
                        return null;
                    if (named.TypeKind == TypeKind.Enum || named.TypeKind == TypeKind.Delegate || named.SpecialType != SpecialType.None)
                        return true;
                    if (named.OriginalDefinition.SpecialType == SpecialType.System_Nullable_T)
                        return named.TypeArguments[0].IsSerializableType();
                    return named.IsSerializable;
                default:
                    return null;
            }
        }

        internal static bool HasAttribute(ISymbol symbol, string attributeFullName)
        {
            return symbol.GetAttributes().Any(a => a.AttributeClass != null && GetFullName(a.AttributeClass) == attributeFullName);
        }

        internal static string GetFullName(ITypeSymbol type)
        {
            return type?.ToDisplayString(SymbolDisplayFormat.CSharpErrorMessageFormat
                .WithMiscellaneousOptions(SymbolDisplayMiscellaneousOptions.None));
        }

        private static bool IsAutoProperty(IPropertySymbol property)
        {
            var declaration = property.GetNodeDeclaration() as PropertyDeclarationSyntax;
            return declaration?.AccessorList != null
                && declaration.AccessorList.Accessors.All(a => a.Body == null && a.ExpressionBody == null);
        }
    }
}
