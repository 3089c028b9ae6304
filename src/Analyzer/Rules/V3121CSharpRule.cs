/*
 * Reports every enum marked with System.FlagsAttribute that has at least four members and gives
 * none of them an explicit value. Without explicit values the members take 0, 1, 2, 3 and so on,
 * so from the fourth member on a value equals a bitwise combination of earlier ones, e.g. 3 is 1 |
 * 2.
 */
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using EvbenorReportsLibrary.AnalyzerReport.Enums;

namespace BelraVex.ObmeRix.Analyzer.Rules;

public class V3121CSharpRule : ISingleErrorCodeRule, IVisitEnumDeclarationRule
{
    public uint Level { get; private set; } = 2;

    public const string errorCode = "V3121";
    public string ErrorCode => errorCode;
    public AnalyzerType AnalyzerType => AnalyzerType.CSharp;
    public uint CWEId => 0;
    public void VisitEnumDeclaration(SemanticModelAdapter model, VisitInfo visitInfo, EnumDeclarationSyntax node, AnalysisResults results)
    {
        ApplyRuleV3121(model, node, results);
    }

    private void ApplyRuleV3121(SemanticModelAdapter model, EnumDeclarationSyntax node, AnalysisResults results)
    {
        if (node.Members.Count < 4)
            return;

        // An enum with no attributes cannot carry Flags, so it is rejected before any attribute
        // symbol is resolved.
        if (!node.AttributeLists.Any())
            return;

        if (node.Members.Where(member => member.EqualsValue != null).Any())
            return;

        // Attributes are matched on their resolved type's full name rather than their written
        // text.
        var FlagsFullName = typeof(System.FlagsAttribute).FullName;
        if (!node.AttributeLists.Where(attributeList => attributeList.Attributes.Where(attribute => model.GetTypeSymbol(attribute)?.FullName() == FlagsFullName).Any()).Any())
            return;

        results.AppendError(
                    this,
                    node,
                    AnalyzerResources.V3121Message,
                    string.Format(AnalyzerResources.V3121VerboseMessage, node.Identifier),
                    Level);
    }
}
