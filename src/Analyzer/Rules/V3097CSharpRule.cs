/*
 * Reports a type marked with the serializable attribute whose serialized fields or properties have
 * non-serializable types. Types that implement ISerializable or IXmlSerializable are exempt. The
 * attribute check runs before TryGetBaseInfo at level 3, which fills typeSmb and typeMembers for
 * ApplyRuleV3097. Offending member lines are appended to a list seeded with the type's line, and
 * at most five lines are reported.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using static BelraVex.ObmeRix.Analyzer.Rules.Base.SerializationUtils;

namespace BelraVex.ObmeRix.Analyzer.Rules;

public sealed class V3097CSharpRule : SerializationCSharpBaseRule, IVisitClassDeclarationRule, IVisitStructDeclarationRule
{
    /// <summary>
    /// The first reported line is always the type identifier, so at most four member lines appear.
    /// </summary>
    private const int MaxErrorLinesCount = 5;
    private const uint RuleLevel = 3;

    public override string ErrorCode => "V3097";
    public override uint CWEId => 0;

    public void VisitClassDeclaration(
        SemanticModelAdapter model,
        VisitInfo visitInfo,
        ClassDeclarationSyntax node,
        AnalysisResults results)
    {
        ApplySerializationRule(model, node, results);
    }

    public void VisitStructDeclaration(
        SemanticModelAdapter model,
        VisitInfo visitInfo,
        StructDeclarationSyntax node,
        AnalysisResults results)
    {
        ApplySerializationRule(model, node, results);
    }

    private void ApplySerializationRule(
        SemanticModelAdapter model,
        TypeDeclarationSyntax node,
        AnalysisResults results)
    {
        if (!IsTypeDeclImplementAttribute(model, node, SerializableAttributeName))
            return;

        if (!TryGetBaseInfo(model, node, RuleLevel))
            return;

        // Seeding the list with the type line is why ApplyRuleV3097 tests for more than one entry.
        List<int> errLines = [node.Identifier.GetLineNumber()];

        if (ApplyRuleV3097(model, node, errLines))
        {
            results.AppendError(
                this,
                errLines.Take(MaxErrorLinesCount),
                AnalyzerResources.V3097Message,
                string.Format(AnalyzerResources.V3097VerboseMessage, node.Identifier.ValueText));
        }
    }

    private bool ApplyRuleV3097(SemanticModelAdapter model, TypeDeclarationSyntax node, List<int> errMembersLines)
    {
        // The true argument is passed to both interface checks, and a type with either interface
        // controls its own serialization.
        if (typeSmb!.IsImplementInterface(SerializationMembersUtils.ISerializableName, true) ||
            typeSmb.IsImplementInterface(IXmlSerializableName, true))
        {
            return false;
        }

        foreach (ISymbol declMember in typeMembers.GetSerializedMembers())
        {
            // Serialized members are read as fields or properties: any member whose kind is not
            // Field is cast as a property.
            ITypeSymbol memberType = declMember.Kind == SymbolKind.Field
                ? (declMember as IFieldSymbol)!.Type
                : (declMember as IPropertySymbol)!.Type;

            if (memberType.IsSerializableType() == false)
            {
                SyntaxNode? serFieldDecl = declMember.GetNodeDeclaration();
                int? lineNum = serFieldDecl?.GetLineNumber();

                // A member whose declaration node or line can't be found adds nothing, so on its
                // own it cannot trigger the error.
                if (lineNum.HasValue)
                    errMembersLines.Add(lineNum.Value);
            }
        }

        // Example: the type line plus one bad field gives a count of 2, so the rule reports.
        return errMembersLines.Count > 1;
    }
}
