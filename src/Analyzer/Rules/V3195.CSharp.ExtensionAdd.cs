using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
    public partial class V3195CSharpRule
    {
        /// <summary>
        /// Whether the Add calls of a collection initializer go to an extension method: false when
        /// the collection's type (its bases or interfaces) has an instance Add for every element,
        /// true when one has none, null when the collection's type is unknown.
        /// </summary>
        private static bool? IsExtensionAddMethod(SemanticModelAdapter model, ExpressionSyntax collection, InitializerExpressionSyntax initializer)
        {
            var type = model.GetTypeSymbol(collection);
            if (type == null || type.TypeKind == TypeKind.Error)
                return null;

            var addArities = new HashSet<int>(GetTypeAndItsBases(type)
                .SelectMany(t => t.GetMembers("Add"))
                .OfType<IMethodSymbol>()
                .Where(m => !m.IsStatic)
                .Select(m => m.Parameters.Length));

            foreach (var element in initializer.Expressions)
            {
                int arity = element is InitializerExpressionSyntax complex ? complex.Expressions.Count : 1;
                if (!addArities.Contains(arity))
                    return true;
            }

            return false;
        }

        private static IEnumerable<ITypeSymbol> GetTypeAndItsBases(ITypeSymbol type)
        {
            for (var current = type; current != null; current = current.BaseType)
                yield return current;
            foreach (var iface in type.AllInterfaces)
                yield return iface;
        }
    }
}
