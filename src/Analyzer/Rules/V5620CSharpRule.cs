/*
 * Defines a taint-analysis rule for LDAP injection, reported as code V5620 under CWE 90. Its
 * overrides keep no state; each answers one question: the fixed CWE, which resource text and
 * format arguments a report uses, which annotated arguments and properties count as targets, and
 * which annotated values count as sanitized.
 */
using System.Collections.Generic;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Annotations;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.Core.VirtualValues;
using BelraVex.ObmeRix.Rules;
using BelraVex.ObmeRix.Rules.Base;
using EvbenorReportsLibrary.AnalyzerReport.Enums;

namespace BelraVex.ObmeRix.Analyzer.Rules;

using static AnalysisResults;

public sealed class V5620CSharpRule : TaintRuleBase, ISASTRuleInfo
{
    public IEnumerable<string> SASTIds => [
        GetOWASPId(5,3,7)
    ];

    public string ErrorCode => "V5620";

    public uint Level => 1;

    public uint CWEId => 90;

    public AnalyzerType AnalyzerType => AnalyzerType.Taint;
    /// <summary>
    /// Ignores every parameter and returns 90, so each finding of this rule reports the same CWE
    /// whatever the infector or interprocedural context.
    /// </summary>
    protected override uint GetCWEId(
        ExpressionSyntax infector,
        SemanticModelAdapter model,
        (SyntaxNode, SyntaxNode, int) interprocInfo = default,
        ExpressionSyntax? previousInfector = null)
    {
        return CWEId;
    }

    /// <summary>
    /// The cwe argument is unused; the tainted source text is the only format argument.
    /// </summary>
    protected override MessageInfo CreateBasicMessageInfo(string infectorStr, uint cwe)
    {
        string shortMessage = AnalyzerResources.V5620Message;
        string longMessage = AnalyzerResources.V5620MessageVerbose;

        return new(shortMessage, longMessage, infectorStr);
    }

    protected override string GetFormatMessageForVariable(uint cweId)
    {
        return AnalyzerResources.V5620MessageVariableVerbose;
    }

    protected override string GetDefaultMessage(uint cweId)
    {
        return AnalyzerResources.V5620Message;
    }

    /// <summary>
    /// The argument order (method kind, index, infector) has to match the placeholder order in both
    /// resource strings.
    /// </summary>
    protected override MessageInfo CreateInterproceduralMessageInfoWithInfector(
        string methodKindStr,
        string indexNumberAsString,
        string infectorStr,
        uint cwe)
    {
        string shortMessage = AnalyzerResources.V5620MessageInterprocedural;

        string longMessage = AnalyzerResources.V5620MessageInterproceduralVerbose;

        object[] args = [methodKindStr, indexNumberAsString, infectorStr];

        return new(shortMessage, longMessage, args);
    }

    /// <summary>
    /// Both the short and the long message use the non-verbose interprocedural text, formatted with
    /// only the method kind and index.
    /// </summary>
    protected override MessageInfo CreateInterproceduralMessageInfoWithoutInfector(
        string methodKindStr,
        string indexNumberAsString,
        uint cwe)
    {
        string shortMessage = AnalyzerResources.V5620MessageInterprocedural;

        string longMessage = AnalyzerResources.V5620MessageInterprocedural;

        object[] args = [methodKindStr, indexNumberAsString];

        return new(shortMessage, longMessage, args);
    }

    protected override MessageInfo CreateInterproceduralPropertyMessageInfoWithInfector(
        ExpressionSyntax property,
        string infectorStr)
    {
        string shortMessage = AnalyzerResources.V5620MessageInterproceduralProperty;

        string longMessage = AnalyzerResources.V5620MessageInterproceduralPropertyVerbose;

        return new(shortMessage, longMessage, infectorStr);
    }

    /// <summary>
    /// Gives only a short message with no format arguments; the property expression is unused.
    /// </summary>
    protected override MessageInfo CreateInterproceduralPropertyMessageInfoWithoutInfector(ExpressionSyntax property)
    {
        string shortMessage = AnalyzerResources.V5620MessageInterproceduralProperty;

        return new(shortMessage);
    }

    protected override UtilizationEventType GetAttackTargetUtilizationEventType()
    {
        return UtilizationEventType.LDAPInjectionTarget;
    }

    /// <summary>
    /// Reads the LDAPITarget flag on argument annotations.
    /// </summary>
    protected override bool IsArgAttackTarget(CSharpMethodArgumentAnnotation annotation)
    {
        return annotation.LDAPITarget;
    }

    /// <summary>
    /// Reads a differently named flag, LdapInjectionTarget, on property annotations.
    /// </summary>
    protected override bool IsPropertyAttackTarget(CSharpPropertyAnnotation annotation)
    {
        return annotation.LdapInjectionTarget;
    }

    /// <summary>
    /// Counts a value as clean if it was sanitized for LDAP injection or with an unspecified
    /// sanitization; a value sanitized only for some other type stays tainted for this rule.
    /// </summary>
    protected override bool IsValueSanitized(TaintAnnotation annotation)
    {
        return annotation.IsSanitized(SanitizationType.LDAPI)
            || annotation.IsSanitized(SanitizationType.Unspecified);
    }
}
