/*
 * Configures TaintRuleBase to report tainted data written into log messages, under CWE 117 and one
 * OWASP identifier. Method arguments and properties are targets when their annotation sets
 * LogInjectionTarget, and the tracked use is UsedForLogMessage. The message hooks follow V5618's
 * layout with the V5619 texts, and the base pre-report checks are kept unchanged.
 */
using EvbenorReportsLibrary.AnalyzerReport.Enums;
using System.Collections.Generic;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Annotations;
using BelraVex.ObmeRix.Core.VirtualValues;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.Rules.Base;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
    public class V5619CSharpRule : TaintRuleBase, ISingleErrorCodeRule, ISASTRuleInfo
    {
        public string ErrorCode => "V5619";

        public uint Level => 1;

        public uint CWEId => 117U;

        public AnalyzerType AnalyzerType => AnalyzerType.CSharp;

        /// <summary>
        /// Expression-bodied, so each read builds a new array.
        /// </summary>
        public IEnumerable<string> SASTIds =>
            new[]
            {
                AnalysisResults.GetOWASPId(7, 3, 1),
            };

        protected override MessageInfo CreateBasicMessageInfo(string infectorStr, uint cweId) =>
            new(AnalyzerResources.V5619Message,
                AnalyzerResources.V5619MessageVerbose, infectorStr);

        protected override MessageInfo CreateInterproceduralMessageInfoWithInfector(string methodKindStr,
            string indexNumberAsString, string infectorStr, uint cweId) =>
            new(AnalyzerResources.V5619MessageInterprocedural,
                AnalyzerResources.V5619MessageInterproceduralVerbose, methodKindStr,
                indexNumberAsString, infectorStr);

        /// <summary>
        /// Without an infector, the short argument-based text fills both the message and its
        /// verbose form.
        /// </summary>
        protected override MessageInfo CreateInterproceduralMessageInfoWithoutInfector(string methodKindStr,
            string indexNumberAsString, uint cweId) =>
            new(AnalyzerResources.V5619MessageInterprocedural,
                AnalyzerResources.V5619MessageInterprocedural, methodKindStr, indexNumberAsString);

        protected override MessageInfo CreateInterproceduralPropertyMessageInfoWithInfector(
            ExpressionSyntax property, string infectorStr) =>
            new(AnalyzerResources.V5619MessageInterproceduralProperty,
                AnalyzerResources.V5619MessageInterproceduralPropertyVerbose, infectorStr);

        /// <summary>
        /// Only the short property text is supplied, with no verbose form.
        /// </summary>
        protected override MessageInfo CreateInterproceduralPropertyMessageInfoWithoutInfector(
            ExpressionSyntax property) =>
            new(AnalyzerResources.V5619MessageInterproceduralProperty);

        protected override UtilizationEventType GetAttackTargetUtilizationEventType() =>
            UtilizationEventType.UsedForLogMessage;

        /// <summary>
        /// One CWE for every infector; the extra arguments are ignored.
        /// </summary>
        protected override uint GetCWEId(ExpressionSyntax infector, SemanticModelAdapter model,
            (SyntaxNode, SyntaxNode, int) interprocInfo = default,
            ExpressionSyntax? previousInfector = null) =>
            CWEId;

        protected override string GetDefaultMessage(uint cweId) => AnalyzerResources.V5619Message;

        protected override string GetFormatMessageForVariable(uint cweId) =>
            AnalyzerResources.V5619MessageVariableVerbose;

        protected override bool IsArgAttackTarget(CSharpMethodArgumentAnnotation annotation) =>
            annotation.LogInjectionTarget;

        protected override bool IsPropertyAttackTarget(CSharpPropertyAnnotation annotation) =>
            annotation.LogInjectionTarget;

        /// <summary>
        /// Returns true if the data is marked with either the unspecified sanitization type or
        /// log-injection sanitization; one of them is enough.
        /// </summary>
        protected override bool IsValueSanitized(TaintAnnotation annotation) =>
            annotation.IsSanitized(SanitizationType.Unspecified) || annotation.IsSanitized(SanitizationType.LogInjection);
    }
}
