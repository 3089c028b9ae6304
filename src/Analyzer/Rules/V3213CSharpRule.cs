/*
 * Reports calls to the UnityEngine GetComponent family whose requested type is not a Component.
 * VisitInvocationExpression passes each invocation to CheckNotCorrectGetComponentType, which
 * resolves the called method and checks its first type argument or, for non-generic overloads with
 * parameters, a typeof argument through CheckGetComponentTypeOf.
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

public class V3213CSharpRule : ISingleErrorCodeRule, IVisitInvocationExpressionRule {
    /// <inheritdoc />
    public AnalyzerType AnalyzerType => AnalyzerType.CSharp;

    /// <inheritdoc />
    public string ErrorCode => "V3213";

    /// <inheritdoc />
    public uint Level => 1;

    /// <inheritdoc />
    public uint CWEId => 628;

    /// <inheritdoc />
    public void VisitInvocationExpression(SemanticModelAdapter model, VisitInfo visitInfo, InvocationExpressionSyntax node, AnalysisResults results) {
        CheckNotCorrectGetComponentType(model, node, results);
    }

    /// <summary>
    /// Matched against the method's simple name, so each overload bearing one of these names is
    /// checked.
    /// </summary>
    private string[] getComponentArr = {
    "GetComponent",
    "GetComponentInChildren",
    "GetComponentInParent",
    "TryGetComponent",
    "GetComponents",
    "GetComponentsInChildren",
    "GetComponentsInParent"
    };

    private void CheckNotCorrectGetComponentType(SemanticModelAdapter model, InvocationExpressionSyntax node, AnalysisResults results) {
        // The namespace test compares only the containing namespace's own name with UnityEngine.
        if (model.TryGetSymbol(node, out IMethodSymbol? methSymbol) &&
            methSymbol.ContainingNamespace.Name == "UnityEngine" &&
            getComponentArr.Contains(methSymbol.Name)) {
            if (methSymbol.TypeArguments.Any()) {
                var type = methSymbol.TypeArguments.First();
                // The first type argument passes if it derives from UnityEngine.Component or is a
                // type parameter or an interface; for example, GetComponent<MyData>() with MyData
                // a plain class is reported with the generic message.
                if (!type.IsSubclassOf(model, "UnityEngine", "Component") &&
                    !type.TypeKind.Equals(TypeKind.TypeParameter) &&
                    !type.TypeKind.Equals(TypeKind.Interface)) {
                        results.AppendError(this, node, string.Format(AnalyzerResources.V3213MessageGeneric, methSymbol.Name));
                    }
            }
            else if (methSymbol.Parameters.Any()) {
                // Reached only for non-generic calls that take parameters.
                CheckGetComponentTypeOf(model, node, results, methSymbol);
            }
        }
    }

    private bool CheckGetComponentTypeOf(SemanticModelAdapter model, InvocationExpressionSyntax node, AnalysisResults results, IMethodSymbol methSymbol) {
        // Only a first argument written as typeof(T) is checked, so a string name or a Type
        // variable yields no report; the result is true only when an error was appended.
        if (node.ArgumentList.Arguments.FirstOrDefault()?.Expression is TypeOfExpressionSyntax typeOf) {
            // A T that cannot be resolved gives null, which fails the != true test and is reported
            // as well.
            if (model.GetTypeSymbol(typeOf.Type)?.IsSubclassOf(model, "UnityEngine", "Component") != true) {
                results.AppendError(this, node, string.Format(AnalyzerResources.V3213MessageArgument, methSymbol.Name));
                return true;
            }
        }

        return false;
    }
}
