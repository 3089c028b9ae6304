using System.Threading;
using System;
using System.Collections.Immutable;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using System.Diagnostics;
using System.Linq;
using SyntaxNode = Microsoft.CodeAnalysis.SyntaxNode;
using System.Collections.Generic;

namespace BelraVex.ObmeRix.Analyzer.Core.Utils;

/// <summary>
/// Symbol comparison and inspection helpers. Methods that accept a nullable receiver return false
/// (or null) on null input rather than throwing.
/// </summary>
internal static class SymbolExtensions
{
    /// <summary>
    /// Checks whether left symbol and right symbol are same.
    /// </summary>
    /// <param name="lhs">Left <see cref="ISymbol"/>.</param>
    /// <param name="rhs">Right <see cref="ISymbol"/>.</param>
    /// <param name="expandToTypeParams">Expands types and methods to type parameterized view as needed.</param>
    /// <param name="ignoreNullableOfRoot">Ignore nullable annotation of root symbol if needed.</param>
    /// <param name="ignoreNullableOfArg">Ignore nullable annotation of type argument if needed.</param>
    /// <returns>Returns true if symbols are the same, false otherwise.</returns>
    public static bool EqualsSymbol(this ISymbol? lhs, ISymbol? rhs, bool expandToTypeParams = false, bool ignoreNullableOfRoot = false, bool ignoreNullableOfArg = false)
    {
        // Unwraps Nullable<T> to T by name only, so any generic type named Nullable with type
        // arguments is unwrapped too.
        ISymbol? SkipNullable(ISymbol? symbol)
        {
            if (symbol is INamedTypeSymbol named
                && named.Name == nameof(Nullable)
                && named.TypeArguments.Any())
                return named.TypeArguments.First();
            return symbol;
        }

        // Root unwrapping happens before the null check, so a Nullable wrapper is compared as its
        // underlying type throughout.
        if (ignoreNullableOfRoot)
        {
            lhs = SkipNullable(lhs);
            rhs = SkipNullable(rhs);
        }
        // Two nulls count as equal; a single null falls through and ends as false at the final
        // comparison.
        if (lhs == null && rhs == null)
            return true;

        if (expandToTypeParams)
        {
            //Convert to TypeParameterized view of Type if possible

            // parameterize Field Type
            ITypeSymbol? lhsType = null;
            ITypeSymbol? rhsType = null;
            // Fields and properties are compared by their declared type, which decides below
            // whether one side must be lifted to its original definition.
            if (lhs is IFieldSymbol lfs && rhs is IFieldSymbol rfs)
            {
                lhsType = lfs.Type;
                rhsType = rfs.Type;
            }
            else if (lhs is IPropertySymbol lps && rhs is IPropertySymbol rps)
            // parameterize Property Type
            {
                lhsType = lps.Type;
                rhsType = rps.Type;
            }
            else if (lhs is IMethodSymbol lms && rhs is IMethodSymbol rms
                && lms.IsGenericMethod && rms.IsGenericMethod)
            // parameterize generic Method
            {
                // Both methods must be constructed (not their own ConstructedFrom) before both are
                // replaced; if only one is constructed, neither is changed.
                if (lms.ConstructedFrom?.Equals(lms, SymbolEqualityComparer.Default) == false)
                {
                    if (rms.ConstructedFrom?.Equals(rms, SymbolEqualityComparer.Default) == false)
                    {
                        lhs = lms.ConstructedFrom;
                        rhs = rms.ConstructedFrom;
                    }
                }
            }

            if (lhsType != null && rhsType != null)
            {
                if (ignoreNullableOfRoot)
                {
                    lhsType = SkipNullable(lhsType) as ITypeSymbol;
                    rhsType = SkipNullable(rhsType) as ITypeSymbol;
                }
                // When exactly one member's type is a type parameter, the other member is mapped
                // to its original definition so a closed member matches its generic declaration.
                if (lhsType!.TypeKind != rhsType!.TypeKind)
                {
                    if (lhsType.TypeKind == TypeKind.TypeParameter)
                        rhs = rhs!.OriginalDefinition;//right-is-TypeParameterized
                    else if (rhsType.TypeKind == TypeKind.TypeParameter)
                        lhs = lhs!.OriginalDefinition;//left-is-TypeParameterized
                }
            }

            // parameterize NamedType
            if (lhs is INamedTypeSymbol lnts && rhs is INamedTypeSymbol rnts
                && lnts.IsGenericType && rnts.IsGenericType)
            {
                // Only the constructed side is lifted, and only when the other side is already the
                // open definition; two constructed types are left for exact comparison.
                if (lnts.OriginalDefinition?.Equals(lnts, SymbolEqualityComparer.Default) == false)
                {
                    if (rnts.OriginalDefinition?.Equals(rnts, SymbolEqualityComparer.Default) == true)
                    {
                        lhs = lnts.OriginalDefinition;
                    }
                }
                if (rnts.OriginalDefinition?.Equals(rnts, SymbolEqualityComparer.Default) == false)
                {
                    if (lnts.OriginalDefinition?.Equals(lnts, SymbolEqualityComparer.Default) == true)
                    {
                        rhs = rnts.OriginalDefinition;
                    } // right-is-TypeParameterized
                }
            }
        }

        // Compares named types structurally: same arity and same generic definition, then each
        // argument with nullable wrappers ignored at every depth.
        if (ignoreNullableOfArg)
        {
            if (lhs is INamedTypeSymbol lntsF && rhs is INamedTypeSymbol rntsF)
            {
                if (lntsF.TypeArguments.Length != rntsF.TypeArguments.Length)
                    return false;

                if (!lhs.OriginalDefinition.Equals(rhs.OriginalDefinition, SymbolEqualityComparer.Default))
                    return false;

                // Arguments are paired in order; the length check above ensures Zip drops none.
                foreach (var (ps, qs) in
                    lntsF.TypeArguments.Zip(rntsF.TypeArguments, (x, y) => (x, y)))
                {
                    // Recursion passes expandToTypeParams false, so nested arguments are never
                    // lifted to type parameters.
                    if (!ps.EqualsSymbol(qs, false, true, true))
                        return false;
                }
                return true;
            }
        }

        return lhs != null ? lhs.Equals(rhs, SymbolEqualityComparer.Default) : false;
    }

    /// <summary>
    /// Attempt to get <see cref="SyntaxReference"/>s from the specified <see cref="ISymbol"/>.
    /// </summary>
    public static bool? TryGetDeclaringSyntaxReferences(this ISymbol symbol,
        out ImmutableArray<SyntaxReference> syntaxReferences)
    {
        // Output is default (not an empty array) whenever the result is not true.
        syntaxReferences = default;

        // Returns null for a null symbol, false when it has no source declaration (for example,
        // metadata-only symbols).
        if (symbol is null)
            return null;

        if (symbol.DeclaringSyntaxReferences.Length > 0)
        {
            syntaxReferences = symbol.DeclaringSyntaxReferences;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Determines if a SymbolKind is equal to any of the specified kinds.
    /// </summary>
    /// <param name="symbol"><see cref="ISymbol"/> symbol to check.</param>
    /// <param name="symbolKinds">SymbolKinds to check</param>
    /// <returns>Returns true if Symbol SymbolKind equal to any of the specified Kinds..</returns>
    public static bool IsKindEqual(this ISymbol? symbol, params SymbolKind[] symbolKinds)
    {
        if (symbol == null)
            return false;

        // An empty kind list always yields false.
        for (int i = 0; i < symbolKinds.Length; i++)
        {
            if (symbol.Kind == symbolKinds[i])
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Determine whether this is an Auto-Implemented property
    /// </summary>
    /// <param name="symbol">The property to check</param>
    /// <returns>Returns true if the property is an Auto-Implemented</returns>
    public static bool? IsAutoImplementedProperty(this IPropertySymbol symbol)
    {
        // Null means undeterminable: null, compiler-generated, or not declared by a
        // PropertyDeclarationSyntax (such as record positional properties). Only the first
        // declaration is inspected.
        if (symbol is null || symbol.IsImplicitlyDeclared)
        {
            return null;
        }

        if (symbol?.DeclaringSyntaxReferences.FirstOrDefault()?.GetSyntax() is not PropertyDeclarationSyntax propertyDeclaration)
        {
            return null;
        }

        // property without accessor such as `public int Prop => Field;`
        if (propertyDeclaration.AccessorList is null)
        {
            return false;
        }

        // Auto-implemented means every accessor lacks both a block and an expression body; an
        // empty accessor list also yields true.
        return propertyDeclaration.AccessorList.Accessors.All(accessor => accessor.Body == null && accessor.ExpressionBody == null);
    }

    /// <summary>
    /// Hashing uses SymbolEqualityComparer.Default, consistent with EqualsSymbol's final comparison
    /// when all options are off.
    /// </summary>
    public static readonly IEqualityComparer<ISymbol> SymbolComparer = new GenericEqualityComparer<ISymbol>(
        (ISymbol? lhs, ISymbol? rhs) => lhs.EqualsSymbol(rhs, expandToTypeParams: false, ignoreNullableOfRoot: false, ignoreNullableOfArg: false),
        (ISymbol obj) => SymbolEqualityComparer.Default.GetHashCode(obj));

    /// <summary>
    /// When the predicate matches, pauses in the debugger if one is attached, otherwise blocks on a
    /// console key press.
    /// </summary>
    public static void BreakDebugger(this ISymbol symbol, Func<ISymbol, bool> predicate)
    {
        if (predicate(symbol))
        {
            if (Debugger.IsAttached)
            {
                Debugger.Break();
            }
            else
            {
                Console.ReadKey();
            }
        }
    }
}

internal static class ParameterSymbolExtensions
{
    /// <summary>
    /// An empty list always yields false.
    /// </summary>
    public static bool IsRefKindEqual(this IParameterSymbol symbol, params RefKind[] refKinds) =>
        refKinds.Any(rk => symbol.RefKind == rk);
}
