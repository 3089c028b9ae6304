/*
 * Defines a taint rule that reports tainted data reaching method arguments or properties annotated
 * as XPath injection targets. The rule keeps no state of its own. Its overrides tell the taint
 * rule base which annotation flag marks a target and which sanitizations clear a value. They also
 * build the report text from V5622 resources for direct, interprocedural and property findings.
 * Every CWE lookup returns the fixed CWEId, and SASTIds supplies one OWASP identifier.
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
using BelraVex.ObmeRix.Rules.Base;
using EvbenorReportsLibrary.AnalyzerReport.Enums;

namespace BelraVex.ObmeRix.Analyzer.Rules;

public class V5622CSharpRule : TaintRuleBase, ISASTRuleInfo
{
    /// <summary>
    /// Yields one identifier built by AnalysisResults.GetOWASPId from its three arguments; a new
    /// collection is created on each read of the property.
    /// </summary>
    public IEnumerable<string> SASTIds =>
    [
        AnalysisResults.GetOWASPId(5, 3, 10),
    ];

    public string ErrorCode => "V5622";

    public uint Level => 1;

    public uint CWEId => 643;

    public AnalyzerType AnalyzerType => AnalyzerType.CSharp;

    /// <summary>
    /// The cweId parameter is not used; the infector text is the only format argument for both the
    /// short and the verbose text.
    /// </summary>
    protected override MessageInfo CreateBasicMessageInfo(string infectorStr, uint cweId)
    {
        return new MessageInfo(
            messageFormat: AnalyzerResources.V5622Message,
            verboseMessageFormat: AnalyzerResources.V5622MessageVerbose,
            messageFormatArguments: infectorStr);
    }

    protected override MessageInfo CreateInterproceduralMessageInfoWithInfector(string methodKindStr, string indexNumberAsString, string infectorStr, uint cweId)
    {
        return new MessageInfo(
            messageFormat: AnalyzerResources.V5622MessageInterprocedural,
            verboseMessageFormat: AnalyzerResources.V5622MessageInterproceduralVerbose,
            messageFormatArguments: new object[]
            {
                methodKindStr,
                indexNumberAsString,
                infectorStr
            });
    }

    /// <summary>
    /// With no infector, only the method kind and the index text are passed, and the short
    /// interprocedural format also serves as the verbose format.
    /// </summary>
    protected override MessageInfo CreateInterproceduralMessageInfoWithoutInfector(string methodKindStr, string indexNumberAsString, uint cweId)
    {
        return new MessageInfo(
            messageFormat: AnalyzerResources.V5622MessageInterprocedural,
            verboseMessageFormat: AnalyzerResources.V5622MessageInterprocedural,
            messageFormatArguments: new object[]
            {
                methodKindStr,
                indexNumberAsString
            });
    }

    protected override MessageInfo CreateInterproceduralPropertyMessageInfoWithInfector(ExpressionSyntax property, string infectorStr)
    {
        return new MessageInfo(
            messageFormat: AnalyzerResources.V5622MessageInterproceduralProperty,
            verboseMessageFormat: AnalyzerResources.V5622MessageInterproceduralPropertyVerbose,
            messageFormatArguments: infectorStr);
    }

    /// <summary>
    /// Passes only the short property format with no arguments; the property expression is not
    /// read.
    /// </summary>
    protected override MessageInfo CreateInterproceduralPropertyMessageInfoWithoutInfector(ExpressionSyntax property)
    {
        return new MessageInfo(messageFormat: AnalyzerResources.V5622MessageInterproceduralProperty);
    }

    protected override UtilizationEventType GetAttackTargetUtilizationEventType()
    {
        return UtilizationEventType.XPathInjectionTarget;
    }

    /// <summary>
    /// Ignores the infector, the model and the interprocedural tuple, so every finding of this rule
    /// carries the same CWE id.
    /// </summary>
    protected override uint GetCWEId(
        ExpressionSyntax? infector,
        SemanticModelAdapter model,
        (SyntaxNode?, SyntaxNode?, int) interprocInfo = default,
        ExpressionSyntax? previousInfector = null)
    {
        return CWEId;
    }

    protected override string GetDefaultMessage(uint cweId)
    {
        return AnalyzerResources.V5622Message;
    }

    protected override string GetFormatMessageForVariable(uint cweId)
    {
        return AnalyzerResources.V5622MessageVariableVerbose;
    }

    protected override bool IsArgAttackTarget(CSharpMethodArgumentAnnotation annotation)
    {
        return annotation.XPathInjectionTarget;
    }

    protected override bool IsPropertyAttackTarget(CSharpPropertyAnnotation annotation)
    {
        return annotation.XPathInjectionTarget;
    }

    /// <summary>
    /// A value counts as cleaned if it carries either an unspecified sanitization or an XPath
    /// injection one; any other sanitization kind leaves it tainted.
    /// </summary>
    protected override bool IsValueSanitized(TaintAnnotation annotation)
    {
        return annotation.IsSanitized(SanitizationType.Unspecified)
               ||
               annotation.IsSanitized(SanitizationType.XPathInjection);
    }
}
