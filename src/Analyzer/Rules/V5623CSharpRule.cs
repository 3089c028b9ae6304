/*
 * Defines a stateless taint rule that flags tainted data flowing into method arguments or
 * properties annotated as open redirect targets. Its overrides give the taint rule base the target
 * flags, the accepted sanitizations and the V5623 message texts for direct, interprocedural and
 * property findings. It also overrides AppendError so that each report carries a security tag.
 * Every CWE lookup returns the fixed CWEId.
 */
using System.Collections.Generic;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Annotations;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.Core.VirtualValues;
using BelraVex.ObmeRix.CommonTypes;
using BelraVex.ObmeRix.Rules.Base;
using EvbenorReportsLibrary.AnalyzerReport.Enums;

namespace BelraVex.ObmeRix.Analyzer.Rules;

public sealed class V5623CSharpRule : TaintRuleBase, ISASTRuleInfo
{
    /// <summary>
    /// Holds one OWASP identifier produced by GetOWASPId from its three arguments.
    /// </summary>
    public IEnumerable<string> SASTIds =>
    [
        AnalysisResults.GetOWASPId(5, 1, 5),
    ];

    public string ErrorCode => "V5623";

    public uint Level => 1;

    public uint CWEId => 601;

    public AnalyzerType AnalyzerType => AnalyzerType.CSharp;

    /// <summary>
    /// All arguments are ignored and the result is always CWEId, so nothing about a finding's
    /// context changes the reported weakness id.
    /// </summary>
    protected override uint GetCWEId(
        ExpressionSyntax? infector,
        SemanticModelAdapter model,
        (SyntaxNode?, SyntaxNode?, int) interprocInfo = default,
        ExpressionSyntax? previousInfector = null)
    {
        return CWEId;
    }

    /// <summary>
    /// Forwards the message, verbose message and verbose format from messageInfo, together with the
    /// given level, the CWE id and this rule as the reporting rule, to AnalysisResults.AppendError.
    /// It adds the single tag SEC-TAINT, building a new tag list for each report.
    /// </summary>
    protected override void AppendError(MessageInfo messageInfo, uint level, uint cwe, IEnumerable<SourceFilePosition> positions, AnalysisResults results)
    {
        results.AppendError(
            currentRuleInfo: this,
            positions: positions,
            message: messageInfo.Message,
            verboseMessage: messageInfo.VerboseMessage,
            level: level,
            cweId: cwe,
            verbMsgFormatString: messageInfo.VerboseMessageFormat,
            securityTags: new List<string>
            {
                "SEC-TAINT",
            });
    }

    protected override MessageInfo CreateBasicMessageInfo(string infectorStr, uint cweId)
    {
        return new MessageInfo(
            messageFormat: AnalyzerResources.V5623Message,
            verboseMessageFormat: AnalyzerResources.V5623MessageVerbose,
            messageFormatArguments: infectorStr);
    }

    /// <summary>
    /// Three format arguments, in order: the method kind, the index text, then the infector text;
    /// the cweId parameter is not used.
    /// </summary>
    protected override MessageInfo CreateInterproceduralMessageInfoWithInfector(string methodKindStr, string indexNumberAsString, string infectorStr, uint cweId)
    {
        return new MessageInfo(
            messageFormat: AnalyzerResources.V5623MessageInterprocedural,
            verboseMessageFormat: AnalyzerResources.V5623MessageInterproceduralVerbose,
            messageFormatArguments: new object[]
            {
                methodKindStr,
                indexNumberAsString,
                infectorStr,
            });
    }

    /// <summary>
    /// Drops the infector argument and reuses the short interprocedural format as the verbose
    /// format.
    /// </summary>
    protected override MessageInfo CreateInterproceduralMessageInfoWithoutInfector(string methodKindStr, string indexNumberAsString, uint cweId)
    {
        return new MessageInfo(
            messageFormat: AnalyzerResources.V5623MessageInterprocedural,
            verboseMessageFormat: AnalyzerResources.V5623MessageInterprocedural,
            messageFormatArguments: new object[]
            {
                methodKindStr,
                indexNumberAsString,
            });
    }

    protected override MessageInfo CreateInterproceduralPropertyMessageInfoWithInfector(ExpressionSyntax property, string infectorStr)
    {
        return new MessageInfo(
            messageFormat: AnalyzerResources.V5623MessageInterproceduralProperty,
            verboseMessageFormat: AnalyzerResources.V5623MessageInterproceduralPropertyVerbose,
            messageFormatArguments: infectorStr);
    }

    /// <summary>
    /// Only the short property format is set, with no arguments; the property expression is not
    /// read.
    /// </summary>
    protected override MessageInfo CreateInterproceduralPropertyMessageInfoWithoutInfector(ExpressionSyntax property)
    {
        return new MessageInfo(messageFormat: AnalyzerResources.V5623MessageInterproceduralProperty);
    }

    protected override UtilizationEventType GetAttackTargetUtilizationEventType()
    {
        return UtilizationEventType.OpenRedirectTarget;
    }

    protected override string GetDefaultMessage(uint cweId)
    {
        return AnalyzerResources.V5623Message;
    }

    protected override string GetFormatMessageForVariable(uint cweId)
    {
        return AnalyzerResources.V5623MessageVariableVerbose;
    }

    /// <summary>
    /// A method argument counts as a sink only when its annotation sets OpenRedirectTarget;
    /// properties use the same flag on their own annotation.
    /// </summary>
    protected override bool IsArgAttackTarget(CSharpMethodArgumentAnnotation annotation)
    {
        return annotation.OpenRedirectTarget;
    }

    protected override bool IsPropertyAttackTarget(CSharpPropertyAnnotation annotation)
    {
        return annotation.OpenRedirectTarget;
    }

    /// <summary>
    /// Either an open redirect sanitization or an unspecified one clears the value; the order of
    /// the two checks does not change the result.
    /// </summary>
    protected override bool IsValueSanitized(TaintAnnotation annotation)
    {
        return annotation.IsSanitized(SanitizationType.OpenRedirect)
               ||
               annotation.IsSanitized(SanitizationType.Unspecified);
    }
}
