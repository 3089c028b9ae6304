/*
 * Configures a taint rule for insecure deserialization, reported as V5611 with CWE 502, by
 * overriding the same TaintRuleBase hooks that the SQL rule uses. Values reaching method arguments
 * or properties annotated as deserialization targets are treated as sinks, and the V5611 resource
 * strings supply the message text. Unlike the SQL rule, the analyzer type is C_Sharp rather than
 * OWASP. Only InsecureDeserialization sanitization clears a value here. The OWASP identifiers are
 * built once, when each instance is created.
 */
using System.Collections.Generic;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.Analyzer.Core.Annotations;
using BelraVex.ObmeRix.Rules.Base;
using BelraVex.ObmeRix.Core.VirtualValues;

using EvbenorReportsLibrary.AnalyzerReport.Enums;

namespace BelraVex.ObmeRix.Analyzer.Rules;
public sealed class V5611CSharpRule : TaintRuleBase, ISASTRuleInfo
{
    /// <summary>
    /// These constants back the Level and CWEId properties, so GetCWEId and the SASTRuleInfo
    /// members report the same values.
    /// </summary>
    private const uint _defaultLevel = 1u;
    private const uint _cweID = 502u;
    public string ErrorCode => "V5611";
    public uint Level => _defaultLevel;
    public uint CWEId => _cweID;
    public AnalyzerType AnalyzerType => AnalyzerType.C_Sharp;

    /// <summary>
    /// All parameters are ignored, so every report from this rule carries CWE 502 whatever the
    /// infector or call context.
    /// </summary>
    protected override uint GetCWEId(ExpressionSyntax infector, SemanticModelAdapter model, (SyntaxNode, SyntaxNode, int) interprocInfo = default, ExpressionSyntax? previousInfector = null) => CWEId; // CWE-502
    /// <summary>
    /// The short text is taken through GetDefaultMessage, which ignores cwe, so this message
    /// matches the plain default message.
    /// </summary>
    protected override MessageInfo CreateBasicMessageInfo(string infectorStr, uint cwe) => new(
        GetDefaultMessage(cwe),
        AnalyzerResources.V5611MessageVerbose,
        infectorStr
    );
    protected override string GetFormatMessageForVariable(uint cweId) => AnalyzerResources.V5611MessageVariableVerbose;
    protected override string GetDefaultMessage(uint cweId) => AnalyzerResources.V5611Message;
    protected override TaintRuleBase.MessageInfo CreateInterproceduralMessageInfoWithInfector(string methodKindStr, string indexNumberAsString, string infectorStr, uint cwe) => new(
        AnalyzerResources.V5611MessageInterprocedural,
        AnalyzerResources.V5611MessageInterproceduralVerbose,
        methodKindStr, indexNumberAsString, infectorStr
    );
    /// <summary>
    /// Without an infector, the one interprocedural resource serves as both short and verbose text,
    /// formatted with the method kind and index only.
    /// </summary>
    protected override TaintRuleBase.MessageInfo CreateInterproceduralMessageInfoWithoutInfector(string methodKindStr, string indexNumberAsString, uint cwe) => new(
        AnalyzerResources.V5611MessageInterprocedural,
        AnalyzerResources.V5611MessageInterprocedural,
        methodKindStr, indexNumberAsString
    );
    protected override TaintRuleBase.MessageInfo CreateInterproceduralPropertyMessageInfoWithInfector(ExpressionSyntax property, string infectorStr) => new(
        AnalyzerResources.V5611MessageInterproceduralProperty,
        AnalyzerResources.V5611MessageInterproceduralPropertyVerbose,
        infectorStr
    );
    /// <summary>
    /// Only the short property resource is supplied, with no infector argument.
    /// </summary>
    protected override TaintRuleBase.MessageInfo CreateInterproceduralPropertyMessageInfoWithoutInfector(ExpressionSyntax property) => new(
        AnalyzerResources.V5611MessageInterproceduralProperty
    );
    protected override UtilizationEventType GetAttackTargetUtilizationEventType() => UtilizationEventType.InsecureDeserializationTarget;
    /// <summary>
    /// Arguments and properties are matched by annotation flags of the same name,
    /// InsecureDeserializationTarget.
    /// </summary>
    protected override bool IsArgAttackTarget(CSharpMethodArgumentAnnotation annotation) => annotation.InsecureDeserializationTarget;
    protected override bool IsPropertyAttackTarget(CSharpPropertyAnnotation annotation) => annotation.InsecureDeserializationTarget;
    /// <summary>
    /// Unspecified sanitization does not count here, unlike in V5608, so only a value sanitized
    /// specifically for deserialization is excluded.
    /// </summary>
    protected override bool IsValueSanitized(TaintAnnotation annotation) => annotation.IsSanitized(SanitizationType.InsecureDeserialization);
    /// <summary>
    /// The getter-only auto-property initializer builds this array once per instance and returns
    /// that same array on every access.
    /// </summary>
    public IEnumerable<string> SASTIds { get; } = new string[]{
        AnalysisResults.GetOWASPId(1, 5, 2),
        AnalysisResults.GetOWASPId(5, 5, 3)
    };
}
