/*
 * Configures the shared taint analysis in TaintRuleBase to report tainted data that reaches
 * server-side request targets, under CWE 918 and two OWASP identifiers. A method argument or
 * property is a target when its annotation sets SSRFTarget, and data counts as clean when its
 * taint annotation is sanitized for SSRF. The message hooks supply the V5618 texts for the direct,
 * argument-based and property cases. The only change to base behaviour is that a parameter as
 * infection source returns true from the pre-report check without running the base checks.
 */
using EvbenorReportsLibrary.AnalyzerReport.Enums;
using System.Collections.Generic;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Annotations;
using Microsoft.CodeAnalysis.CSharp;
using BelraVex.ObmeRix.Rules.Base;
using BelraVex.ObmeRix.Core.VirtualValues;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
    public sealed class V5618CSharpRule : TaintRuleBase, ISASTRuleInfo
    {
        /// <summary>
        /// Expression-bodied, so each read builds a new array.
        /// </summary>
        public IEnumerable<string> SASTIds =>
            new[]
            {
                AnalysisResults.GetOWASPId(5, 2, 6),
                AnalysisResults.GetOWASPId(12, 6, 1),
            };

        public string ErrorCode => "V5618";

        public uint Level => 1;

        public uint CWEId => 918U;
        public AnalyzerType AnalyzerType => AnalyzerType.CSharp;

        /// <summary>
        /// Returns the same CWE for every infector and call site; the extra arguments are ignored.
        /// </summary>
        protected override uint GetCWEId(ExpressionSyntax infector, SemanticModelAdapter model,
            (SyntaxNode, SyntaxNode, int) interprocInfo = default,
            ExpressionSyntax? previousInfector = null) =>
            CWEId;

        protected override MessageInfo CreateBasicMessageInfo(string infectorStr, uint cwe) =>
            new(AnalyzerResources.V5618Message, AnalyzerResources.V5618MessageVerbose, infectorStr);

        protected override MessageInfo CreateInterproceduralMessageInfoWithInfector(string methodKindStr,
            string indexNumberAsString, string infectorStr, uint cweId) =>
            new(AnalyzerResources.V5618MessageInterprocedural,
                AnalyzerResources.V5618MessageInterproceduralVerbose, methodKindStr,
                indexNumberAsString, infectorStr);

        /// <summary>
        /// Without an infector, the short argument-based text fills both the message and its
        /// verbose form, formatted with the method kind and the argument index.
        /// </summary>
        protected override MessageInfo CreateInterproceduralMessageInfoWithoutInfector(string methodKindStr,
            string indexNumberAsString, uint cweId) =>
            new(AnalyzerResources.V5618MessageInterprocedural,
                AnalyzerResources.V5618MessageInterprocedural, methodKindStr, indexNumberAsString);

        protected override MessageInfo CreateInterproceduralPropertyMessageInfoWithInfector(
            ExpressionSyntax property, string infectorStr) =>
            new(AnalyzerResources.V5618MessageInterproceduralProperty,
                AnalyzerResources.V5618MessageInterproceduralPropertyVerbose, infectorStr);

        /// <summary>
        /// Only the short property text is supplied, with no verbose form.
        /// </summary>
        protected override MessageInfo CreateInterproceduralPropertyMessageInfoWithoutInfector(
            ExpressionSyntax property) =>
            new(AnalyzerResources.V5618MessageInterproceduralProperty);

        /// <summary>
        /// Taint is tracked toward uses recorded as SSRFTarget.
        /// </summary>
        protected override UtilizationEventType GetAttackTargetUtilizationEventType() =>
            UtilizationEventType.SSRFTarget;

        protected override string GetDefaultMessage(uint cweId) => AnalyzerResources.V5618Message;

        protected override string GetFormatMessageForVariable(uint cweId) =>
            AnalyzerResources.V5618MessageVariableVerbose;

        protected override bool IsArgAttackTarget(CSharpMethodArgumentAnnotation annotation) =>
            annotation.SSRFTarget;

        protected override bool IsPropertyAttackTarget(CSharpPropertyAnnotation annotation) =>
            annotation.SSRFTarget;

        protected override bool IsValueSanitized(TaintAnnotation annotation) =>
            annotation.IsSanitized(SanitizationType.SSRF);

        /// <summary>
        /// A parameter as infection source returns true at once. Every other source falls through
        /// to the base checks with the same arguments.
        /// </summary>
        protected override bool CheckExceptionsBeforeAppendError(SyntaxNode node, ExpressionSyntax infector,
            SyntaxNode infectionSource, SemanticModelAdapter model, VisitInfoContainer container,
            AnalysisResults results, (SyntaxNode?, SyntaxNode, int) interprocInfo, uint level)
        {
            if (infectionSource.IsKind(SyntaxKind.Parameter))
                return true;
            return base.CheckExceptionsBeforeAppendError(node, infector, infectionSource, model, container, results, interprocInfo, level);
        }
    }
}
