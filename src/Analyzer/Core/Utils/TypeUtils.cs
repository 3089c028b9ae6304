using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace BelraVex.ObmeRix.Analyzer.Core.Utils;

/// <summary>
/// Questions about types and the symbols that have them.
/// </summary>
public static partial class TypeUtils
{
    #region Special types

    public static bool IsIntegerType(this SpecialType type)
        => type is SpecialType.System_SByte or SpecialType.System_Byte or SpecialType.System_Int16 or SpecialType.System_UInt16
            or SpecialType.System_Int32 or SpecialType.System_UInt32 or SpecialType.System_Int64 or SpecialType.System_UInt64
            or SpecialType.System_Char or SpecialType.System_IntPtr or SpecialType.System_UIntPtr;

    public static bool IsIntegerType(this SpecialType? type) => type.HasValue && type.Value.IsIntegerType();

    public static bool IsStringType(this SpecialType? type) => type == SpecialType.System_String;

    public static bool IsBooleanType(this SpecialType? type) => type == SpecialType.System_Boolean;

    /// <summary>
    /// The special type of the type, of the type under Nullable&lt;T&gt;, or of an enum's underlying
    /// type; None for no type.
    /// </summary>
    public static SpecialType GetSpecialType(this ITypeSymbol? type)
    {
        if (type is null)
        {
            return SpecialType.None;
        }

        if (type.OriginalDefinition.SpecialType == SpecialType.System_Nullable_T && type is INamedTypeSymbol { TypeArguments.Length: 1 } nullable)
        {
            return nullable.TypeArguments[0].GetSpecialType();
        }

        if (type is INamedTypeSymbol { TypeKind: TypeKind.Enum, EnumUnderlyingType: { } underlying })
        {
            return underlying.SpecialType;
        }

        return type.SpecialType;
    }

    /// <summary>
    /// The range of values an integer type holds; an enum gives the range of its underlying
    /// type. A type that is not an integer gives the range of long.
    /// </summary>
    public static void GetMinAndMaxValues(this SpecialType type, out BigInteger minValue, out BigInteger maxValue)
    {
        (minValue, maxValue) = type switch
        {
            SpecialType.System_SByte => ((BigInteger)sbyte.MinValue, (BigInteger)sbyte.MaxValue),
            SpecialType.System_Byte => (byte.MinValue, byte.MaxValue),
            SpecialType.System_Int16 => (short.MinValue, short.MaxValue),
            SpecialType.System_UInt16 => (ushort.MinValue, ushort.MaxValue),
            SpecialType.System_Char => (char.MinValue, char.MaxValue),
            SpecialType.System_Int32 => (int.MinValue, int.MaxValue),
            SpecialType.System_UInt32 => (uint.MinValue, uint.MaxValue),
            SpecialType.System_UInt64 => (ulong.MinValue, ulong.MaxValue),
            SpecialType.System_UIntPtr => (ulong.MinValue, ulong.MaxValue),
            _ => (long.MinValue, (BigInteger)long.MaxValue)
        };
    }

    /// <summary>
    /// True for a boxed value of an integer type (a constant as the semantic model gives it).
    /// </summary>
    public static bool HasIntegerType(object? constant)
        => constant is sbyte or byte or short or ushort or int or uint or long or ulong or char or BigInteger;

    /// <summary>
    /// The value of an integer constant, or null for anything else.
    /// </summary>
    public static BigInteger? ConvertToInteger(this object? constant)
    {
        return constant switch
        {
            sbyte v => v,
            byte v => v,
            short v => v,
            ushort v => v,
            int v => v,
            uint v => v,
            long v => v,
            ulong v => v,
            char v => (int)v,
            BigInteger v => v,
            _ => null
        };
    }

    /// <summary>
    /// The value of a numeric constant as a double, or null for anything else.
    /// </summary>
    public static double? ConvertToDouble(this object? constant)
    {
        return constant switch
        {
            double v => v,
            float v => v,
            decimal v => (double)v,
            BigInteger v => (double)v,
            _ => ConvertToInteger(constant) is { } integer ? (double)integer : null
        };
    }

    #endregion

    #region Types

    public static ITypeSymbol? GetTypeSymbol(this ISymbol? symbol)
    {
        return symbol switch
        {
            ITypeSymbol type => type,
            ILocalSymbol local => local.Type,
            IParameterSymbol parameter => parameter.Type,
            IFieldSymbol field => field.Type,
            IPropertySymbol property => property.Type,
            IEventSymbol @event => @event.Type,
            IMethodSymbol method => method.MethodKind == MethodKind.Constructor ? method.ContainingType : method.ReturnType,
            IDiscardSymbol discard => discard.Type,
            IRangeVariableSymbol => null,
            _ => null
        };
    }

    /// <summary>
    /// True for Nullable&lt;T&gt;.
    /// </summary>
    public static bool IsNullable(this ITypeSymbol? type)
        => type is not null && type.OriginalDefinition.SpecialType == SpecialType.System_Nullable_T;

    /// <summary>
    /// True for a type whose value can be null: a reference type, Nullable&lt;T&gt;, or a type
    /// parameter not bound to value types.
    /// </summary>
    public static bool IsReferenceTypeOrNullable(this ITypeSymbol? type)
    {
        if (type is null)
        {
            return false;
        }

        if (type.IsReferenceType || type.IsNullable())
        {
            return true;
        }

        return type is ITypeParameterSymbol { HasValueTypeConstraint: false, HasUnmanagedTypeConstraint: false };
    }

    /// <summary>
    /// True when the symbol is the runtime type: the same namespace, name and number of type
    /// parameters (generic arguments are not compared).
    /// </summary>
    public static bool AreTypesEqual(this ITypeSymbol? symbol, Type? type)
    {
        if (symbol is null || type is null)
        {
            return false;
        }

        var typeName = type.IsGenericType ? type.GetGenericTypeDefinition().FullName : type.FullName;
        return GetMetadataFullName(symbol.OriginalDefinition) == typeName?.Replace('+', '.');
    }

    public static bool AreTypesEqual(ITypeSymbol? first, ITypeSymbol? second)
        => first is not null && second is not null && SymbolEqualityComparer.Default.Equals(first, second);

    /// <summary>
    /// True for the method of that name on the runtime type.
    /// </summary>
    public static bool AreMethodsEqual(IMethodSymbol? method, Type type, string methodName)
        => method is not null && method.Name == methodName && AreTypesEqual(method.ContainingType, type);

    private static string GetMetadataFullName(ITypeSymbol symbol)
    {
        var name = symbol.MetadataName;
        for (var containing = symbol.ContainingType; containing is not null; containing = containing.ContainingType)
        {
            name = containing.MetadataName + "." + name;
        }

        var ns = symbol.ContainingNamespace;
        return ns is null || ns.IsGlobalNamespace ? name : ns.ToDisplayString() + "." + name;
    }

    /// <summary>
    /// True when the type is the base type, or derives from it.
    /// </summary>
    public static bool IsEqualOrBaseType(this ITypeSymbol? type, ITypeSymbol? baseType)
    {
        if (baseType is null)
        {
            return false;
        }

        for (var current = type; current is not null; current = current.BaseType)
        {
            if (SymbolEqualityComparer.Default.Equals(current.OriginalDefinition, baseType.OriginalDefinition))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// True when the type, or one of its base types, has the full name (namespace and name).
    /// </summary>
    public static bool IsEqualOrBaseType(string baseTypeFullName, ITypeSymbol? type)
    {
        for (var current = type; current is not null; current = current.BaseType)
        {
            if (GetMetadataFullName(current.OriginalDefinition) == baseTypeFullName
                || current.OriginalDefinition.ToDisplayString() == baseTypeFullName)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// True when one type is the other, or a base class or interface of it.
    /// </summary>
    public static bool IsBaseClassOrInterfaceIntersect(ITypeSymbol? first, ITypeSymbol? second)
    {
        if (first is null || second is null)
        {
            return false;
        }

        return BaseTypesAndInterfaces(first).Contains(second.OriginalDefinition, SymbolEqualityComparer.Default)
               || BaseTypesAndInterfaces(second).Contains(first.OriginalDefinition, SymbolEqualityComparer.Default);

        static IEnumerable<ITypeSymbol> BaseTypesAndInterfaces(ITypeSymbol type)
        {
            for (var current = type; current is not null; current = current.BaseType)
            {
                yield return current.OriginalDefinition;
            }

            foreach (var @interface in type.AllInterfaces)
            {
                yield return @interface.OriginalDefinition;
            }
        }
    }

    #endregion

    #region Members

    /// <summary>
    /// True when code of another assembly can reach the symbol: it and every type that holds it
    /// are public, or protected in a type that can be inherited.
    /// </summary>
    public static bool IsAccessibleFromExternalAssemblies(ISymbol? symbol)
    {
        if (symbol is null)
        {
            return false;
        }

        for (var current = symbol; current is not null && current is not INamespaceSymbol; current = current.ContainingSymbol)
        {
            switch (current.DeclaredAccessibility)
            {
                case Accessibility.Public:
                    continue;
                case Accessibility.Protected:
                case Accessibility.ProtectedOrInternal:
                    if (current.ContainingType is { IsSealed: false })
                    {
                        continue;
                    }

                    return false;
                default:
                    return false;
            }
        }

        return true;
    }

    public static bool IsMethodExternalyAccessible(IMethodSymbol? method) => IsAccessibleFromExternalAssemblies(method);

    /// <summary>
    /// True for a volatile field.
    /// </summary>
    public static bool IsVolatileField(ISymbol? symbol) => symbol is IFieldSymbol { IsVolatile: true };

    /// <summary>
    /// True for a property whose accessors read or write a volatile field.
    /// </summary>
    public static bool IsVolatileProperty(ISymbol? symbol)
    {
        if (symbol is not IPropertySymbol property)
        {
            return false;
        }

        foreach (var reference in property.DeclaringSyntaxReferences)
        {
            var declaration = reference.GetSyntax();
            foreach (var name in declaration.DescendantNodes().OfType<IdentifierNameSyntax>())
            {
                var field = property.ContainingType.GetMembers(name.Identifier.ValueText).OfType<IFieldSymbol>().FirstOrDefault();
                if (field is { IsVolatile: true })
                {
                    return true;
                }
            }
        }

        return false;
    }

    #endregion
}
