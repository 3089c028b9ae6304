/*
 * Flags calls to Enumerable.OfType<T> that can never yield an element because the filter type and
 * the source's element type are unrelated. VisitInvocationExpression confirms the call is the
 * generic Enumerable.OfType and takes T from it. It then takes the element type from the source's
 * IEnumerable<> type. Where either side is a type parameter, its constraint types are used in its
 * place. The ContainsError overloads pair every candidate on one side with every candidate on the
 * other and ask OfTypeReturnsEmptyCollection about each pair. A warning is reported only when
 * every pair is judged incompatible.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using EvbenorReportsLibrary.AnalyzerReport.Enums;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
    /// <summary>
    /// Diagnostic rule to detect incorrect OfType filtering: V3194
    /// </summary>
    public class V3194CSharpRule : ISingleErrorCodeRule, IVisitInvocationExpressionRule
    {
        public string ErrorCode => "V3194";
        public uint Level => (uint)DiagnosticSeverity.Info;
        public uint CWEId => 704; // Incorrect Type Conversion or Cast

        public AnalyzerType AnalyzerType => AnalyzerType.CSharp;

        /// <summary>
        /// Registers and analyzes the source code
        /// </summary>
        public void VisitInvocationExpression(SemanticModelAdapter model, VisitInfo visitInfo,
            InvocationExpressionSyntax node,
            AnalysisResults results)
        {
            // Case 1: obj.OfType<T>()
            // Case 2: Enumerable.OfType<T>(obj)

            var expressionNode = node.Expression;

            // Splits the callee into the receiver expression and the invoked name node; the name
            // node later becomes the location of the reported diagnostic.
            if (!SyntaxNodeUtils.TryExplodeAccessExpression(expressionNode,
                    out var invokedFromExpression, out var invokedMethod,
                    // We need info about only instance invocations
                    true))
                return;

            if (!model.TryGetSymbol<IMethodSymbol>(node, out var methodSymbol))
                return;

            // A method named OfType on any other type, or a non-generic overload, is ignored; only
            // the generic method declared on System.Linq.Enumerable qualifies.
            if (!methodSymbol.IsGenericMethod || !TypeUtils.AreTypesEqual(methodSymbol.ContainingType, typeof(Enumerable)) ||
                methodSymbol.Name != "OfType")
                return;

            if (!TryGetTypeForOfTypeFilter(methodSymbol, out var typeForOfType))
                return;

            // In the extension form obj.OfType<T>() the receiver is the source collection.
            SyntaxNode expressionNodeForGetType = invokedFromExpression;

            // A static symbol with exactly one argument is the Enumerable.OfType<T>(obj) form,
            // where the receiver is Enumerable itself, so the argument is the source instead.
            if (methodSymbol.IsStatic && node.ArgumentList is {Arguments.Count: 1})
            {
                expressionNodeForGetType = node.ArgumentList?.Arguments[0]?.Expression;
            }

            // Bails out when the source's type has no IEnumerable<> form, so a non-generic
            // IEnumerable source is never reported.
            if (!TryGetTypeForCollectionItem(model, expressionNodeForGetType, out var typeCollectionItem))
                return;

            // Each flag is true only when that side is a type parameter; its constraint list is
            // then used in place of the parameter itself.
            var isTypeForOfTypeObtained = TryGetConstraintTypesGeneric(typeForOfType, out var constraintTypesFromOfType);
            var isTypeForCollectionItemObtained =
                TryGetConstraintTypesGeneric(typeCollectionItem, out var constraintTypesFromCollectionItem);

            // An empty constraint list means the type parameter can be any type (class, struct and
            // new() constraints do not appear in ConstraintTypes), so nothing can be proven and no
            // warning is given.
            if (isTypeForOfTypeObtained && constraintTypesFromOfType.IsEmpty ||
                isTypeForCollectionItemObtained && constraintTypesFromCollectionItem.IsEmpty)
                return;

            // The four branches cover every mix of concrete type and constrained type parameter.
            // For example, with OfType<T> where T : IDisposable, ICloneable, both constraints are
            // checked against the element type.
            if (isTypeForOfTypeObtained && isTypeForCollectionItemObtained)
            {
                if (!ContainsError(constraintTypesFromOfType, constraintTypesFromCollectionItem))
                    return;
            }
            else if (isTypeForOfTypeObtained && !isTypeForCollectionItemObtained)
            {
                if (!ContainsError(constraintTypesFromOfType, typeCollectionItem))
                    return;
            }
            else if (!isTypeForOfTypeObtained && isTypeForCollectionItemObtained)
            {
                if (!ContainsError(typeForOfType, constraintTypesFromCollectionItem))
                    return;
            }
            else
            {
                if (!ContainsError(typeForOfType, typeCollectionItem))
                    return;
            }

            // The verbose message shows the source expression's text with leading and trailing
            // dots trimmed, and the filter type T.
            results.AppendError(this,
                invokedMethod,
                AnalyzerResources.V3194Message,
                string.Format(AnalyzerResources.V3194MessageVerbose,
                    expressionNodeForGetType.ToString().Trim('.'),
                    typeForOfType),
                verbMsgFormatString: AnalyzerResources.V3194MessageVerbose);
        }

        /// <summary>
        /// OfType always has one type argument, so the length check only guards against unexpected
        /// symbols.
        /// </summary>
        private bool TryGetTypeForOfTypeFilter(IMethodSymbol methodSymbol, out ITypeSymbol typeForOfType)
        {
            typeForOfType = null;

            var typeArguments = methodSymbol.TypeArguments;

            if (typeArguments.Length != 1)
                return false;

            typeForOfType = typeArguments[0];

            return true;
        }

        /// <summary>
        /// Gets the element type from the static type of the source expression, looking first at
        /// the type itself and then at the interfaces it implements.
        /// </summary>
        private bool TryGetTypeForCollectionItem(SemanticModelAdapter model, SyntaxNode node,
            out ITypeSymbol typeCollectionItem)
        {
            typeCollectionItem = null;

            var type = model.GetTypeSymbol(node);

            if (type == null)
                return false;

            // Covers a source declared directly as IEnumerable<X>, whose AllInterfaces would not
            // include itself.
            if (type is INamedTypeSymbol namedTypeSymbol && IsIEnumerable(namedTypeSymbol))
            {
                if (namedTypeSymbol.TypeArguments.Length == 1)
                {
                    typeCollectionItem = namedTypeSymbol.TypeArguments[0];
                    return true;
                }
            }

            // For arrays, lists and other collections, the first implemented IEnumerable<> is
            // used; a type implementing several of them is judged by that first one only.
            var baseCollectionInterface = type.AllInterfaces.FirstOrDefault(IsIEnumerable);

            // The property pattern also fails on null, that is, when no IEnumerable<> is
            // implemented.
            if (baseCollectionInterface is not {TypeArguments.Length: 1})
            {
                return false;
            }

            typeCollectionItem = baseCollectionInterface.TypeArguments.First();

            return true;
        }

        /// <summary>
        /// Matching by namespace and name picks out IEnumerable&lt;T&gt;, since the non-generic
        /// IEnumerable lives in System.Collections.
        /// </summary>
        private bool IsIEnumerable(INamedTypeSymbol type)
        {
            return SymbolNameCache.GetCachedSymbolString(type.ContainingNamespace) == "System.Collections.Generic" &&
                   type.Name == "IEnumerable";
        }

        private bool ContainsError(ITypeSymbol typeOfType, ITypeSymbol typeCollectionItem)
        {
            return ContainsError([typeOfType], [typeCollectionItem]);
        }

        private bool ContainsError(ITypeSymbol typeOfType, IEnumerable<ITypeSymbol> constraintTypesForCollectionItem)
        {
            return ContainsError([typeOfType], constraintTypesForCollectionItem);
        }

        private bool ContainsError(IEnumerable<ITypeSymbol> constraintTypesForOfType, ITypeSymbol typeCollectionItem)
        {
            return ContainsError(constraintTypesForOfType, [typeCollectionItem]);
        }

        /// <summary>
        /// The loops return false on the first compatible pair, so the result is true only when
        /// every pair is incompatible. With two empty lists the result would be true, but empty
        /// constraint lists are rejected before this is called.
        /// </summary>
        private bool ContainsError(IEnumerable<ITypeSymbol> constraintTypesForOfType,
            IEnumerable<ITypeSymbol> constraintTypesForCollectionItem)
        {
            foreach (var typeForOfType in constraintTypesForOfType)
            {
                foreach (var typeForCollectionItem in constraintTypesForCollectionItem)
                {
                    if (!OfTypeReturnsEmptyCollection(typeForOfType, typeForCollectionItem))
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Decides whether items of the collection type can never pass a filter on the OfType type,
        /// erring towards false whenever a match is possible.
        /// </summary>
        private bool OfTypeReturnsEmptyCollection(ITypeSymbol typeForOfType, ITypeSymbol typeForCollectionItem)
        {
            // Any value converts to object, so object (or dynamic, which is object at run time) on
            // either side can always match.
            if (IsObjectType(typeForOfType) || IsObjectType(typeForCollectionItem))
                return false;

            // Interfaces count as abstract too. For example, a non-sealed element type may have a
            // subclass that implements or derives from the filter type, so no verdict can be
            // reached.
            if (typeForOfType.IsAbstract && !typeForCollectionItem.IsSealed)
                return false;
            // Symmetric case: an abstract or interface element type may be implemented by a
            // subclass of a non-sealed filter type.
            if (typeForCollectionItem.IsAbstract && !typeForOfType.IsSealed)
                return false;

            // Each list holds the type, its base classes and its interfaces, so a match on either
            // list means one type converts to the other.
            var typesForCollectionItems = typeForCollectionItem.GetAllBaseTypesInterfacesAndSelf().ToList();
            var typesForOfType = typeForOfType.GetAllBaseTypesInterfacesAndSelf().ToList();

            ITypeSymbol typeForCollectionItemExcludingNullable;
            // For a Nullable<X> element, the hierarchy of X is added and X is compared instead.
            // For example, with int? items and OfType<int>, the added hierarchy of int contains
            // int, so no error is reported.
            if (typeForCollectionItem is INamedTypeSymbol namedTypeSymbol && TypeUtils.IsNullable(namedTypeSymbol))
            {
                typeForCollectionItemExcludingNullable = namedTypeSymbol.TypeArguments.First();
                typesForCollectionItems.AddRange(typeForCollectionItemExcludingNullable
                    .GetAllBaseTypesInterfacesAndSelf());
            }
            else
            {
                typeForCollectionItemExcludingNullable = typeForCollectionItem;
            }

            // The same unwrapping is applied to a Nullable<X> filter type.
            ITypeSymbol typeForOfTypeExcludingNullable;
            if (typeForOfType is INamedTypeSymbol namedTypeForOfTypeSymbol && TypeUtils.IsNullable(namedTypeForOfTypeSymbol))
            {
                typeForOfTypeExcludingNullable = namedTypeForOfTypeSymbol.TypeArguments.First();
                typesForOfType.AddRange(typeForOfTypeExcludingNullable
                    .GetAllBaseTypesInterfacesAndSelf());
            }
            else
            {
                typeForOfTypeExcludingNullable = typeForOfType;
            }
            
            // The result is empty only when neither type appears in the other's hierarchy, which
            // rules out both upcasts and downcasts between them.
            return !typesForCollectionItems.Any(currentCoolItemType =>
                       currentCoolItemType.Equals(typeForOfTypeExcludingNullable, SymbolEqualityComparer.Default)) &&
                   !typesForOfType.Any(currentTypeForOfType =>
                       currentTypeForOfType.Equals(typeForCollectionItemExcludingNullable, SymbolEqualityComparer.Default));
        }

        /// <summary>
        /// Treats dynamic as object, because it is object at run time.
        /// </summary>
        private bool IsObjectType(ITypeSymbol typeSymbol)
        {
            return typeSymbol.SpecialType == SpecialType.System_Object || typeSymbol.TypeKind == TypeKind.Dynamic;
        }

        /// <summary>
        /// Returns false for concrete types. For a type parameter it returns true with its
        /// ConstraintTypes, which may be empty.
        /// </summary>
        private bool TryGetConstraintTypesGeneric(ITypeSymbol typeSymbol,
            out ImmutableArray<ITypeSymbol> constraintTypesGeneric)
        {
            constraintTypesGeneric = default;

            if (typeSymbol is not ITypeParameterSymbol typeParameterSymbol)
                return false;

            constraintTypesGeneric = typeParameterSymbol.ConstraintTypes;

            return true;
        }
    }
}
