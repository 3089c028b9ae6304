/*
 * Configures the shared taint analysis for one kind of sink: a tainted value reaching a method
 * argument or property whose annotation sets PathTraversalTarget is reported as V5609 under CWE
 * 22. Each override only supplies data to TaintRuleBase, which decides when these hooks are
 * called. The data covers the sink flags, the utilization event type, the sanitization check, and
 * the resource messages for plain, variable, interprocedural and property findings.
 */
using System.Collections.Generic;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Annotations;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.Core.VirtualValues;
using BelraVex.ObmeRix.Rules.Base;

namespace BelraVex.ObmeRix.Analyzer.Rules;

public sealed class V5609CSharpRule : TaintRuleBase, ISASTRuleInfo
{
    public static readonly string errorCode = "V5609";
    public string ErrorCode => errorCode;
    public uint Level => 1;
    public uint CWEId => 22;
    /// <summary>
    /// The collection expression in an expression-bodied getter builds a new one-element sequence
    /// on every read.
    /// </summary>
    public IEnumerable<string> SASTIds => [AnalysisResults.GetOWASPId(12, 3, 1)];

    public EvbenorReportsLibrary.AnalyzerReport.Enums.AnalyzerType AnalyzerType =>
        EvbenorReportsLibrary.AnalyzerReport.Enums.AnalyzerType.OWASP;

    /// <summary>
    /// Returns the fixed CWE for every infector, ignoring the interprocedural and previous-infector
    /// arguments.
    /// </summary>
    protected override uint GetCWEId(ExpressionSyntax infector, SemanticModelAdapter model,
        (SyntaxNode, SyntaxNode, int) interprocInfo = default,
        ExpressionSyntax? previousInfector = null) => CWEId;

    protected override MessageInfo CreateBasicMessageInfo(string infectorStr, uint cwe) =>
        new(GetDefaultMessage(cwe), AnalyzerResources.V5609MessageVerbose, [infectorStr]);

    protected override string GetFormatMessageForVariable(uint cweId) =>
        AnalyzerResources.V5609MessageVariableVerbose;

    protected override string GetDefaultMessage(uint cweId) =>
        AnalyzerResources.V5609Message;

    protected override MessageInfo CreateInterproceduralMessageInfoWithInfector(string methodKindStr,
        string indexNumberAsString, string infectorStr, uint cwe) =>
        new(
            AnalyzerResources.V5609MessageInterprocedural,
            AnalyzerResources.V5609MessageInterproceduralVerbose,
            [methodKindStr, indexNumberAsString, infectorStr]);

    /// <summary>
    /// With no infector string to show, the same non-verbose interprocedural message fills both
    /// message slots, and only the method kind and index are passed as arguments.
    /// </summary>
    protected override MessageInfo CreateInterproceduralMessageInfoWithoutInfector(string methodKindStr,
        string indexNumberAsString, uint cwe) =>
        new(AnalyzerResources.V5609MessageInterprocedural,
            AnalyzerResources.V5609MessageInterprocedural,
            [methodKindStr, indexNumberAsString]);

    protected override MessageInfo CreateInterproceduralPropertyMessageInfoWithInfector(ExpressionSyntax property,
        string infectorStr) =>
        new(AnalyzerResources.V5609MessageInterproceduralProperty,
            AnalyzerResources.V5609MessageInterproceduralPropertyVerbose,
            [infectorStr]);

    /// <summary>
    /// Built from the single property message with no format arguments.
    /// </summary>
    protected override MessageInfo CreateInterproceduralPropertyMessageInfoWithoutInfector(
        ExpressionSyntax property) =>
        new(AnalyzerResources.V5609MessageInterproceduralProperty);

    protected override UtilizationEventType GetAttackTargetUtilizationEventType() =>
        UtilizationEventType.PathTraversalTarget;

    protected override bool IsArgAttackTarget(CSharpMethodArgumentAnnotation annotation) =>
        annotation.PathTraversalTarget;

    protected override bool IsPropertyAttackTarget(CSharpPropertyAnnotation annotation) =>
        annotation.PathTraversalTarget;

    /// <summary>
    /// A value counts as sanitized if its annotation is marked for path traversal or for the
    /// unspecified kind; sanitization for any other kind does not clear it.
    /// </summary>
    protected override bool IsValueSanitized(TaintAnnotation annotation) =>
        annotation.IsSanitized(SanitizationType.PathTraversal) ||
        annotation.IsSanitized(SanitizationType.Unspecified);
}
