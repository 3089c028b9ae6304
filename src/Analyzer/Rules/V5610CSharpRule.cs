/*
 * Configures the shared taint analysis for V5610 under CWE 79: tainted values reaching arguments
 * or properties annotated as XSS injection targets are reported unless sanitized for XSS or the
 * unspecified kind. The message hooks follow the same shape as the path traversal rule.
 * CheckExceptionsBeforeAppendError adds one case before deferring to the base check:
 * ControllerBase.Content from Microsoft.AspNetCore.Mvc returns true when its second argument is
 * absent, or is known to hold only content types other than text/html.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Annotations;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.Core.VirtualValues;
using BelraVex.ObmeRix.Rules.Base;

namespace BelraVex.ObmeRix.Analyzer.Rules;

public sealed class V5610CSharpRule : TaintRuleBase, ISASTRuleInfo
{
    /// <summary>
    /// Read by Level; CWEId reads _cweID, and GetCWEId returns CWEId for every infector.
    /// </summary>
    private const uint _defaultLevel = 1;
    private const uint _cweID = 79;
    public string ErrorCode => "V5610";

    public uint Level => _defaultLevel;

    public uint CWEId => _cweID;

    public EvbenorReportsLibrary.AnalyzerReport.Enums.AnalyzerType AnalyzerType =>
        EvbenorReportsLibrary.AnalyzerReport.Enums.AnalyzerType.OWASP;

    /// <summary>
    /// Initialized once per rule instance, so every read returns the same array.
    /// </summary>
    public IEnumerable<string> SASTIds { get; } = new[] { AnalysisResults.GetOWASPId(5, 3, 3) };

    protected override MessageInfo CreateBasicMessageInfo(string infectorStr, uint cwe) =>
        new(GetDefaultMessage(cwe), AnalyzerResources.V5610MessageVerbose, [infectorStr]);

    protected override uint GetCWEId(ExpressionSyntax infector, SemanticModelAdapter model,
        (SyntaxNode, SyntaxNode, int) interprocInfo = default,
        ExpressionSyntax? previousInfector = null) => CWEId;

    protected override string GetFormatMessageForVariable(uint cweId) =>
        AnalyzerResources.V5610MessageVariableVerbose;

    protected override string GetDefaultMessage(uint cweId) =>
        AnalyzerResources.V5610Message;

    protected override MessageInfo CreateInterproceduralMessageInfoWithInfector(string methodKindStr,
        string indexNumberAsString, string infectorStr, uint cwe) =>
        new(
            AnalyzerResources.V5610MessageInterprocedural,
            AnalyzerResources.V5610MessageInterproceduralVerbose,
            [methodKindStr, indexNumberAsString, infectorStr]);

    protected override MessageInfo CreateInterproceduralMessageInfoWithoutInfector(string methodKindStr,
        string indexNumberAsString, uint cwe) =>
        new(AnalyzerResources.V5610MessageInterprocedural,
            AnalyzerResources.V5610MessageInterprocedural,
            [methodKindStr, indexNumberAsString]);

    protected override MessageInfo CreateInterproceduralPropertyMessageInfoWithInfector(ExpressionSyntax property,
        string infectorStr) =>
        new(AnalyzerResources.V5610MessageInterproceduralProperty,
            AnalyzerResources.V5610MessageInterproceduralPropertyVerbose,
            [infectorStr]);

    protected override MessageInfo CreateInterproceduralPropertyMessageInfoWithoutInfector(
        ExpressionSyntax property) =>
        new(AnalyzerResources.V5610MessageInterproceduralProperty);

    protected override UtilizationEventType GetAttackTargetUtilizationEventType() =>
        UtilizationEventType.XSSInjectionTarget;

    /// <summary>
    /// Argument and property annotations spell the flag differently, XssInjectionTarget versus
    /// XSSInjectionTarget, and each member is read as it stands.
    /// </summary>
    protected override bool IsArgAttackTarget(CSharpMethodArgumentAnnotation annotation) =>
        annotation.XssInjectionTarget;

    protected override bool IsPropertyAttackTarget(CSharpPropertyAnnotation annotation) =>
        annotation.XSSInjectionTarget;

    protected override bool IsValueSanitized(TaintAnnotation annotation) =>
        annotation.IsSanitized(SanitizationType.XSS) ||
        annotation.IsSanitized(SanitizationType.Unspecified);

    protected override bool CheckExceptionsBeforeAppendError(SyntaxNode node, ExpressionSyntax infector,
        SyntaxNode? infectionSource, SemanticModelAdapter model, VisitInfoContainer container,
        AnalysisResults results, (SyntaxNode, SyntaxNode, int) interprocInfo,
        uint level)
    {
        if (node is InvocationExpressionSyntax invocation)
        {
            // The symbol may be null, which the null-conditional chain turns into a failed
            // comparison.
            var symbol = model.GetSymbol(node);
            if (symbol?.ContainingNamespace?.GetCachedSymbolString() == "Microsoft.AspNetCore.Mvc" &&
                symbol.ContainingType.Name == "ControllerBase" &&
                symbol.Name == "Content")
            {
                // Operators group as count <= 1 || (values && Any && none is text/html); the is
                // var pattern always matches and only captures the values. Example: Content(text)
                // has one argument and returns true. Content(text, "application/json") has the
                // known value application/json and also returns true. "TEXT/HTML" matches ignoring
                // case, and an expression with no known values falls through to the base check.
                if (invocation.ArgumentList.Arguments.Count <= 1 ||
                    model.GetStringVirtualValue(container, invocation.ArgumentList.Arguments[1].Expression).Values
                        is var values && values.Any() &&
                    !values.Any(str => str.Equals("text/html", StringComparison.OrdinalIgnoreCase)))
                {
                    return true;
                }
            }
        }

        // Every case not handled above, including non-invocation nodes and Content calls that may
        // produce text/html, is decided by the base rule.
        return base.CheckExceptionsBeforeAppendError(node, infector, infectionSource, model, container, results,
            interprocInfo, level);
    }
}
