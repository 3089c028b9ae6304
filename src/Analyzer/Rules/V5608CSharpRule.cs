/*
 * Configures a taint rule for SQL injection, reported as V5608 with CWE 89 and two OWASP
 * identifiers, by overriding the TaintRuleBase hooks. The message builders return V5608 resource
 * strings and pass along the infector text, method kind and argument index they receive. The
 * predicates mark method arguments annotated as SQL queries and properties annotated as SQL
 * injection targets as sinks. A value counts as sanitized when its annotation records either SQLI
 * or Unspecified sanitization.
 */
using System.Collections.Generic;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.Analyzer.Core.Annotations;
using BelraVex.ObmeRix.Rules.Base;
using BelraVex.ObmeRix.Core.VirtualValues;

using EvbenorReportsLibrary.AnalyzerReport.Enums;

namespace BelraVex.ObmeRix.Analyzer.Rules;
public sealed class V5608CSharpRule : TaintRuleBase, ISASTRuleInfo
{
    /// <summary>
    /// The expression-bodied getter builds a new two-element array on every access, each entry
    /// formed by GetOWASPId from a numeric triple.
    /// </summary>
    public IEnumerable<string> SASTIds => new[]{
        AnalysisResults.GetOWASPId(5, 3, 4),
        AnalysisResults.GetOWASPId(5, 3, 5)
    };
    public string ErrorCode => "V5608";
    public uint Level => 1u;
    public uint CWEId => 89u;
    public AnalyzerType AnalyzerType => AnalyzerType.OWASP;

    /// <summary>
    /// All parameters are ignored, so 89 is returned for every infector and interprocedural
    /// context, and each message builder below receives that same cwe without branching on it.
    /// </summary>
    protected override uint GetCWEId(ExpressionSyntax infector, SemanticModelAdapter model, (SyntaxNode, SyntaxNode, int) interprocInfo = default, ExpressionSyntax? previousInfector = null) => CWEId; // CWE-89
    protected override MessageInfo CreateBasicMessageInfo(string infectorStr, uint cwe) => new(
        AnalyzerResources.V5608Message,
        AnalyzerResources.V5608MessageVerbose,
        infectorStr
    );
    protected override string GetFormatMessageForVariable(uint cweId) => AnalyzerResources.V5608MessageVariableVerbose;
    protected override string GetDefaultMessage(uint cweId) => AnalyzerResources.V5608Message;
    protected override TaintRuleBase.MessageInfo CreateInterproceduralMessageInfoWithInfector(string methodKindStr, string indexNumberAsString, string infectorStr, uint cwe) => new(
        AnalyzerResources.V5608MessageInterprocedural,
        AnalyzerResources.V5608MessageInterproceduralVerbose,
        methodKindStr, indexNumberAsString, infectorStr
    );
    /// <summary>
    /// Short and verbose text share the same interprocedural resource, and only the method kind and
    /// index are format arguments because no infector is known.
    /// </summary>
    protected override TaintRuleBase.MessageInfo CreateInterproceduralMessageInfoWithoutInfector(string methodKindStr, string indexNumberAsString, uint cwe) => new(
        AnalyzerResources.V5608MessageInterprocedural,
        AnalyzerResources.V5608MessageInterprocedural,
        methodKindStr, indexNumberAsString
    );
    protected override TaintRuleBase.MessageInfo CreateInterproceduralPropertyMessageInfoWithInfector(ExpressionSyntax property, string infectorStr) => new(
        AnalyzerResources.V5608MessageInterproceduralProperty,
        AnalyzerResources.V5608MessageInterproceduralPropertyVerbose,
        infectorStr
    );
    /// <summary>
    /// Only the short resource is given, with no format arguments, since neither the property nor
    /// an infector is used.
    /// </summary>
    protected override TaintRuleBase.MessageInfo CreateInterproceduralPropertyMessageInfoWithoutInfector(ExpressionSyntax property) => new(
        AnalyzerResources.V5608MessageInterproceduralProperty
    );
    protected override UtilizationEventType GetAttackTargetUtilizationEventType() => UtilizationEventType.UsedAsSqlQuery;
    protected override bool IsArgAttackTarget(CSharpMethodArgumentAnnotation annotation) => annotation.SqlQuery;
    protected override bool IsPropertyAttackTarget(CSharpPropertyAnnotation annotation) => annotation.SqlInjectionTarget;
    /// <summary>
    /// Either sanitization kind is enough, so a value marked only as Unspecified still counts as
    /// sanitized for SQL use.
    /// </summary>
    protected override bool IsValueSanitized(TaintAnnotation annotation) => annotation.IsSanitized(SanitizationType.SQLI) || annotation.IsSanitized(SanitizationType.Unspecified);
}
