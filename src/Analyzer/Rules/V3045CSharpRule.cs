/*
 * Checks classes that IsDependencyProperty accepts for "DependencyObject" and, for each property
 * declared directly in them, reads the first argument found by FindDependencyPropertyMethods as a
 * compile-time string. When that string is present and differs from the property's identifier, a
 * warning cites the argument's line and the property's line, with both names in the verbose
 * message. Properties without a constant, non-blank name are skipped.
 */
using System.Collections.Generic;
using System.Linq;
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
    ///     Diagnostic message structure:
    ///     - Short error name: The name used to register dependency property does not match registered property.
    ///     - V3045 {Level} {CWE} {LevelCategory} {FullLevel} The name '{literal}' used to register dependency property
    ///     is incorrect. Expected name: '{AppliedName}'.{DocMessage}
    /// </summary>
    [ExportClass]
    public class V3045CSharpRule : DependencyPropertyCSharpRuleBase, ISingleErrorCodeRule, IVisitClassDeclarationRule
    {
        /// <summary>
        /// Public constant so ErrorCode and other code can share the same code string.
        /// </summary>
        public const string errorCode = "V3045";

        public AnalyzerType AnalyzerType => AnalyzerType.CSharp;
        public string       ErrorCode    => errorCode;

        public uint Level => 1;

        public uint CWEId => 0;

        public void VisitClassDeclaration(SemanticModelAdapter model, VisitInfo visitInfo,
                                          ClassDeclarationSyntax node, AnalysisResults results)
        {
            if (!IsDependencyProperty(model, node, "DependencyObject"))
            {
                return;
            }

            foreach (PropertyDeclarationSyntax prop in node.ChildNodes()
                                                           .OfType<PropertyDeclarationSyntax>()
                                                           .ToList())
            {
                // Only the argument list is used here; the getter and setter outputs are
                // discarded.
                if (!FindDependencyPropertyMethods(model, prop, out _, out _, out var propArgs))
                {
                    continue;
                }

                // Takes the first argument with any parentheses stripped, e.g. `("Foo")` becomes
                // `"Foo"`; this indexing needs at least one argument.
                ExpressionSyntax registerLiteral = propArgs.Value[0]
                                                           .Expression
                                                           .SkipParenthesize();

                if (registerLiteral is null)
                {
                    continue;
                }

                // A non-constant expression or a non-string constant gives null here and is
                // skipped below; a `nameof(Foo)` argument is a constant and yields "Foo".
                var literal = model.GetConstantValue(registerLiteral).Value as string;

                if (string.IsNullOrWhiteSpace(literal))
                {
                    continue;
                }
                if (string.IsNullOrWhiteSpace(prop?.Identifier.Text))
                {
                    continue;
                }

                // The comparison is ordinal and case-sensitive, so "value" registered for a
                // property named Value is reported.
                if (literal == prop?.Identifier.Text)
                {
                    continue;
                }

                results.AppendError(
                    this,
                    new List<int> {registerLiteral.GetLineNumber(), prop.Identifier.GetLineNumber()},
                    string.Format(AnalyzerResources.V3045Message),
                    string.Format(AnalyzerResources.V3045VerboseMessage, literal, prop.Identifier.Text));
            }
        }
    }
}
