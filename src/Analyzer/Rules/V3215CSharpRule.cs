/*
 * Reports a literal passed as the first mapped argument of MonoBehaviour's Invoke,
 * InvokeRepeating, CancelInvoke, StartCoroutine or StopCoroutine. VisitInvocationExpression
 * delegates to CheckInvokeAndCoroutineOnStringLiteral, which filters calls by declaring type and
 * name, maps arguments to parameters, and raises the severity when the literal names nothing in
 * scope.
 */
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using EvbenorReportsLibrary.AnalyzerReport.Enums;

namespace BelraVex.ObmeRix.Analyzer.Rules;

internal class V3215CSharpRule : ISingleErrorCodeRule, IVisitInvocationExpressionRule {
    /// <inheritdoc />
    public AnalyzerType AnalyzerType => AnalyzerType.CSharp;

    /// <inheritdoc />
    public string ErrorCode => "V3215";

    /// <inheritdoc />
    public uint Level => 3;

    /// <inheritdoc />
    public uint CWEId => 1106;

    /// <inheritdoc />
    public void VisitInvocationExpression(
        SemanticModelAdapter model,
        VisitInfo visitInfo,
        InvocationExpressionSyntax node,
        AnalysisResults results) {
        CheckInvokeAndCoroutineOnStringLiteral(model, node, results);
    }

    private string[] _methodsArr = {
        "Invoke", "InvokeRepeating", "CancelInvoke",
        "StartCoroutine", "StopCoroutine",
    };

    private void CheckInvokeAndCoroutineOnStringLiteral(
        SemanticModelAdapter model,
        InvocationExpressionSyntax node,
        AnalysisResults results) {
        // Only methods whose containing type's full name is exactly UnityEngine.MonoBehaviour
        // pass; calls that do not bind, or whose arguments cannot be mapped, return silently.
        if (!model.TryGetSymbol<IMethodSymbol>(node, out var method) ||
            method is null ||
            method.ContainingType.FullName() != "UnityEngine.MonoBehaviour" ||
            !_methodsArr.Contains(method.Name)) {
            return;
        }

        if (!SyntaxNodeUtils.TryGetArgumentParametersMapping(model, node, node.ArgumentList, out var argDict, out _)) {
            return;
        }

        // With no mapped arguments, FirstOrDefault gives a default tuple whose Item2 is null,
        // which fails the pattern and returns.
        if (argDict.FirstOrDefault().Item2 is not LiteralExpressionSyntax literalExpr) {
            return;
        }

        // The level starts at 3 and drops to 1 when LookupSymbols at the literal's position finds
        // no symbol named by its value; for example, Invoke("Fire", 1f) stays at 3 if a member
        // named Fire is visible there and becomes 1 otherwise.
        uint level = 3;
        var literalName = literalExpr.Token.ValueText;
        if (!model.LookupSymbols(literalExpr.Span.Start, null, literalName).Any()) {
            level = 1;
        }

        // The warning is anchored on the literal rather than on the whole invocation, and it
        // carries the computed level.
        results.AppendError(this, literalExpr,
            string.Format(AnalyzerResources.V3215Message, method.Name),
            string.Format(AnalyzerResources.V3215MessageVerbose, literalExpr.Token.ValueText, method.Name), level,
            verbMsgFormatString: AnalyzerResources.V3215MessageVerbose);
    }
}
