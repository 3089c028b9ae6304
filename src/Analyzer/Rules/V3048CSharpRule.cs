/*
 * Reports a dependency property name that one class registers more than once. Only classes that
 * pass the base-class check against DependencyObject are examined. For each qualifying field it
 * reads the registration arguments through GetInitializerExpression. It keeps only those whose
 * third argument is typeof this same class and groups them by the constant string in the first
 * argument. Each group of two or more produces one error listing the lines of all its name
 * arguments.
 */
using System;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Core.Utils;

using EvbenorReportsLibrary.AnalyzerReport.Enums;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
    public class V3048CSharpRule : DependencyPropertyCSharpRuleBase, ISingleErrorCodeRule, IVisitClassDeclarationRule
    {
        public const string errorCode = "V3048";

        public AnalyzerType AnalyzerType => AnalyzerType.CSharp;

        public string ErrorCode => errorCode;

        public uint Level => 1;

        public uint CWEId => 0;

        public void VisitClassDeclaration(SemanticModelAdapter model, VisitInfo visitInfo, ClassDeclarationSyntax node, AnalysisResults results)
        {
            if (!IsDependencyProperty(model, node, "DependencyObject"))
                return;

            // Fields qualify only when every modifier is public, static or readonly; a field with
            // no modifiers also passes, since All holds on an empty list.
            var registeredNames = node.ChildNodes()
                .OfType<FieldDeclarationSyntax>()
                .Where(n => n.Modifiers.All(m => m.IsKind(SyntaxKind.PublicKeyword)
                    || m.IsKind(SyntaxKind.StaticKeyword)
                    || m.IsKind(SyntaxKind.ReadOnlyKeyword)))
                .SelectMany(n => n.Declaration.Variables)
                .Select(fieldDeclaration => GetInitializerExpression(model, fieldDeclaration))
                .GroupBy(registerArguments =>
                {
                    // A null key marks a field that is not a registration for this class; the
                    // filter below drops that group.
                    if (registerArguments == null)
                        return null;

                    var typeOfExpression = registerArguments.Value[2].Expression.SkipParenthesize() as TypeOfExpressionSyntax;
                    var typeName = typeOfExpression?.Type == null ? null : model.GetTypeSymbol(typeOfExpression.Type)?.FullName();
                    var ownerTypeName = (model.GetSymbol(node) as INamedTypeSymbol)?.ConstructedFrom.GetCachedSymbolString();
                    // A registration in this class made for another owner type gets a null key, so
                    // it never counts toward a duplicate.
                    if (typeName != ownerTypeName)
                        return null;

                    var constantExpression = registerArguments.Value[0].Expression.SkipParenthesize();
                    var value = constantExpression == null ? null : model.GetConstantValue(constantExpression, default).Value;

                    // A first argument that is not a constant, or is a non-string constant, also
                    // yields a null key.
                    return value as string;
                })
                .Where(g => g.Count() > 1 && g.Key != null)
                .ToList();

            foreach (var duplicateName in registeredNames)
            {
                results.AppendError(this, duplicateName.Select(lpd => lpd.Value[0].GetLineNumber()).ToList(),
                    string.Format(AnalyzerResources.V3048Message),
                    string.Format(AnalyzerResources.V3048VerboseMessage, duplicateName.Key, node.Identifier.ToString())
                );
            }
        }
    }
}
