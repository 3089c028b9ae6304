/*
 * Configures the shared taint analysis of TaintRuleBase for the zip slip case. It accepts taint
 * only from values whose type, or one of whose type arguments, is a listed archive or
 * archive-entry type. It reports when such data reaches a method argument or property annotated as
 * a ZipSlipTarget without Unspecified or ZipSlip sanitization. The remaining overrides supply
 * fixed values and pick V5628 resource strings for the base class's messages, and AppendError adds
 * the SEC-TAINT tag to every report.
 */
#nullable disable
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Annotations;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.Core.VirtualValues;
using BelraVex.ObmeRix.Rules.Base;
using EvbenorReportsLibrary.AnalyzerReport.Enums;
using System;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
    public sealed class V5628CSharpRule : TaintRuleBase, ISASTRuleInfo
    {
        public static readonly string errorCode = "V5628";

        /// <summary>
        /// Entries are compared with the output of ISymbol.ToString(), so they must be the fully
        /// qualified names that a type's display string prints.
        /// </summary>
        private string[] suitableSourceTypes = [
            "System.IO.Compression.ZipArchiveEntry",
            "System.IO.Compression.ZipArchive",
            "SharpCompress.Archives.IArchive",
            "SharpCompress.Archives.IArchiveEntry",
        ];

        public System.Collections.Generic.IEnumerable<string> SASTIds =>
            [AnalysisResults.GetOWASPId(5, 1, 4)];

        public string ErrorCode => errorCode;

        public uint Level => 1;
        public uint CWEId => 641;
        public AnalyzerType AnalyzerType => AnalyzerType.ObmeRixSAST;

        /// <summary>
        /// Returns 641 whatever the infector or interprocedural data, so every report from this
        /// rule carries the same CWE.
        /// </summary>
        protected override uint GetCWEId(
            ExpressionSyntax infector,
            SemanticModelAdapter model,
            ValueTuple<SyntaxNode, SyntaxNode, Int32> interprocInfo = default,
            ExpressionSyntax previousInfector = null)
        {
            return CWEId;
        }

        protected override void AppendError(
            MessageInfo messageInfo,
            uint level,
            uint cwe,
            System.Collections.Generic.IEnumerable<CommonTypes.SourceFilePosition> positions,
            AnalysisResults results)
        {
            results.AppendError(
                this,
                positions,
                messageInfo.Message,
                messageInfo.VerboseMessage,
                level: level,
                cweId: cwe,
                verbMsgFormatString: messageInfo.VerboseMessageFormat,
                securityTags: ["SEC-TAINT"]);
        }

        protected override MessageInfo CreateBasicMessageInfo(string infectorStr, uint cweId)
        {
            return new MessageInfo(AnalyzerResources.V5628Message,
                AnalyzerResources.V5628MessageVerbose,
                infectorStr);
        }

        protected override MessageInfo CreateInterproceduralMessageInfoWithInfector(
            string methodKindStr, string indexNumberAsString, string infectorStr, uint cweId)
        {
            return new MessageInfo(AnalyzerResources.V5628MessageInterprocedural,
                AnalyzerResources.V5628MessageInterproceduralVerbose,
                methodKindStr, indexNumberAsString, infectorStr);
        }

        /// <summary>
        /// The interprocedural text without an infector argument is used for both the message and
        /// the verbose message.
        /// </summary>
        protected override MessageInfo CreateInterproceduralMessageInfoWithoutInfector(
            string methodKindStr, string indexNumberAsString, uint cweId)
        {
            return new MessageInfo(AnalyzerResources.V5628MessageInterprocedural,
                AnalyzerResources.V5628MessageInterprocedural,
                methodKindStr, indexNumberAsString);
        }

        protected override MessageInfo CreateInterproceduralPropertyMessageInfoWithInfector(
            ExpressionSyntax property, string infectorStr)
        {
            return new MessageInfo(AnalyzerResources.V5628MessageInterproceduralProperty,
                AnalyzerResources.V5628MessageInterproceduralPropertyVerbose,
                infectorStr);
        }

        protected override MessageInfo CreateInterproceduralPropertyMessageInfoWithoutInfector(
            ExpressionSyntax property)
        {
            // Only the short message is given here; no verbose text or infector is supplied.
            return new MessageInfo(AnalyzerResources.V5628MessageInterproceduralProperty);
        }

        protected override UtilizationEventType GetAttackTargetUtilizationEventType()
        {
            return UtilizationEventType.ZipSlipTarget;
        }

        protected override String GetDefaultMessage(uint cweId)
        {
            return AnalyzerResources.V5628Message;
        }

        protected override string GetFormatMessageForVariable(uint cweId)
        {
            return AnalyzerResources.V5628MessageVariableVerbose;
        }

        /// <summary>
        /// This and IsPropertyAttackTarget read the same ZipSlipTarget flag, which matches the
        /// event type returned above.
        /// </summary>
        protected override bool IsArgAttackTarget(CSharpMethodArgumentAnnotation annotation)
        {
            return annotation.ZipSlipTarget;
        }

        protected override bool IsPropertyAttackTarget(CSharpPropertyAnnotation annotation)
        {
            return annotation.ZipSlipTarget;
        }

        /// <summary>
        /// Either a general sanitization or one specific to zip slip clears the value.
        /// </summary>
        protected override Boolean IsValueSanitized(TaintAnnotation annotation)
        {
            return annotation.IsSanitized(SanitizationType.Unspecified) ||
                   annotation.IsSanitized(SanitizationType.ZipSlip);
        }

        protected override Boolean IsSuitableTaintAnnotation(TaintAnnotation annotation, SemanticModelAdapter model)
        {
            return IsSourceTypeSuitable(annotation.Site, model);
        }

        /// <summary>
        /// Looks at the type of the annotation's site. For a named generic type, each direct type
        /// argument is tried first, so IEnumerable&lt;ZipArchiveEntry&gt; matches through its
        /// argument; then the type itself is tried, so ZipArchive matches directly. Only one level
        /// of type arguments is checked, so List&lt;List&lt;ZipArchiveEntry&gt;&gt; does not match.
        /// A type that is not an INamedTypeSymbol, such as ZipArchiveEntry[], returns false.
        /// </summary>
        private bool IsSourceTypeSuitable(SyntaxNode infectionSource, SemanticModelAdapter model)
        {
            var typeSymbol = model.GetTypeSymbol(infectionSource) as INamedTypeSymbol;

            if (typeSymbol is not null)
            {

                foreach (var typeArgument in typeSymbol.TypeArguments)
                {
                    if (suitableSourceTypes.Contains(typeArgument.ToString()))
                    {
                        return true;
                    }

                }
                return suitableSourceTypes.Contains(typeSymbol.ToString());
            }

            return false;
        }
    }
}
