/*
 * Flags explicit and target-typed `new` expressions whose created type is, or derives from,
 * Unity's MonoBehaviour or ScriptableObject, and names the creation method to use instead. Both
 * visit methods funnel into ApplyRule. ApplyRule resolves the created type and reports for the
 * first matching dictionary key. AppendError then reads that key's short base name and suggested
 * method to build the messages.
 */
using System.Collections.Generic;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using EvbenorReportsLibrary.AnalyzerReport.Enums;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;

namespace BelraVex.ObmeRix.Analyzer.Rules;

public class V3205CSharpRule : ISingleErrorCodeRule, IVisitObjectCreationExpressionRule, IVisitImplicitObjectCreationExpressionRule
{
    public string ErrorCode => "V3205";

    public uint Level => 1;

    public uint CWEId => 0;

    public AnalyzerType AnalyzerType => AnalyzerType.CSharp;

    /// <summary>
    /// Keys are full base type names; each value holds the short base name for the plain message
    /// and the suggested factory method text.
    /// </summary>
    Dictionary<string, (string typeName, string creationMethod)>
        _targetTypeAndCreationMethodNames = new() {
            { "UnityEngine.MonoBehaviour",   ("MonoBehaviour", "GameObject.AddComponent") },
            { "UnityEngine.ScriptableObject", ("ScriptableObject", "ScriptableObject.CreateInstance") }
        };

    public void VisitImplicitObjectCreationExpression(
        SemanticModelAdapter model,
        VisitInfo visitInfo,
        ImplicitObjectCreationExpressionSyntax node,
        AnalysisResults results
    )
    {
        ApplyRule(model, node, results);
    }
    public void VisitObjectCreationExpression(
        SemanticModelAdapter model,
        VisitInfo visitInfo,
        ObjectCreationExpressionSyntax node,
        AnalysisResults results
    )
    {
        ApplyRule(model, node, results);
    }

    private void ApplyRule(SemanticModelAdapter model, BaseObjectCreationExpressionSyntax node, AnalysisResults results)
    {
        var typeSymbol = model.GetTypeSymbol(node);
        if (typeSymbol is null)
            return;

        foreach (var baseTypeName in _targetTypeAndCreationMethodNames.Keys)
        {
            // The break limits each expression to one diagnostic even if more than one key
            // matched.
            if (TypeUtils.IsEqualOrBaseType(baseTypeName, typeSymbol))
            {
                AppendError(node, baseTypeName, typeSymbol.Name, results);
                break;
            }
        }
    }

    private void AppendError(BaseObjectCreationExpressionSyntax node, string baseTypeFullName, string typeName, AnalysisResults results)
    {
        var (baseMethodName, creationMethodName) = _targetTypeAndCreationMethodNames[baseTypeFullName];
        // The verbose text uses the created type's own name, e.g. "PlayerController", while the
        // plain text uses the base name "MonoBehaviour"; both come from the same format string,
        // which is also passed as verbMsgFormatString.
        var verboseMessage = string.Format(AnalyzerResources.V3205Message, typeName, creationMethodName);
        var message = string.Format(AnalyzerResources.V3205Message, baseMethodName, creationMethodName);

        results.AppendError(this, node, message, verboseMessage, verbMsgFormatString: AnalyzerResources.V3205Message);
    }
}
