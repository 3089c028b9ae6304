/*
 * Defines a taint rule for tainted input reaching annotated regular expression sinks. For direct
 * invocation findings it reports only when the call is judged to use a vulnerable pattern.
 * CheckExceptionsBeforeAppendError resolves the invocation's virtual values and asks
 * VulnerableRegexUtils whether the static or instance call is unsafe. It then stores the unsafe
 * patterns as text, and their count, in two fields. CreateBasicMessageInfo and
 * GetFormatMessageForVariable read those fields, so the check must run for a finding before its
 * message is built.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.FlowAnalysis;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Annotations;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.CommonTypes;
using BelraVex.ObmeRix.Core.Utils;
using BelraVex.ObmeRix.Core.VirtualValues;
using BelraVex.ObmeRix.Rules.Base;
using EvbenorReportsLibrary.AnalyzerReport.Enums;

namespace BelraVex.ObmeRix.Analyzer.Rules;

/// <summary>
/// Implements IRuleInfo rather than ISASTRuleInfo, so it lists no SAST identifiers.
/// </summary>
public class V5626CSharpRule : TaintRuleBase, IRuleInfo
{
    public string ErrorCode => "V5626";

    public uint Level => 1;

    public uint CWEId => 1333;

    public AnalyzerType AnalyzerType => AnalyzerType.CSharp;

    /// <summary>
    /// These hold the last unsafe pattern text and count stored by
    /// CheckExceptionsBeforeAppendError, and they persist between findings. A finding whose check
    /// skips the regex step, such as an interprocedural one or a non-invocation node, leaves the
    /// previous values in place.
    /// </summary>
    private string _unsafeRegexesForMessage = string.Empty;
    private int _unsafeRegexesCount;

    protected override uint GetCWEId(
        ExpressionSyntax? infector,
        SemanticModelAdapter model,
        (SyntaxNode?, SyntaxNode?, int) interprocInfo = default,
        ExpressionSyntax? previousInfector = null)
    {
        return CWEId;
    }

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
            securityTags: new List<string> { "SEC-TAINT" });
    }

    /// <summary>
    /// The verbose text has its pattern(s) wording adjusted from the stored count. Both formats
    /// then take the infector and the stored unsafe pattern text as their two arguments.
    /// </summary>
    protected override MessageInfo CreateBasicMessageInfo(string infectorStr, uint cweId)
    {
        return new MessageInfo(
            messageFormat: AnalyzerResources.V5626Message,
            verboseMessageFormat: FormatMessage(AnalyzerResources.V5626MessageVerbose),
            messageFormatArguments: new object[]
            {
                infectorStr,
                _unsafeRegexesForMessage,
            });
    }

    protected override MessageInfo CreateInterproceduralMessageInfoWithInfector(string methodKindStr, string indexNumberAsString, string infectorStr, uint cweId)
    {
        return new MessageInfo(
            messageFormat: AnalyzerResources.V5626MessageInterprocedural,
            verboseMessageFormat: AnalyzerResources.V5626MessageInterproceduralVerbose,
            messageFormatArguments: new object[]
            {
                methodKindStr,
                indexNumberAsString,
                infectorStr,
            });
    }

    protected override MessageInfo CreateInterproceduralMessageInfoWithoutInfector(string methodKindStr, string indexNumberAsString, uint cweId)
    {
        return new MessageInfo(
            messageFormat: AnalyzerResources.V5626MessageInterprocedural,
            verboseMessageFormat: AnalyzerResources.V5626MessageInterprocedural,
            messageFormatArguments: new object[]
            {
                methodKindStr,
                indexNumberAsString,
            });
    }

    protected override MessageInfo CreateInterproceduralPropertyMessageInfoWithInfector(ExpressionSyntax property, string infectorStr)
    {
        return new MessageInfo(
            messageFormat: AnalyzerResources.V5626MessageInterproceduralProperty,
            verboseMessageFormat: AnalyzerResources.V5626MessageInterproceduralPropertyVerbose,
            messageFormatArguments: new[] { infectorStr }
        );
    }

    protected override MessageInfo CreateInterproceduralPropertyMessageInfoWithoutInfector(ExpressionSyntax property)
    {
        return new MessageInfo(messageFormat: AnalyzerResources.V5626MessageInterproceduralProperty);
    }

    protected override UtilizationEventType GetAttackTargetUtilizationEventType()
    {
        return UtilizationEventType.ParsedByVulnerableRegex;
    }

    protected override string GetDefaultMessage(uint cweId)
    {
        return AnalyzerResources.V5626Message;
    }

    protected override string GetFormatMessageForVariable(uint cweId)
    {
        return FormatMessage(AnalyzerResources.V5626MessageVariableVerbose);
    }

    protected override bool IsArgAttackTarget(CSharpMethodArgumentAnnotation annotation)
    {
        return annotation.ReDoSTarget;
    }

    protected override bool IsPropertyAttackTarget(CSharpPropertyAnnotation annotation)
    {
        return annotation.ReDoSTarget;
    }

    /// <summary>
    /// Only a ReDoS sanitization clears the value; an unspecified sanitization does not.
    /// </summary>
    protected override bool IsValueSanitized(TaintAnnotation annotation)
    {
        return annotation.IsSanitized(SanitizationType.ReDos);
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
        var unsafeRegexes = new List<string>();
        if (node is InvocationExpressionSyntax invocation)
        {
            // The regex analysis runs only when the three parts of interprocInfo are null, null
            // and zero; any other finding goes straight to the base checks.
            var (infCls, infMethod, infIndx) = interprocInfo;
            if (infCls == null && infMethod == null && infIndx == 0)
            {
                // The walker's combined timeout and global cancellation token bounds the virtual
                // value search and both regex checks.
                var cancellationToken = container.Walker.TimeoutAndGlobalCancellationToken;
                // Builds the virtual values for the invocation; both regex checks receive them as
                // a container.
                var virtualValues = VirtualValuesFinder.Create(model, container, invocation, cancellationToken);
                var virtualValuesContainer = virtualValues.GetVirtualValuesContainer(invocation);

                // Static calls and instance calls are checked by separate routines. Either routine
                // returning false means no unsafe pattern was found, and the finding is excused by
                // returning true.
                var isStaticCall = VulnerableRegexUtils.IsStaticInvocation(invocation, model);
                if (isStaticCall)
                {
                    if (!VulnerableRegexUtils.IsUnsafeStaticInvocation(
                            invocation,
                            model,
                            virtualValuesContainer,
                            cancellationToken,
                            out unsafeRegexes))
                    {
                        return true;
                    }
                }
                else
                {
                    if (!VulnerableRegexUtils.IsUnsafeNotStaticInvocation(
                            invocation,
                            model,
                            virtualValuesContainer,
                            cancellationToken,
                            out unsafeRegexes))
                    {
                        return true;
                    }
                }

                // A null pattern list also excuses the finding. Otherwise the count and the joined
                // text are stored for the message builders; for example, two unsafe patterns give
                // a count of 2 and a plural message.
                if (unsafeRegexes != null)
                {
                    _unsafeRegexesCount = unsafeRegexes.Count();
                    _unsafeRegexesForMessage = VulnerableRegexUtils.UnsafeRegexesToString(unsafeRegexes);
                }
                else
                {
                    return true;
                }
            }
        }

        // Reached for non-invocation nodes, interprocedural findings and invocations with unsafe
        // patterns; the base exception rules still decide the final result.
        return base.CheckExceptionsBeforeAppendError(
            node,
            infector,
            infectionSource,
            model,
            container,
            results,
            interprocInfo,
            level
        );
    }

    /// <summary>
    /// Replaces every literal pattern(s) in the text. A count above one, such as 2, gives patterns,
    /// while 1 or 0 gives pattern; text without pattern(s) is returned unchanged.
    /// </summary>
    private string FormatMessage(string message)
    {
        if (_unsafeRegexesCount > 1)
        {
            return message.Replace("pattern(s)", "patterns");
        }

        return message.Replace("pattern(s)", "pattern");
    }
}
