/*
 * Reports dependency properties whose registered type differs from the declared property type, or
 * whose metadata default value has a type that does not fit the registered one. For each property
 * of a qualifying class, helpers find the registration call's argument list. The second argument
 * must be a typeof expression. When a fourth argument exists, it is unpacked into metadata
 * arguments, and the default value expression is taken from them. A type mismatch is reported and
 * ends the checks for that property, so the default value is only examined when the types agree.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using EvbenorReportsLibrary.AnalyzerReport.Enums;
using System.Collections.Generic;
using System.Linq;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
    public class V3046CSharpRule : DependencyPropertyCSharpRuleBase, ISingleErrorCodeRule, IVisitClassDeclarationRule
    {
        public const string errorCode = "V3046";

        public AnalyzerType AnalyzerType => AnalyzerType.CSharp;

        public string ErrorCode => errorCode;

        /// <inheritdoc/>
        public uint Level => 1u;

        /// <inheritdoc/>
        public uint CWEId => 0;

        public void VisitClassDeclaration(SemanticModelAdapter model, VisitInfo visitInfo, ClassDeclarationSyntax node, AnalysisResults results)
        {
            if (!IsDependencyProperty(model, node, "DependencyObject"))
                return;

            // Only direct child nodes are scanned, so properties declared inside nested types are
            // not taken from this node.
            List<PropertyDeclarationSyntax> propertyDeclarations = [.. node.ChildNodes().OfType<PropertyDeclarationSyntax>()];

            foreach (PropertyDeclarationSyntax propertyDeclaration in propertyDeclarations)
            {
                // The discarded outputs are not used; the matched argument list is dereferenced
                // with ! below on the basis that a true result supplies it.
                if (FindDependencyPropertyMethods(model, propertyDeclaration, out _, out _, out SeparatedSyntaxList<ArgumentSyntax>? matchedArgumets) == false)
                    continue;

                if (model.GetSymbol(propertyDeclaration) is not IPropertySymbol propertyFullName)
                    continue;

                // Index 1 holds the registered type; a type argument that is not a literal typeof
                // expression, such as a variable of type Type, is skipped rather than guessed.
                if (matchedArgumets!.Value[1].Expression.SkipParenthesize() is not TypeOfExpressionSyntax typeOf || typeOf.Type is null)
                    continue;

                ITypeSymbol? typeRegistry = model.GetTypeSymbol(typeOf.Type);

                // warning [built in type]
                if (typeRegistry is null || typeRegistry.IsKindEqual(SymbolKind.ArrayType))
                    continue;

                // Types are compared as full-name strings, so registering typeof(int) for a
                // property declared as string differs and is reported.
                string classType = typeRegistry.FullName();
                if (classType != propertyFullName.Type?.FullName())
                {
                    // The report carries both the typeof argument line and the property name line;
                    // continue skips the default-value check for a property already reported.
                    results.AppendError(this, new List<int> { matchedArgumets.Value[1].GetLineNumber(), propertyDeclaration.Identifier.GetLineNumber() }, string.Format(AnalyzerResources.V3046Message),
                        string.Format(AnalyzerResources.V3046VerboseMessage, classType, propertyFullName.Type?.FullName()));
                    continue;
                }

                // Arguments are zero-based, so three or fewer means there is no index 3 holding
                // the metadata.
                if (matchedArgumets.Value.Count <= 3)
                    continue;

                // A null result means index 3 could not be read as metadata; an empty list has no
                // default value to inspect.
                SeparatedSyntaxList<ArgumentSyntax>? propertyMetadataMatchedArgumets = GetPropertyMetadataArguments(model, matchedArgumets.Value[3].Expression.SkipParenthesize());
                if (propertyMetadataMatchedArgumets == null)
                    continue;

                if (propertyMetadataMatchedArgumets.Value.Count < 1)
                    continue;

                ExpressionSyntax? defaultValueExpression = GetExpressionDefaulValue(model, propertyMetadataMatchedArgumets);

                if (defaultValueExpression is null)
                    continue;

                // ignore types "null"
                if (defaultValueExpression is LiteralExpressionSyntax && defaultValueExpression.IsKind(SyntaxKind.NullLiteralExpression))
                    continue;

                // A default that resolves to a method symbol is not type-checked here.
                ISymbol? symbol = model.GetSymbol(defaultValueExpression);
                ITypeSymbol? typeSymbol = model.GetTypeSymbol(defaultValueExpression);

                if (symbol is not null && symbol.Kind == SymbolKind.Method)
                    continue;
                // Unresolved types with blank names cannot be compared by name, so they are
                // skipped instead of being reported.
                if (string.IsNullOrWhiteSpace(typeSymbol?.FullName()) && typeSymbol != null && typeSymbol.Kind == SymbolKind.ErrorType)
                    continue;

                // in the case of non-cs files, such a check is required: typeSymbol?.FullName() == typeof(object).FullName
                string? typeName = typeSymbol?.FullName();
                // When the default is typed as object, the type is read from a public readonly
                // field's initializer instead; if the field is not both public and readonly,
                // typeName stays the object name and is compared as is.
                if (typeName == typeof(object).FullName)
                {
                    // Symbols without source, or not declared as an initialized variable, end this
                    // property's check; locals pass here but fail the next test because their
                    // declarator's grandparent is not a field.
                    VariableDeclaratorSyntax? variableDeclarator = symbol?.DeclaringSyntaxReferences.FirstOrDefault()?.GetSyntax() as VariableDeclaratorSyntax;

                    if (variableDeclarator?.Initializer?.Value is null)
                        continue;

                    if (variableDeclarator.Parent?.Parent is not FieldDeclarationSyntax fieldDeclaration)
                        continue;

                    if (fieldDeclaration.Modifiers.Any(dsdv => dsdv.IsKind(SyntaxKind.PublicKeyword)) &&
                        fieldDeclaration.Modifiers.Any(dsdv => dsdv.IsKind(SyntaxKind.ReadOnlyKeyword)))
                    {
                        ITypeSymbol? variableTypeSymbol = model.GetTypeSymbol(variableDeclarator.Initializer.Value);
                        typeName = variableTypeSymbol?.FullName();
                        if (typeName is null)
                            continue;
                    }
                }

                // only for the case when there is nullability because it affects warning only if "object"
                if (classType != typeName)
                {
                    // This is true only when the trimmed names differ: a registered type written
                    // as X? against a default of type X becomes equal after trimming, and nothing
                    // is reported.
                    if (!classType?.TrimEnd('?').Equals(typeName) == true)
                    {
                        // A default whose type derives from the registered type, matched by its
                        // namespace and name, is accepted.
                        if (!typeSymbol!.IsSubclassOf(model, typeRegistry?.ContainingNamespace?.GetCachedSymbolString(), typeRegistry?.Name, true))
                        {
                            // This report points at the default value expression and then at the
                            // typeof argument.
                            results.AppendError(this, new List<int> { defaultValueExpression.GetLineNumber(), matchedArgumets.Value[1].GetLineNumber() },
                                string.Format(AnalyzerResources.V3046MessageForDefaulValue),
                                string.Format(AnalyzerResources.V3046VerboseMessageForDefaulValue, classType, typeSymbol?.FullName())
                            );
                        }
                    }
                }
            }
        }
    }
}
