/*
 * Defines a taint rule that reports tainted data reaching method arguments or properties annotated
 * as configuration attack targets. It gives the base its target flags, accepted sanitizations and
 * V5624 message texts. Each finding is reported with a SEC-TAINT tag and a fixed CWEId. It adds
 * one exception check: when the taint comes from a parameter declaration, it returns true without
 * running the base exception checks.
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

public sealed class V5624CSharpRule : TaintRuleBase, ISASTRuleInfo
{
    /// <summary>
    /// No SAST identifiers are listed; the collection is empty.
    /// </summary>
    public IEnumerable<string> SASTIds => [ ];

    public string ErrorCode => "V5624";

    public uint Level => 1;

    public uint CWEId => 15;

    public AnalyzerType AnalyzerType => AnalyzerType.CSharp;

    /// <summary>
    /// Always returns CWEId, whatever the infector, the model or the interprocedural data.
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
    /// Sends the MessageInfo texts, the level, the CWE id and this rule to
    /// AnalysisResults.AppendError, with a fresh list holding the one tag SEC-TAINT.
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
            messageFormat: AnalyzerResources.V5624Message,
            verboseMessageFormat: AnalyzerResources.V5624MessageVerbose,
            messageFormatArguments: infectorStr);
    }

    /// <summary>
    /// The arguments are the method kind, the index text and the infector text, in that order;
    /// cweId is unused.
    /// </summary>
    protected override MessageInfo CreateInterproceduralMessageInfoWithInfector(string methodKindStr, string indexNumberAsString, string infectorStr, uint cweId)
    {
        return new MessageInfo(
            messageFormat: AnalyzerResources.V5624MessageInterprocedural,
            verboseMessageFormat: AnalyzerResources.V5624MessageInterproceduralVerbose,
            messageFormatArguments: new object[]
            {
                methodKindStr,
                indexNumberAsString,
                infectorStr,
            });
    }

    /// <summary>
    /// Passes just the method kind and the index text, and reuses the short interprocedural format
    /// as the verbose one.
    /// </summary>
    protected override MessageInfo CreateInterproceduralMessageInfoWithoutInfector(string methodKindStr, string indexNumberAsString, uint cweId)
    {
        return new MessageInfo(
            messageFormat: AnalyzerResources.V5624MessageInterprocedural,
            verboseMessageFormat: AnalyzerResources.V5624MessageInterprocedural,
            messageFormatArguments: new object[]
            {
                methodKindStr,
                indexNumberAsString,
            });
    }

    protected override MessageInfo CreateInterproceduralPropertyMessageInfoWithInfector(ExpressionSyntax property, string infectorStr)
    {
        return new MessageInfo(
            messageFormat: AnalyzerResources.V5624MessageInterproceduralProperty,
            verboseMessageFormat: AnalyzerResources.V5624MessageInterproceduralPropertyVerbose,
            messageFormatArguments: infectorStr);
    }

    /// <summary>
    /// Sets only the short property format with no arguments; the property syntax is unused.
    /// </summary>
    protected override MessageInfo CreateInterproceduralPropertyMessageInfoWithoutInfector(ExpressionSyntax property)
    {
        return new MessageInfo(messageFormat: AnalyzerResources.V5624MessageInterproceduralProperty);
    }

    protected override UtilizationEventType GetAttackTargetUtilizationEventType()
    {
        return UtilizationEventType.ConfigurationAttackTarget;
    }

    protected override string GetDefaultMessage(uint cweId)
    {
        return AnalyzerResources.V5624Message;
    }

    protected override string GetFormatMessageForVariable(uint cweId)
    {
        return AnalyzerResources.V5624MessageVariableVerbose;
    }

    /// <summary>
    /// Arguments and properties are sinks only when their annotation sets
    /// ConfigurationAttackTarget.
    /// </summary>
    protected override bool IsArgAttackTarget(CSharpMethodArgumentAnnotation annotation)
    {
        return annotation.ConfigurationAttackTarget;
    }

    protected override bool IsPropertyAttackTarget(CSharpPropertyAnnotation annotation)
    {
        return annotation.ConfigurationAttackTarget;
    }

    /// <summary>
    /// Clears the value for a configuration attack sanitization or an unspecified one; any other
    /// kind leaves it tainted.
    /// </summary>
    protected override bool IsValueSanitized(TaintAnnotation annotation)
    {
        return annotation.IsSanitized(SanitizationType.ConfigurationAttack)
            || annotation.IsSanitized(SanitizationType.Unspecified);
    }

    protected override bool CheckExceptionsBeforeAppendError(
        SyntaxNode node,
        ExpressionSyntax? infector,
        SyntaxNode? infectionSource,
        SemanticModelAdapter model,
        VisitInfoContainer container,
        AnalysisResults results,
        (SyntaxNode?, SyntaxNode?, int) interprocInfo,
        uint level)
    {
        // A taint source that is a parameter node short-circuits to true, so taint that starts at
        // a method parameter is treated as an exception. Roslyn's IsKind gives false for a null
        // source, which then falls through to the base checks.
        if (infectionSource.IsKind(SyntaxKind.Parameter))
        {
            return true;
        }

        // Any other source, including none, is judged by the base exception logic, with all
        // arguments passed through unchanged.
        return base.CheckExceptionsBeforeAppendError(
            node,
            infector,
            infectionSource,
            model,
            container,
            results,
            interprocInfo,
            level);
    }
}
