/*
 * Reports object creations of exception types whose value is thrown away, such as a bare new
 * Exception(); statement. ApplyRuleV3006 asks IsExceptionType whether the created type is an
 * exception, then asks IsCreatedObjectUsed whether the value flows anywhere. Only a definite yes
 * followed by a definite no files an error under both RuleAliases entries, with a suggested throw
 * form.
 */
using System;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using EvbenorReportsLibrary.AnalyzerReport.Enums;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;


namespace BelraVex.ObmeRix.Analyzer.Rules;

/// <summary>
/// ExceptionCreatedButNotThrown
/// </summary>

public class V3006CSharpRule : IVisitObjectCreationExpressionRule, IAliasedRule
{
    public void VisitObjectCreationExpression(
        SemanticModelAdapter model,
        VisitInfo visitInfo,
        ObjectCreationExpressionSyntax node,
        AnalysisResults results)
    {
        if (ApplyRuleV3006(model, node, out var strForMsg))
        {
            results.AppendError(
                ruleAliasesInfo: RuleAliases,
                position: node.GetPosition(),
                message: AnalyzerResources.V3006Message,
                verboseMessage: string.Format(AnalyzerResources.V3006VerboseMessage, strForMsg));
        }
    }

    private bool ApplyRuleV3006(SemanticModelAdapter model,
                                ObjectCreationExpressionSyntax node,
                                out string strForMsg)
    {
        strForMsg = string.Empty;

        // A null answer, for an unresolved type or one without a base type, counts like false, so
        // nothing is reported.
        if (IsExceptionType(node, model) != true)
        {
            return false;
        }

        if (IsCreatedObjectUsed(node, model) != false)
        {
            return false;
        }

        // For new ArgumentException("x") the suggestion reads throw new ArgumentException(FOO),
        // built from the normalized type text.
        strForMsg = $"throw new {node.Type.GetNormalizedText()}(FOO)";
        return true;
    }

    private bool? IsCreatedObjectUsed(SyntaxNode node, SemanticModelAdapter model)
    {
        node = node.SkipParenthesize();

        var parent = node.Parent.SkipParenthesize();

        // The lambda passes the value out as its result only when its symbol does not return void,
        // as with a Func<Exception>. For an Action-typed lambda the value is dropped.
        bool isLambdaReturningValue = (parent.IsKind(SyntaxKind.ParenthesizedLambdaExpression) || parent.IsKind(SyntaxKind.SimpleLambdaExpression))
                                      && model.GetSymbol(parent) is IMethodSymbol { ReturnsVoid: false };
        // Any other parent, such as an argument, assignment, return or throw, consumes the value.
        // So new Exception(); standing alone yields false and is reported.
        bool isUsedOutsideStatement = !parent.IsKind(SyntaxKind.ExpressionStatement)
                                      && !parent.IsKind(SyntaxKind.SimpleLambdaExpression)
                                      && !parent.IsKind(SyntaxKind.ParenthesizedLambdaExpression);

        return isLambdaReturningValue || isUsedOutsideStatement;
    }

    private bool? IsExceptionType(ObjectCreationExpressionSyntax node, SemanticModelAdapter model)
    {
        var typeSymbol = model.GetTypeSymbol(node);

        if (typeSymbol?.BaseType == null)
        {
            return null;
        }

        // A type named Exception is accepted here without checking its namespace.
        if (string.Equals(typeSymbol.MetadataName, nameof(Exception)))
        {
            return true;
        }

        var baseType = typeSymbol.BaseType;
        // For ArgumentNullException the loop passes ArgumentException and SystemException and
        // stops at Exception, which must sit in System. A chain that never meets that name ends
        // with null and returns false.
        while (baseType != null && !string.Equals(baseType.MetadataName, nameof(Exception)))
        {
            baseType = baseType.BaseType;
        }

        return string.Equals(baseType?.MetadataName, nameof(Exception)) &&
               string.Equals(baseType?.ContainingNamespace?.MetadataName, "System");
    }
    public RuleAliases RuleAliases { get; } = new RuleAliases(
        (1,
            new RuleAlias("V5602",
                          AnalyzerType.VUDiscover,
                          1u,
                          390u,
                          [AnalysisResults.GetOWASPId(11, 1, 8)])),
        (2,
            new RuleAlias("V3006",
                          AnalyzerType.GA,
                          1u,
                          390u,
                          []))
    );
}
