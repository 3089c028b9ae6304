/*
 * Reports a dependency property field whose registration names an owner type other than the class
 * that declares it. A helper resolves the initializer of each direct field declarator in a
 * qualifying class into the registration argument list. The third argument, which must be a typeof
 * expression, is then compared by full name with the declaring class.
 */
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using EvbenorReportsLibrary.AnalyzerReport.Enums;
using System.Collections.Generic;
using System.Linq;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
    public class V3047CSharpRule : DependencyPropertyCSharpRuleBase, ISingleErrorCodeRule, IVisitClassDeclarationRule
    {
        public const string errorCode = "V3047";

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

            // A field qualifies when every modifier is static, public or readonly. All is true on
            // an empty list, so a field with no modifiers also qualifies, while private or
            // internal fields are excluded.
            List<VariableDeclaratorSyntax> fieldDeclarations = [.. node.ChildNodes().OfType<FieldDeclarationSyntax>()
                         .Where(n => n.Modifiers.All(m => m.IsKind(SyntaxKind.StaticKeyword) ||
                                                          m.IsKind(SyntaxKind.PublicKeyword) ||
                                                          m.IsKind(SyntaxKind.ReadOnlyKeyword)))
                         .Select(n => n.Declaration.Variables)
                         .SelectMany(x => x)];

            foreach (VariableDeclaratorSyntax fieldDeclaration in fieldDeclarations)
            {
                // Null means the initializer was not matched as a registration call, so the field
                // is skipped.
                SeparatedSyntaxList<ArgumentSyntax>? matchedArgumets = GetInitializerExpression(model, fieldDeclaration);

                if (matchedArgumets is null)
                    continue;

                // Index 2 is the owner type argument of the registration.
                if (matchedArgumets.Value[2].Expression.SkipParenthesize() is not TypeOfExpressionSyntax typeOf || typeOf.Type is null)
                    return;

                string? classType = model.GetTypeSymbol(typeOf.Type)?.FullName();

                // ConstructedFrom yields the generic definition for a constructed type. A class
                // whose symbol is not a named type gives null, which differs from any resolved
                // classType and is reported.
                string? fullNameOwnerType = model.GetSymbol(node) is INamedTypeSymbol typeSymbol ? typeSymbol.ConstructedFrom.GetCachedSymbolString() : null;

                if (classType != fullNameOwnerType)
                {
                    // The verbose message names the declaring class first and the registered owner
                    // second, which is the reverse of the order of the report's lines.
                    results.AppendError(this, new List<int> { matchedArgumets.Value[2].GetLineNumber(), node.Identifier.GetLineNumber() },
                        string.Format(AnalyzerResources.V3047Message),
                        string.Format(AnalyzerResources.V3047VerboseMessage, fullNameOwnerType, classType)
                    );
                }
            }
        }
    }
}
