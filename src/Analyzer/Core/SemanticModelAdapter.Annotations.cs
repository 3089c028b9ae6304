using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Microsoft.CodeAnalysis;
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
        /// The annotation of the call argument at <paramref name="index"/>.
        /// </summary>
        public static CSharpMethodArgumentAnnotation GetArgumentAnnotation(List<CSharpMethodArgumentAnnotation> arguments, int index)
            => CSharpMethodArgumentAnnotation.GetArgumentAnnotation(arguments, index);
    }
}
