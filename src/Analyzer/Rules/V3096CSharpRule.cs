/*
 * Reports a class or struct that implements ISerializable but is not marked with the serializable
 * attribute. Both visit methods pass the declaration to one shared check. That check first calls
 * TryGetBaseInfo at level 1, which fills the inherited typeSmb and typeMembers that ApplyRuleV3096
 * reads. Abstract types are skipped, as are types that fail the model's public-constructor check.
 */
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using static BelraVex.ObmeRix.Analyzer.Rules.Base.SerializationUtils;
using static BelraVex.ObmeRix.Analyzer.Rules.Base.SerializationMembersUtils;

namespace BelraVex.ObmeRix.Analyzer.Rules;

public sealed class V3096CSharpRule
    : SerializationCSharpBaseRule, IVisitClassDeclarationRule, IVisitStructDeclarationRule, IConfigurableRule
{
    public override string ErrorCode => "V3096";
    public override uint CWEId => 0;

    public void VisitStructDeclaration(
        SemanticModelAdapter model,
        VisitInfo visitInfo,
        StructDeclarationSyntax node,
        AnalysisResults results)
    {
        ApplySerializationRule(model, node, results);
    }

    public void VisitClassDeclaration(
        SemanticModelAdapter model,
        VisitInfo visitInfo,
        ClassDeclarationSyntax node,
        AnalysisResults results)
    {
        ApplySerializationRule(model, node, results);
    }

    private void ApplySerializationRule(
        SemanticModelAdapter model,
        TypeDeclarationSyntax node,
        AnalysisResults results)
    {
        const uint level = 1;

        // Without base info, typeSmb and typeMembers are not ready, so the rule stops here rather
        // than dereference them.
        if (!TryGetBaseInfo(model, node, level))
            return;

        if (ApplyRuleV3096(model, node))
        {
            // The single reported line is the type identifier's line, and the verbose text names
            // the type.
            results.AppendError(
               this,
               [node.Identifier.GetLineNumber()],
               AnalyzerResources.V3096Message,
               string.Format(AnalyzerResources.V3096VerboseMessage, node.Identifier.ValueText));
        }
    }

    private bool ApplyRuleV3096(SemanticModelAdapter model, TypeDeclarationSyntax node)
    {
        if (!ImplementISerializable(IncludeBaseTypes))
            return false;

        if (!model.AreImplementedPublicConstructors(GetCtors(typeMembers)))
            return false;

        if (typeSmb!.IsAbstract)
            return false;

        // The type's own declaration must show ISerializable, checked through the node rather than
        // only the symbol.
        return IsTypeDeclImplementISerializable(model, node) &&
               !IsMarkedAttribute(typeSmb, SerializableAttributeName);
    }
}
