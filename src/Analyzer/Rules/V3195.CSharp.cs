/*
 * Reports nested collection initializers such as Member = { a, b } inside an object initializer
 * when the target member was never given an instance. Such an initializer calls Add on the
 * member's current value instead of assigning it, so the value would still be null. Explicit and
 * target-typed new expressions both go to ProcessObjectCreation. It filters each initializer
 * through a series of checks: declaration-site initializers, non-auto properties, extension Add
 * methods and whatever the constructor might assign. IsChangedInBody scans a constructor body
 * conservatively and answers true whenever the member could have been set.
 */
using System;
using System.Collections.Generic;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using EvbenorReportsLibrary.AnalyzerReport.Enums;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
    /// <summary>
    /// Diagnostic rule to detect NullReferenceException in object initializer during property initialization.
    /// O ComplexObject = new ComplexObject
    ///  {
    ///        RequiredList = {
    ///            Prop //error: must be complexObject.Prop
    ///        }
    ///   };
    /// </summary>
    public partial class V3195CSharpRule : ISingleErrorCodeRule, IVisitObjectCreationExpressionRule,
        IVisitImplicitObjectCreationExpressionRule
    {
        public string ErrorCode => "V3195";
        public uint Level => (uint)DiagnosticSeverity.Info;

        public uint CWEId => 476; // Null-pointer dereferencing

        public AnalyzerType AnalyzerType => AnalyzerType.CSharp;

        public void VisitImplicitObjectCreationExpression(SemanticModelAdapter model, VisitInfo visitInfo,
            ImplicitObjectCreationExpressionSyntax node, AnalysisResults results)
        {
            ProcessObjectCreation(model, node, results);
        }

        public void VisitObjectCreationExpression(SemanticModelAdapter model, VisitInfo visitInfo,
            ObjectCreationExpressionSyntax node, AnalysisResults results)
        {
            ProcessObjectCreation(model, node, results);
        }

        /// <summary>
        /// Requires an object initializer; a new expression without one has nothing to check.
        /// </summary>
        public void ProcessObjectCreation(SemanticModelAdapter model, BaseObjectCreationExpressionSyntax node, AnalysisResults results)
        {
            if (node.Initializer?.Expressions is not { } initializers)
                return;

            // An argument-free call to an implicitly declared constructor cannot set any member,
            // which lets the constructor scan be skipped.
            var emptyConstructorArguments = node.ArgumentList == null || node.ArgumentList.Arguments.Count == 0;

            // The constructor symbol's ContainingType is the created type, used to limit checks to
            // members declared on that type.
            var objectCreationSymbol = model.GetSymbol(node);

            if (objectCreationSymbol == null)
                return;

            foreach (var expression in initializers)
            {
                if (expression is not AssignmentExpressionSyntax assignment)
                    continue;

                // When the left side is a non-auto property, the loop stops entirely rather than
                // skipping, so later initializers in the same object are not examined. For fields
                // the lookup fails, propertySymbol stays null, and the member is treated as a
                // field below.
                if (model.TryGetSymbol(assignment.Left, out IPropertySymbol? propertySymbol) &&
                    propertySymbol.IsAutoImplementedProperty() != true)
                    break;

                // Only the Member = { ... } form is of interest; Member = new List<int> { ... }
                // assigns a real instance.
                if (!assignment.Right.IsKind(SyntaxKind.CollectionInitializerExpression))
                    continue;

                var declaringCollection =
                    SyntaxNodeUtils.GetDeclaringSyntax(assignment.Left, model);

                if (declaringCollection == null)
                    continue;

                var collectionDeclarationSymbol = model.GetSymbol(declaringCollection);

                if (collectionDeclarationSymbol == null)
                    continue;

                // Members declared on another type, such as a base class, are skipped.
                if (objectCreationSymbol.ContainingType != collectionDeclarationSymbol.ContainingType)
                    continue;

                var collectionInitializerExpression = assignment.Right as InitializerExpressionSyntax;

                // An Add resolved to an extension method, or one whose kind cannot be determined
                // (null), may handle a null receiver, so the member is skipped.
                if (collectionInitializerExpression != null &&
                    IsExtensionAddMethod(model, assignment.Left, collectionInitializerExpression) != false)
                    continue;

                // Skips members that already get a value where they are declared.
                if (IsCollectionInitializedWhenDeclared(declaringCollection, collectionDeclarationSymbol))
                    continue;

                var declaringNode = SyntaxNodeUtils.GetDeclaringSyntax(node, model);

                var parentSymbolCreation = objectCreationSymbol;

                // Any constructor that takes arguments or is written in source may assign the
                // member, so its body is inspected first.
                if (!emptyConstructorArguments || !objectCreationSymbol.IsImplicitlyDeclared)
                {
                    if (MayChangeInConstructor(model, declaringNode, declaringCollection, parentSymbolCreation))
                        continue;
                }

                // A member whose symbol is not a property is worded as a field in the message.
                var whereIsField = propertySymbol == null ? "field" : "property";

                var notes = new List<string> { "SEC-NULL" };

                // The warning is attached both to the initializer's member reference and to the
                // member's declaration.
                results.AppendError(this,
                    new List<SyntaxNode>
                    {
                        assignment.Left,
                        declaringCollection,
                    },
                    string.Format(AnalyzerResources.V3195Message, whereIsField),
                    string.Format(AnalyzerResources.V3195MessageVerbose, collectionDeclarationSymbol.Name,
                        whereIsField),
                    verbMsgFormatString: AnalyzerResources.V3195MessageVerbose,
                    securityTags: notes);
            }
        }
        
        /// <summary>
        /// Conservatively answers whether the constructor body could assign the member. Any doubt
        /// returns true, which suppresses the warning.
        /// </summary>
        private bool IsChangedInBody(SemanticModelAdapter model, SyntaxNode declaringCollection, SyntaxNode body,
            ISymbol? objectCreationSymbol)
        {
            foreach (var descendantNode in body.DescendantNodes())
            {
                if (descendantNode is InvocationExpressionSyntax invocationExpressionSyntax)
                {
                    // Without a known created type, calls cannot be told apart, so any call counts
                    // as a possible change.
                    if (objectCreationSymbol == null)
                        return true;
                    
                    var symbolOfMethod = model.GetSymbol(invocationExpressionSyntax);

                    // An unresolved call, or a call to a method of the created type itself, might
                    // assign the member.
                    if (symbolOfMethod == null || objectCreationSymbol.ContainingType == symbolOfMethod.ContainingType)
                        return true;

                    foreach (var argument in invocationExpressionSyntax.ArgumentList.Arguments)
                    {
                        var expression =
                            argument.Expression?.SkipParenthesizeAndCast();

                        // Passing this hands the whole object to other code, which could set the
                        // member.
                        if (expression is ThisExpressionSyntax)
                            return true;

                        var symbolOfPassedParameter = model.GetSymbol(expression);

                        // Returns true for an argument that is itself a call whose symbol is
                        // unknown or belongs to the created type, or for an argument that reads a
                        // non-auto property, whose accessor could run arbitrary code.
                        if (!(symbolOfPassedParameter != null &&
                              symbolOfPassedParameter.ContainingType != objectCreationSymbol.ContainingType ||
                              expression is not InvocationExpressionSyntax) ||
                            symbolOfPassedParameter is IPropertySymbol propertySymbol &&
                            propertySymbol.IsAutoImplementedProperty() != true)
                            return true;

                        // Passing the member itself, for example as a ref argument, may set it.
                        if (SyntaxNodeUtils.AreNodesTheSameVariable(
                                model,
                                declaringCollection,
                                expression,
                                SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways, null, null))
                            return true;
                    }
                }
                else
                {
                    // Any non-auto property touched in the body may run code that assigns the
                    // member.
                    if (model.TryGetSymbol<IPropertySymbol>(descendantNode, out var lhsPropertySymbol))
                    {
                        if (lhsPropertySymbol.IsAutoImplementedProperty() != true)
                            return true;
                    }

                    // A direct assignment to the member in the body means it is initialized before
                    // the object initializer runs.
                    if (descendantNode is AssignmentExpressionSyntax assignmentExpressionSyntax &&
                        SyntaxNodeUtils.AreNodesTheSameVariable(model, declaringCollection, assignmentExpressionSyntax.Left,
                            SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways, null, null))
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns true for a field or property with an = initializer and for a non-auto property,
        /// whose getter may produce an instance rather than null.
        /// </summary>
        private bool IsCollectionInitializedWhenDeclared(SyntaxNode declaringCollection, ISymbol declaringCollectionSymbol)
        {
            if (declaringCollection is VariableDeclaratorSyntax variableDeclarator)
            {
                if (variableDeclarator.Initializer != null)
                    return true;
            }
            else if (declaringCollection is PropertyDeclarationSyntax propertyDeclaration)
            {
                if (propertyDeclaration.Initializer != null)
                    return true;

                if (declaringCollectionSymbol is IPropertySymbol propertySymbol) 
                    if (propertySymbol.IsAutoImplementedProperty() != true) 
                        return true;
            }
            
            return false;
        }

        /// <summary>
        /// Returns true, meaning the member may be set, unless the constructor is a plain source
        /// declaration with a body that IsChangedInBody finds harmless.
        /// </summary>
        private bool MayChangeInConstructor(SemanticModelAdapter model, SyntaxNode constructorNode,
            SyntaxNode declaringCollection, ISymbol? objectCreationSymbol)
        {
            // A declaration that is not a constructor syntax cannot be inspected, so it is assumed
            // to set the member.
            if (constructorNode is not ConstructorDeclarationSyntax constructorDeclaration)
                return true;

            // A : this(...) or : base(...) call runs other code first, which could set the member.
            if (constructorDeclaration.Initializer != null)
                return true;

            SyntaxNode body;
            if (constructorDeclaration.Body != null)
                body = constructorDeclaration.Body;
            else if (constructorDeclaration.ExpressionBody != null)
                body = constructorDeclaration.ExpressionBody;
            else
                return true; // Can't check. Have to trigger

            return IsChangedInBody(model, declaringCollection, body, objectCreationSymbol);
        }
    }
}
