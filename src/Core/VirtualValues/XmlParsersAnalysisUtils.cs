using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;

namespace BelraVex.ObmeRix.Core.VirtualValues;

/// <summary>
/// The state of the settings of an XML parser (XmlReaderSettings, XmlTextReader, XmlDocument)
/// that decide whether it resolves external entities (XXE) or expands entities without a limit
/// (XEE). Only vulnerable states are kept on a value (see AppendXmlReaderStateAnnotation).
/// </summary>
public static class XmlParsersAnalysisUtils
{
    private const string XmlNamespace = "System.Xml";
    private const int DtdProcessingParse = 2;

    /// <summary>
    /// The states of a newly created parser object, with the values given in its object
    /// initializer; null when the created type is not a parser whose settings are tracked.
    /// </summary>
    public static Dictionary<XmlReaderSetting, XmlReaderStateAnnotation>? GetXmlReaderState(
        SemanticModelAdapter model,
        BaseObjectCreationExpressionSyntax objectCreation,
        ITypeSymbol? createdType,
        Func<ExpressionSyntax, IntegerVirtualValue?> getIntegerValue,
        Func<ExpressionSyntax, BooleanVirtualValue?> getBooleanValue,
        Func<ExpressionSyntax, ReferenceVirtualValue?> getReferenceValue)
    {
        if (createdType?.ContainingNamespace?.ToDisplayString() != XmlNamespace)
            return null;

        var state = new Dictionary<XmlReaderSetting, XmlReaderStateAnnotation>();
        switch (createdType.Name)
        {
            case "XmlReaderSettings":
                // DTD processing is prohibited by default; entities are not limited.
                state[XmlReaderSetting.MaxExternalEntitiesChars] = new(XmlReaderSetting.MaxExternalEntitiesChars, true, false, objectCreation);
                break;
            case "XmlTextReader":
                // The legacy reader parses DTDs by default and has no entity limit.
                state[XmlReaderSetting.DTDProcessing] = new(XmlReaderSetting.DTDProcessing, true, false, objectCreation);
                state[XmlReaderSetting.MaxExternalEntitiesChars] = new(XmlReaderSetting.MaxExternalEntitiesChars, true, false, objectCreation);
                break;
            case "XmlDocument":
                state[XmlReaderSetting.DTDProcessing] = new(XmlReaderSetting.DTDProcessing, true, false, objectCreation);
                break;
            default:
                return null;
        }

        if (objectCreation.Initializer is { } initializer)
        {
            foreach (var assignment in initializer.Expressions.OfType<AssignmentExpressionSyntax>())
            {
                if (GetAssignedSettingState(model, assignment, getIntegerValue, getBooleanValue, getReferenceValue) is { } annotation)
                    state[annotation.Setting] = annotation;
            }
        }

        return state;
    }

    /// <summary>
    /// The states of the settings object passed to XmlReader.Create; none for other calls.
    /// </summary>
    public static IEnumerable<XmlReaderStateAnnotation> GetXmlReaderStateFromSettings(
        SemanticModelAdapter model,
        InvocationExpressionSyntax invocation,
        Func<ExpressionSyntax, ReferenceVirtualValue?> getReferenceValue)
    {
        if (model.GetSymbol(invocation) is not IMethodSymbol { Name: "Create", ContainingType: { Name: "XmlReader" } type }
            || type.ContainingNamespace?.ToDisplayString() != XmlNamespace)
            return [];

        var settingsArgument = invocation.ArgumentList.Arguments
            .FirstOrDefault(a => model.GetTypeSymbol(a.Expression) is { Name: "XmlReaderSettings" });

        return settingsArgument is null
            ? []
            : getReferenceValue(settingsArgument.Expression)?.GetXmlReaderStateAnnotations().ToArray() ?? [];
    }

    /// <summary>
    /// The state a parser setting takes from an assignment such as
    /// <c>settings.DtdProcessing = DtdProcessing.Parse</c>; null when the target is no tracked setting.
    /// </summary>
    public static XmlReaderStateAnnotation? GetAssignedSettingState(
        SemanticModelAdapter model,
        AssignmentExpressionSyntax assignment,
        Func<ExpressionSyntax, IntegerVirtualValue?>? getIntegerValue,
        Func<ExpressionSyntax, BooleanVirtualValue?>? getBooleanValue,
        Func<ExpressionSyntax, ReferenceVirtualValue?>? getReferenceValue)
    {
        if (model.GetSymbol(assignment.Left) is not IPropertySymbol property
            || property.ContainingType?.ContainingNamespace?.ToDisplayString() != XmlNamespace)
            return null;

        var right = assignment.Right;
        var constant = model.GetConstantValue(right);
        switch (property.Name)
        {
            case "DtdProcessing":
            {
                var isParse = constant.HasValue
                    ? Convert.ToInt32(constant.Value) == DtdProcessingParse
                    : getIntegerValue?.Invoke(right) is { IsAbstractValue: false } value && value.GetMinBound() <= DtdProcessingParse && value.GetMaxBound() >= DtdProcessingParse;
                return new(XmlReaderSetting.DTDProcessing, isParse, true, assignment);
            }
            case "ProhibitDtd":
            {
                var isAllowed = constant.HasValue
                    ? constant.Value is false
                    : getBooleanValue?.Invoke(right) is { State: VirtualState.False };
                return new(XmlReaderSetting.DTDProcessing, isAllowed, true, assignment);
            }
            case "MaxCharactersFromEntities":
            {
                // Zero means no limit.
                var isUnlimited = constant.HasValue
                    ? Convert.ToInt64(constant.Value) == 0
                    : getIntegerValue?.Invoke(right) is { IsAbstractValue: false } value && value.Minimum <= 0;
                return new(XmlReaderSetting.MaxExternalEntitiesChars, isUnlimited, true, assignment);
            }
            case "XmlResolver":
            {
                var isNull = right.SkipParenthesize() is LiteralExpressionSyntax literal && literal.IsKind(SyntaxKind.NullLiteralExpression)
                    || getReferenceValue?.Invoke(right) is { IsNull: true };
                return new(XmlReaderSetting.XmlResolver, !isNull, true, assignment);
            }
            default:
                return null;
        }
    }

    /// <summary>
    /// External entities are resolved when DTDs are parsed and a resolver is set.
    /// </summary>
    public static bool IsXMLParserVulnerableToXXE(IEnumerable<XmlReaderStateAnnotation> state) =>
        IsVulnerable(state, XmlReaderSetting.DTDProcessing) && IsVulnerable(state, XmlReaderSetting.XmlResolver);

    /// <summary>
    /// Entities are expanded without a limit when DTDs are parsed and the entity size is not limited.
    /// </summary>
    public static bool IsXMLParserVulnerableToXEE(IEnumerable<XmlReaderStateAnnotation> state) =>
        IsVulnerable(state, XmlReaderSetting.DTDProcessing) && IsVulnerable(state, XmlReaderSetting.MaxExternalEntitiesChars);

    public static bool IsXMLParserVulnerableToXXE(ReferenceVirtualValue parser) => IsXMLParserVulnerableToXXE(parser.GetXmlReaderStateAnnotations());

    public static bool IsXMLParserVulnerableToXEE(ReferenceVirtualValue parser) => IsXMLParserVulnerableToXEE(parser.GetXmlReaderStateAnnotations());

    private static bool IsVulnerable(IEnumerable<XmlReaderStateAnnotation> state, XmlReaderSetting setting) =>
        state.Any(s => s.Setting == setting && s.IsVulnerableState);
}
