/*
 * Matches an object-creation annotation against code, either through a bound constructor symbol or
 * through syntax alone. EqualsOwnerObjectCreation checks the created type against the annotated
 * namespace and class, by exact name or by subclassing. EqualsSignatureObjectCreation compares
 * constructor parameters with the annotation's argument list.
 * EqualsSignatureObjectCreationWithNoSymbol walks the arguments of an object-creation or attribute
 * node instead. The ObjectCreationFlags value decides whether argument checks run at all and
 * whether subclasses count. The shallow copies give each clone its own argument list, while the
 * argument annotation objects inside it stay shared.
 */
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using System;
using System.Linq;

namespace BelraVex.ObmeRix.Analyzer.Core.Annotations
{
    public class CSharpObjectCreationAnnotation : AnnotationContainingArgumentsBase
    {
        private ObjectCreationFlags Annotation { get; }
        internal bool TaintedDataSource => AreEqualFlags(ObjectCreationFlags.TaintedDataSource);

        public CSharpObjectCreationAnnotation(
            ObjectCreationFlags objectCreationFlags,
            string namespaceName, string className,
            params CSharpMethodArgumentAnnotation[] methodArgumentAnnotations)
            : base(namespaceName, className, methodArgumentAnnotations)
        {
            Annotation = objectCreationFlags;
            // Each argument annotation is re-created together with its position j and added to the
            // base class's Arguments list, so positional order follows the constructor's params
            // array.
            for (int j = 0; j < methodArgumentAnnotations.Length; j++)
            {
                var arg = methodArgumentAnnotations[j];
                Arguments.Add(new CSharpMethodArgumentAnnotation(j, arg));
            }
        }

        public bool EqualsOwnerObjectCreation(SemanticModelAdapter model, SyntaxNode node)
        {
            // When neither name is set, any created type matches, even one the model cannot
            // resolve.
            if (NamespaceName != null || ClassName != null)
            {
                var type = model.GetTypeSymbol(node);
                if (type == null)
                    return false;
                // With NotLookToSubclass, the namespace and class name must match exactly, and a
                // null name on the annotation acts as a wildcard. Otherwise any subclass of the
                // annotated type is accepted.
                if (AreEqualFlags(ObjectCreationFlags.NotLookToSubclass))
                {
                    if (NamespaceName != null &&
                        !NamespaceName.Equals(type.ContainingNamespace == null
                            ? null
                            : SymbolNameCache.GetCachedSymbolString(type.ContainingNamespace)))
                        return false;
                    if (ClassName != null &&
                        !ClassName.Equals(type.Name))
                        return false;
                }
                else if (!type.IsSubclassOf(model, NamespaceName, ClassName, isSearchingForObjectCreation: true))
                    return false;
            }

            return true;
        }

        private bool CheckArgType(
            SemanticModelAdapter model, 
            CSharpMethodArgumentAnnotation annotArg,
            IParameterSymbol parameterSymbol)
        {
            var argumentType = parameterSymbol.Type;
            if (annotArg.AreEqualFlags(ArgFlags.NotLookToSubclass))
            {
                string namespaceName, className;
                // For array types, the full name is split at the last dot: "A.B.C" gives namespace
                // "A.B" and class "C".
                if (argumentType is IArrayTypeSymbol { Kind: SymbolKind.ArrayType } argumentArray)
                {
                    var names = argumentArray.FullName().Split('.');
                    namespaceName = string.Join(".", names.Take(names.Length - 1));
                    className     = names.Last();
                }
                else
                {
                    namespaceName = argumentType.ContainingNamespace == null
                        ? null
                        : SymbolNameCache.GetCachedSymbolString(argumentType.ContainingNamespace);
                    className     = argumentType.Name;
                }

                // Annotation names that are null are wildcards, so only the set names are
                // compared.
                if (annotArg.NamespaceName != null && !annotArg.NamespaceName.Equals(namespaceName))
                    return false;

                if (annotArg.ClassName != null && !annotArg.ClassName.Equals(className))
                    return false;

            }
            else if (!argumentType.IsSubclassOf(
                model, 
                annotArg.NamespaceName, 
                annotArg.ClassName))
                return false;

            return true;
        }

        private bool CheckMatchingParameterFlags(
            CSharpMethodArgumentAnnotation annotArg,
            IParameterSymbol parameterSymbol)
        {
            // A RefOrOut annotation rejects plain parameters. An annotation without RefOrOut does
            // not reject ref or out parameters.
            if (annotArg.RefOrOut)
            {
                var kind = parameterSymbol.RefKind;
                if (!kind.Equals(RefKind.Ref) && !kind.Equals(RefKind.Out)) 
                    return false;
            }

            // Check if parameter is params
            if (annotArg.Params != parameterSymbol.IsParams)
                return false;

            return true;
        }
        
        /// <summary>
        /// Compare current object attribute annotation with the method symbol.
        /// </summary>
        /// <param name="methodSymbol">
        /// Symbol for the annotated method.
        /// </param>
        /// <returns>
        /// Whether or not the symbol matches the signature's arguments
        /// </returns>
        public bool EqualsSignatureObjectCreation(
            SemanticModelAdapter model,
            IMethodSymbol methodSymbol)
        {
            // ArgIndifferent accepts any constructor signature without checking parameters.
            if (AreEqualFlags(ObjectCreationFlags.ArgIndifferent))
                return true;

            var methodParameters = methodSymbol.Parameters;

            var annotArgList = Arguments;
            // Having more annotation arguments than parameters is allowed only if the last
            // annotation argument has IgnoreNext.
            if (annotArgList.Count > methodParameters.Length
             && !annotArgList[annotArgList.Count - 1].AreEqualFlags(ArgFlags.IgnoreNext)) // signature param count mismatch
                    return false;

            for (int i = 0; i < methodParameters.Length; i++)
            {
                // Having more parameters than annotation arguments fails. For example, with 3
                // parameters and 2 annotations, the check fails at i = 2 unless an earlier
                // IgnoreNext has already returned.
                if (i > annotArgList.Count - 1) // parameters in method count is too big
                    return false;

                var parameterSymbol = methodParameters[i];
                
                if (!CheckArgType(model, annotArgList[i], parameterSymbol) )
                    return false;

                // IgnoreNext accepts once this parameter's type matches. The ref/params check for
                // this parameter and all later parameters is skipped.
                if (annotArgList[i].AreEqualFlags(ArgFlags.IgnoreNext))
                    return true;

                if (!CheckMatchingParameterFlags(annotArgList[i], parameterSymbol))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Check that signature arguments are equal to object creation arguments
        /// even node wasn't binding.
        /// </summary>
        /// <param name="model">
        /// Semantic model includes only node for analyzing.
        /// </param>
        /// <param name="node">
        /// Node <c>CSharpSyntaxNode</c> to analyze method arguments.
        /// Must be object creation node (<c>BaseObjectCreationExpressionSyntax</c> or 
        /// <c>AttributeSyntax</c>)
        /// </param>
        /// <returns>is signature arguments same to method arguments or not</returns>
        public bool EqualsSignatureObjectCreationWithNoSymbol(
            SemanticModelAdapter model, 
            SyntaxNode node)
        {
            if (AreEqualFlags(ObjectCreationFlags.ArgIndifferent))
                return true;

            // Any node other than an object creation or an attribute throws.
            switch (node)
            {
                case BaseObjectCreationExpressionSyntax o:
                    return EqualsSignatureObjectCreation(model, o);
                case AttributeSyntax a:
                    return EqualsSigantureAttribute(model, a);
                default:
                    throw new Exception();
            }
        }

        private bool EqualsSignatureObjectCreation(
            SemanticModelAdapter model, 
            BaseObjectCreationExpressionSyntax node)
        {
            int argumentsIndex = 0;
            int nodeIndex      = 0;

            // With no argument list, as in an initializer-only creation, the node matches only if
            // no arguments are annotated.
            if (node.ArgumentList == null)
                return Arguments.Count == 0;

            var nodeArguments = node.ArgumentList.Arguments;

            while (nodeIndex < nodeArguments.Count)
            {
                if (argumentsIndex >= Arguments.Count)
                    return false;

                var nodeArg = nodeArguments[nodeIndex];

                // Parentheses are stripped so that the type is taken from the inner expression.
                var argument = nodeArg.Expression.SkipParenthesize();
                if (!CheckArgument(model, argument, argumentsIndex))
                    return false;

                bool nodeRefOutFlag = 
                    nodeArg.RefOrOutKeyword.IsKind(SyntaxKind.RefKeyword) ||
                    nodeArg.RefOrOutKeyword.IsKind(SyntaxKind.OutKeyword);

                // Ref or out is required on the node only when the annotation demands it.
                if (Arguments[argumentsIndex].RefOrOut && !nodeRefOutFlag)
                    return false;

                // A params annotation absorbs all remaining node arguments. Only the first of
                // those arguments has its type checked.
                if (Arguments[argumentsIndex].Params)
                {
                    argumentsIndex =  Arguments.Count;
                    break; 
                }

                argumentsIndex++;
                nodeIndex++;

            }

            //Other arguments in Signature must be with 'params' flag.
            return argumentsIndex == Arguments.Count ||
                   (argumentsIndex == Arguments.Count - 1
                    && Arguments[argumentsIndex].Params);
        }

        /// <summary>
        /// This mirrors the object-creation walk, but without any ref/out check. Each attribute
        /// argument is matched by its position.
        /// </summary>
        private bool EqualsSigantureAttribute(
            SemanticModelAdapter model, 
            AttributeSyntax node)
        {
            int argumentsIndex = 0;
            int nodeIndex      = 0;

            if (node.ArgumentList == null)
                return Arguments.Count == 0;
            
            var args = node.ArgumentList.Arguments;

            while (nodeIndex < args.Count)
            {
                if (argumentsIndex >= Arguments.Count)
                    return false;

                var argument = args[nodeIndex].Expression.SkipParenthesize();
                if (!CheckArgument(model, argument, argumentsIndex))
                    return false;

                if (Arguments[argumentsIndex].Params)
                {
                    argumentsIndex = Arguments.Count;
                    break; 
                }

                argumentsIndex++;
                nodeIndex++;
            }

            return argumentsIndex == Arguments.Count ||
                   (argumentsIndex == Arguments.Count - 1
                    && Arguments[argumentsIndex].Params);
        }

        private bool CheckArgument(
            SemanticModelAdapter model, 
            ExpressionSyntax argument, 
            int argumentsIndex)
        {

            // In exact mode, an expression whose type cannot be resolved compares as null, so it
            // fails whenever the annotation has a name set.
            if (Arguments[argumentsIndex].AreEqualFlags(ArgFlags.NotLookToSubclass))
            {
                var nodeArgType = model.GetTypeSymbol(argument);
                if (Arguments[argumentsIndex].NamespaceName != null &&
                    !Arguments[argumentsIndex].NamespaceName.Equals(
                        nodeArgType?.ContainingNamespace == null
                            ? null
                            : SymbolNameCache.GetCachedSymbolString(nodeArgType.ContainingNamespace)))
                    return false;
                if (Arguments[argumentsIndex].ClassName != null)
                    if (!Arguments[argumentsIndex].ClassName.Equals(
                            nodeArgType?.Name))
                        return false;
            }
            else if ((Arguments[argumentsIndex].NamespaceName != null ||
                      Arguments[argumentsIndex].ClassName != null) &&
                     (!model.GetTypeSymbol(argument)
                          ?.IsSubclassOf(
                              model,
                              Arguments[argumentsIndex]
                                  .NamespaceName,
                              Arguments[argumentsIndex]
                                  .ClassName,
                              isSearchingForObjectCreation: true) ?? true))
                return false;

            return true;
        }

        public bool AreEqualFlags(ObjectCreationFlags param) => (Annotation & param) == param;

        /// <summary>
        /// The argument list is copied so the clone can change its arguments without touching the
        /// original. The argument objects themselves are still shared.
        /// </summary>
        public CSharpObjectCreationAnnotation ShallowCopy()
        {
            var result = (CSharpObjectCreationAnnotation)MemberwiseClone();
            result.Arguments = Arguments.ToList();
            return result;
        }

        /// <summary>
        /// The clone keeps this instance's flags and names but takes its arguments from the given
        /// sequence.
        /// </summary>
        public override AnnotationContainingArgumentsBase ShallowCopyWithNewArguments(System.Collections.Generic.IEnumerable<CSharpMethodArgumentAnnotation> argumentsAnnotation)
        {
            var result = (CSharpObjectCreationAnnotation)MemberwiseClone();
            result.Arguments = argumentsAnnotation.ToList();
            return result;
        }

        /// <summary>
        /// Null names are printed as "*", which matches their wildcard role in the checks.
        /// </summary>
        public override string ToString() => $"{Annotation}. {NamespaceName ?? "*"}.{ClassName ?? "*"}";
    }
}
