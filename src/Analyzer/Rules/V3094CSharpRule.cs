/*
 * Reports a non-abstract class or struct that implements ISerializable but has no constructor
 * accepted by IsSerializationConstructor. Each visit first calls the inherited TryGetBaseInfo and
 * stops if it fails. ApplyRuleV3094 then reads inherited state (IncludeBaseTypes, typeMembers,
 * typeSmb), and the finding is placed on the line of the type's name.
 */
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;

namespace BelraVex.ObmeRix.Analyzer.Rules;

public sealed class V3094CSharpRule : SerializationCSharpBaseRule,
    IVisitStructDeclarationRule,
    IVisitClassDeclarationRule
{
    public override string ErrorCode => "V3094";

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
        if (!TryGetBaseInfo(model, node, 1))
            return;

        if (ApplyRuleV3094(model, node))
        {
            results.AppendError(
                this,
                [node.Identifier.GetLineNumber()],
                AnalyzerResources.V3094Message,
                string.Format(AnalyzerResources.V3094VerboseMessage, node.Identifier.ValueText)
            );
        }
    }

    private bool ApplyRuleV3094(
        SemanticModelAdapter model,
        TypeDeclarationSyntax node
    )
    {
        // Each early false keeps the rule silent. The checks are: ISerializable not implemented
        // (per IncludeBaseTypes), AreImplementedPublicConstructors failing for the constructors,
        // or an abstract type.
        if (!ImplementISerializable(IncludeBaseTypes))
            return false;

        var ctors = typeMembers.GetCtors();

        if (!SerializationMembersUtils.AreImplementedPublicConstructors(model, ctors))
            return false;

        if (typeSmb.IsAbstract)
            return false;

        // A report needs both conditions: no constructor is a serialization constructor, and the
        // declaration itself passes IsTypeDeclImplementISerializable.
        return !ctors.Any(SerializationUtils.IsSerializationConstructor) && IsTypeDeclImplementISerializable(model, node);
    }
}
