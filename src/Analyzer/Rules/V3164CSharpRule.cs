/*
 * Reports a class that IsSubclassOf matches to Exception, that TypeUtils does not consider
 * accessible from external assemblies, and whose direct base type is declared public. A null type
 * symbol, a missing base type or any failed test ends the check.
 */
using System;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using Microsoft.CodeAnalysis.CSharp;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using EvbenorReportsLibrary.AnalyzerReport.Enums;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
    public class V3164CSharpRule : IAliasedRule, IVisitClassDeclarationRule
    {
        public void VisitClassDeclaration(SemanticModelAdapter model, VisitInfo visitInfo, ClassDeclarationSyntax classDeclarationNode, AnalysisResults results)
        {
            var type = model.GetTypeSymbol(classDeclarationNode);
            if (type is null)
                return;

            if (!type.IsSubclassOf(model, typeof(Exception), true))
                return;

            if (TypeUtils.IsAccessibleFromExternalAssemblies(type))
                return;

            if (type.BaseType?.DeclaredAccessibility != Accessibility.Public)
                return;

            // The error is placed on the line of the class name and goes out through RuleAliases,
            // which holds an OWASP rule id and a C# rule id.
            results.AppendError(RuleAliases, new[] { classDeclarationNode.Identifier.GetLineNumber() }, AnalyzerResources.V3164Message);
        }

        public RuleAliases RuleAliases { get; } = new RuleAliases(new (int, RuleAlias)[]
        {
            (1, new RuleAlias("V5607", AnalyzerType.OWASP, 3, 544, new[] { AnalysisResults.GetOWASPId(7, 4, 2) })),
            (2, new RuleAlias("V3164", AnalyzerType.CSharp, 3, 544, Array.Empty<string>()))
        });

    }
}
