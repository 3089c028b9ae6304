using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using BelraVex.ObmeRix.Analyzer.Core;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base
{
    /// <summary>
    /// Member queries of the serialization rules: constructors and implemented interfaces.
    /// </summary>
    public static class SerializationMembersUtils
    {
        public const string ISerializableName = "System.Runtime.Serialization.ISerializable";
        public const string ObjectName = "System.Object";

        public static List<IMethodSymbol> GetCtors(this IEnumerable<ISymbol> members)
        {
            return members.OfType<IMethodSymbol>()
                          .Where(m => m.MethodKind == MethodKind.Constructor && !m.IsStatic)
                          .ToList();
        }

        /// <summary>
        /// True when the type declares a public constructor of its own in source; a type that has
        /// only the implicit default constructor, or only non-public ones, gives false.
        /// </summary>
        public static bool AreImplementedPublicConstructors(this SemanticModelAdapter model, IEnumerable<IMethodSymbol> ctors)
        {
            return ctors.Any(c => c.DeclaredAccessibility == Accessibility.Public
                               && !c.IsImplicitlyDeclared
                               && c.DeclaringSyntaxReferences.Length != 0);
        }

        /// <summary>
        /// Whether the type implements the interface of that full name: with includeBase, also
        /// through its base types and other interfaces; without it, only where the type lists it.
        /// </summary>
        public static bool IsImplementInterface(this ITypeSymbol type, string interfaceFullName, bool includeBase)
        {
            if (type == null)
                return false;
            var interfaces = includeBase ? type.AllInterfaces : type.Interfaces;
            return interfaces.Any(i => SerializationUtils.GetFullName(i.OriginalDefinition) == interfaceFullName);
        }
    }
}
