using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core.Annotations;

namespace BelraVex.ObmeRix.Analyzer.Core
{
    /// <summary>
    /// The annotation lookups: the built-in and user annotation tables are searched once a node,
    /// and the answer is kept for the later rules that ask about the same call.
    /// </summary>
    public partial class SemanticModelAdapter
    {
        private readonly ConcurrentDictionary<SyntaxNode, CSharpMethodAnnotation> _methodAnnotations = new();
        private readonly ConcurrentDictionary<SyntaxNode, CSharpObjectCreationAnnotation> _objectCreationAnnotations = new();
        private readonly ConcurrentDictionary<IPropertySymbol, CSharpPropertyAnnotation> _propertyAnnotations = new(SymbolEqualityComparer.Default);

        /// <summary>
        /// The annotation of the method that an invocation or a member access calls, or null.
        /// The flags name the callers' purposes; every one of them reads the same tables.
        /// </summary>
        public CSharpMethodAnnotation GetMethodAnnotation(SyntaxNode node, bool customValues = false, bool skipTaintSources = false,
            bool isRootMethod = false, bool skipImportanceCheck = false)
        {
            if (node == null)
                return null;
            if (!IsValidForNode(node))
                return GetModelAdapter(node)?.GetMethodAnnotation(node, customValues, skipTaintSources, isRootMethod, skipImportanceCheck);

            return _methodAnnotations.GetOrAdd(node, n => CSharpMethodAnnotationList.Find(this, n));
        }

        public bool CheckMethodAnnotation(SyntaxNode node, Func<CSharpMethodAnnotation, bool> predicate)
            => CheckMethodAnnotation(node, predicate, out _);

        /// <summary>
        /// True when the called method has an annotation and <paramref name="predicate"/> holds for it.
        /// </summary>
        public bool CheckMethodAnnotation(SyntaxNode node, Func<CSharpMethodAnnotation, bool> predicate, out CSharpMethodAnnotation annotation)
        {
            annotation = GetMethodAnnotation(node);
            return annotation != null && predicate(annotation);
        }

        /// <summary>
        /// The annotation of the constructor that an object creation or an attribute calls, or null.
        /// </summary>
        public CSharpObjectCreationAnnotation GetObjectCreationAnnotation(SyntaxNode node, bool customValues = false)
        {
            if (node == null)
                return null;
            if (!IsValidForNode(node))
                return GetModelAdapter(node)?.GetObjectCreationAnnotation(node, customValues);

            return _objectCreationAnnotations.GetOrAdd(node, n => CSharpObjectCreationAnnotationList.Find(this, n));
        }

        public CSharpPropertyAnnotation GetPropertyAnnotation(IPropertySymbol propertySymbol)
        {
            if (propertySymbol == null)
                return null;

            return _propertyAnnotations.GetOrAdd(propertySymbol, p => CSharpPropertyAnnotationList.Find(this, p));
        }

        public bool CheckPropertyAnnotation(IPropertySymbol propertySymbol, Func<CSharpPropertyAnnotation, bool> predicate)
        {
            var annotation = GetPropertyAnnotation(propertySymbol);
            return annotation != null && predicate(annotation);
        }

        /// <summary>
        /// Whether each call of the method gives a new value: true when its annotation says so;
        /// with <see cref="ReturnOrStateValueProviderOptions.CheckForPlainOverride"/>, an override
        /// whose body only calls the base method answers as that method does (through
        /// <paramref name="overridedMethodReturnNewValProvider"/>, or else its annotation); with
        /// <see cref="ReturnOrStateValueProviderOptions.CheckForImmutability"/>, a method of an
        /// immutable type that returns a value gives a new one. Null when nothing tells.
        /// </summary>
        public bool? IsReturnNewValueMethod(InvocationExpressionSyntax invocation,
            Func<IMethodSymbol, bool?> overridedMethodReturnNewValProvider = null,
            ReturnOrStateValueProviderOptions options = ReturnOrStateValueProviderOptions.None)
        {
            var annotation = GetMethodAnnotation(invocation);
            if (annotation != null)
                return annotation.IsReturnsNewValue;

            if (!TryGetSymbol(invocation, out IMethodSymbol method))
                return null;

            if (options.HasFlag(ReturnOrStateValueProviderOptions.CheckForPlainOverride) && method.OverriddenMethod != null
                && GetPlainBaseCall(method) is { } baseCall)
            {
                var fromBase = overridedMethodReturnNewValProvider?.Invoke(method.OverriddenMethod)
                               ?? GetModelAdapter(baseCall)?.GetMethodAnnotation(baseCall)?.IsReturnsNewValue;
                if (fromBase.HasValue)
                    return fromBase;
            }

            if (options.HasFlag(ReturnOrStateValueProviderOptions.CheckForImmutability) && !method.ReturnsVoid
                && IsImmutableType(method.ContainingType))
                return true;

            return null;
        }

        /// <summary>
        /// The base call that is the whole body of an override (=> base.M(...) or { return base.M(...); }).
        /// </summary>
        private static InvocationExpressionSyntax GetPlainBaseCall(IMethodSymbol method)
        {
            var declaration = method.DeclaringSyntaxReferences.Select(r => r.GetSyntax()).OfType<MethodDeclarationSyntax>().FirstOrDefault();
            var body = declaration?.ExpressionBody?.Expression
                       ?? (declaration?.Body?.Statements.Count == 1 ? (declaration.Body.Statements[0] as ReturnStatementSyntax)?.Expression : null);

            return body is InvocationExpressionSyntax { Expression: MemberAccessExpressionSyntax { Expression: BaseExpressionSyntax } } baseCall
                ? baseCall
                : null;
        }

        private static bool IsImmutableType(INamedTypeSymbol type)
            => type != null && (type.SpecialType == SpecialType.System_String
                                || type.IsValueType && type.IsReadOnly
                                || type.ContainingNamespace?.ToDisplayString() == "System.Collections.Immutable");

        /// <summary>
        /// The annotation of the call argument at <paramref name="index"/>.
        /// </summary>
        public static CSharpMethodArgumentAnnotation GetArgumentAnnotation(List<CSharpMethodArgumentAnnotation> arguments, int index)
            => CSharpMethodArgumentAnnotation.GetArgumentAnnotation(arguments, index);
    }
}
