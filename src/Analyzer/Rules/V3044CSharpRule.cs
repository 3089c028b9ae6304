/*
 * Checks classes that IsDependencyProperty accepts for "DependencyObject" and, for each property
 * declared directly in them, compares the getter and setter expressions that
 * FindDependencyPropertyMethods extracts. When CheckNodesSimilarity, comparing by value, finds
 * them different, one warning cites both lines and includes both expressions' normalized text.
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
    ///     The rule provides a warning, if the getter and the setter of a dependency property wrapper
    ///     access different dependency properties.
    /// </summary>
    [ExportClass]
    public class V3044CSharpRule : DependencyPropertyCSharpRuleBase, ISingleErrorCodeRule, IVisitClassDeclarationRule
    {
        /// <summary>
        /// Public constant so ErrorCode and other code can share the same code string.
        /// </summary>
        public const string errorCode = "V3044";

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
            // перебор всех свойств
            foreach (PropertyDeclarationSyntax prop in node.ChildNodes()
                                                           .OfType<PropertyDeclarationSyntax>()
                                                           .ToList())
            {
                // Both start null and are filled through ref only when
                // FindDependencyPropertyMethods succeeds.
                ExpressionSyntax getPair = null;
                ExpressionSyntax setPair = null;

                // Properties without a recognized dependency-property getter and setter pair are
                // skipped.
                if (!FindDependencyPropertyMethods(model, prop, ref getPair, ref setPair))
                {
                    continue;
                }

                // The CompareByValueAlways option makes the comparison value-based rather than
                // purely textual.
                if (SyntaxNodeUtils.CheckNodesSimilarity(model, getPair, setPair,
                                                         SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways))
                {
                    // get/set одинаковые
                    continue;
                }

                // выдача ошибки
                results.AppendError(
                    this,
                    new List<int> {getPair.GetLineNumber(), setPair.GetLineNumber()},
                    string.Format(AnalyzerResources.V3044Message),
                    string.Format(AnalyzerResources.V3044VerboseMessage,
                                  getPair.GetNormalizedText(),
                                  setPair.GetNormalizedText()));
            }
        }
    }
}
