/*
 * Reports invocations whose return value is thrown away: VisitInvocationExpression runs
 * ApplyRuleV3010 on each call outside unit-test-marked code and records an error on the argument
 * list when it returns true. ApplyRuleV3010 first requires that the call stands alone as an
 * expression statement. It then judges the callee either by its method annotation or, without one,
 * by its source body. Last, it applies exemptions for try blocks, parse calls guarded by catch
 * clauses, and Enumerable.All with constant lambdas. The instance field level is reset at the
 * start of each check and may be lowered along the way, so Level reflects the most recent check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Annotations;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Rules.Base;

using AnalyzerType = EvbenorReportsLibrary.AnalyzerReport.Enums.AnalyzerType;

namespace BelraVex.ObmeRix.Analyzer.Rules;

public class V3010CSharpRule : ISingleErrorCodeRule, IVisitInvocationExpressionRule
{
    /// <summary>
    /// Type and method-name pairs used with _exceptionalExceptionTypes: a discarded call to one of
    /// these Parse methods inside a try/catch for those exceptions is not reported.
    /// </summary>
    private static readonly (Type, string)[] _exceptionalMethods =
    {
        (typeof(short), nameof(short.Parse)),
        (typeof(int), nameof(int.Parse)),
        (typeof(long), nameof(long.Parse)),
        (typeof(ushort), nameof(ushort.Parse)),
        (typeof(uint), nameof(uint.Parse)),
        (typeof(ulong), nameof(ulong.Parse)),
        (typeof(char), nameof(char.Parse)),
        (typeof(byte), nameof(byte.Parse)),
        (typeof(sbyte), nameof(sbyte.Parse)),
        (typeof(float), nameof(float.Parse)),
        (typeof(double), nameof(double.Parse)),
        (typeof(decimal), nameof(decimal.Parse)),
        (typeof(bool), nameof(bool.Parse))
    };

    private static readonly Type[] _exceptionalExceptionTypes =
    {
        typeof(FormatException), typeof(OverflowException)
    };

    /// <summary>
    /// Classes whose calls get the same try/catch exemption as the Parse methods.
    /// </summary>
    private static readonly Type[] _exceptionalClasses =
    {
        typeof(Convert)
    };

    private static readonly string StringFullName =  typeof(string).FullName!;
    private static readonly string BooleanFullName =  typeof(bool).FullName!;
    /// <summary>
    /// Return types for which a constant 0, 1 or -1 body counts as a trivial result in
    /// IsMethodReturnSingleVal.
    /// </summary>
    private static readonly HashSet<string> IntegerTypeFullNames =
    [
        typeof(short).FullName!,
        typeof(int).FullName!,
        typeof(long).FullName!,
        typeof(ushort).FullName!,
        typeof(uint).FullName!,
        typeof(ulong).FullName!,
        typeof(byte).FullName!,
        typeof(sbyte).FullName!
    ];

    public void VisitInvocationExpression(
        SemanticModelAdapter model,
        VisitInfo visitInfo,
        InvocationExpressionSyntax node,
        AnalysisResults results)
    {
        if (node.IsInsideUnitTestMarked(model))
        {
            return;
        }

        if (ApplyRuleV3010(model, node, out var methodName))
        {
            // The resolved method name fills the resource message, and the error is anchored on
            // the call's argument list rather than the whole invocation.
            string message = string.Format(AnalyzerResources.V3010Message, methodName);
            results.AppendError(this, node.ArgumentList, message);
        }
    }

    public AnalyzerType AnalyzerType => AnalyzerType.CSharp;

    public const string errorCode = "V3010";
    public string ErrorCode => errorCode;

    public uint Level => level;

    public uint CWEId => 252;

    private const uint defaultLevel = 1;

    private uint level = defaultLevel;

    /// <summary>
    /// Returns true when the call should be reported. methodName is set before any early exit, so
    /// the caller can always format it.
    /// </summary>
    private bool ApplyRuleV3010(SemanticModelAdapter model, InvocationExpressionSyntax node, out string methodName)
    {
        level = defaultLevel;
        methodName = node.GetMethodName();
        if (string.IsNullOrEmpty(methodName))
        {
            return false;
        }

        SyntaxNode nodeToCheck = node;

        // For a?.B() the invocation sits under a conditional access, so the statement check must
        // look at the whole access. When the invocation is the receiver, as in a()?.X, its result
        // is consumed and the call is skipped.
        if (
            node.Parent is ConditionalAccessExpressionSyntax cae
        ) {
            if (cae.Expression == node)
            {
                return false;
            }
            nodeToCheck = cae;
        }

        // Only calls used as standalone statements discard their value; assignments, arguments and
        // returns never reach the checks below.
        if (!nodeToCheck.Parent.IsKind(SyntaxKind.ExpressionStatement))
        {
            return false;
        }

        // Annotated methods are decided by the IsGetValueBeSureToUse flag alone and skip the
        // source-body heuristic in the else branch.
        if (model.GetMethodAnnotation(node, true) != null)
        {
            if (!model.CheckMethodAnnotation(node, annotation => annotation.IsGetValueBeSureToUse))
            {
                return false;
            }
        }
        else
        {
            if (methodName.Contains("Wait"))
            {
                return false;
            }

            if (model.GetSymbol(node) is not IMethodSymbol methodSymbol || methodSymbol.ReturnsVoid)
            {
                return false;
            }

            string? retTypeName = methodSymbol.ReturnType?.FullName();
            if (string.IsNullOrEmpty(retTypeName))
            {
                return false;
            }

            // A null result from IsImmutableStateMethod is treated like false.
            if (SyntaxNodeUtils.IsImmutableStateMethod(model, node) != true)
            {
                return false;
            }

            // Only methods declared in source have syntax. Library methods leave methodDeclSyntax
            // null, match no case, and are rejected below.
            SyntaxNode? methodDeclSyntax = model
                .GetSymbol(node)
                ?.DeclaringSyntaxReferences
                .FirstOrDefault()
                ?.GetSyntax();

            BlockSyntax? methodBodySyntax = null;
            ParameterListSyntax? methodParamSyntax = null;

            switch (methodDeclSyntax)
            {
                case MethodDeclarationSyntax methodDeclarationSyntax:
                {
                    if (methodDeclarationSyntax.Modifiers.Any(p => p.IsKind(SyntaxKind.VirtualKeyword)))
                    {
                        return false;
                    }
                    methodBodySyntax = methodDeclarationSyntax.Body;
                    methodParamSyntax = methodDeclarationSyntax.ParameterList;
                    break;
                }
                case LocalFunctionStatementSyntax localFunctionDeclarationSyntax:
                {
                    // A local function that captures outer variables is skipped.
                    if (localFunctionDeclarationSyntax.Body != null &&
                        model.AnalyzeDataFlow(localFunctionDeclarationSyntax.Body)?.Captured.Length != 0) {
                        return false;
                    }
                    methodBodySyntax = localFunctionDeclarationSyntax.Body;
                    methodParamSyntax = localFunctionDeclarationSyntax.ParameterList;
                    break;
                }
            }

            // Also rejects expression-bodied members, whose Body is null.
            if (methodBodySyntax is null || methodParamSyntax is null)
            {
                return false;
            }

            if (methodBodySyntax.Statements.Count == 1)
            {
                var singleStat = methodBodySyntax.Statements.Single();

                // Returning early on null as well as true guarantees that singleStat is a return
                // statement with an expression, which the cast below relies on. Example: int F() {
                // return 0; } gives true, so the call is not reported. With return 5; the result
                // is false, and the level is lowered.
                if (IsMethodReturnSingleVal(model, retTypeName, singleStat) != false)
                {
                    return false;
                }

                SyntaxNodeUtils.DecreaseWarningLevel(ref level);

                // Lowered a second time when the body just returns one of its parameters, e.g.
                // return x; for parameter x.
                if (methodParamSyntax.Parameters.Any(p =>
                    Equals(p.Identifier.ValueText, ((ReturnStatementSyntax)singleStat).Expression.ToString())
                ))
                {
                    SyntaxNodeUtils.DecreaseWarningLevel(ref level);
                }
            }

            // Throws and calls inside lambdas or anonymous methods are ignored. The query is lazy
            // and is enumerated again by each check.
            var methodAllDescendantSyntax = methodBodySyntax
                .DescendantNodes()
                .Where(currNode => !IsInAnonymousMethod(currNode));

            if (methodAllDescendantSyntax.Any(p => p.IsKind(SyntaxKind.ThrowStatement)))
            {
                return false;
            }

            bool HasSideEffects(InvocationExpressionSyntax ai) =>
                SyntaxNodeUtils.IsExternalModificationMethod(model, ai) != false ||
                model.CheckMethodAnnotation(ai, annotation => annotation.IsThreadSync);

            if (
                methodAllDescendantSyntax.OfType<InvocationExpressionSyntax>()
                    .Any(ai => HasSideEffects(ai))
            )
            {
                return false;
            }
        }

        // A call that is the only statement of a try block is not reported.
        var blockNode = node.UpTo<BlockSyntax>();
        if (blockNode?.Parent is not null &&
            blockNode.Parent.IsKind(SyntaxKind.TryStatement) &&
            blockNode.Statements.Count == 1)
        {
            return false;
        }


        if (node.IsInsideTryCatch(model, _exceptionalExceptionTypes) &&
            (SyntaxNodeUtils.IsCallerTypeAnyOf(node, model, _exceptionalClasses) == true ||
             SyntaxNodeUtils.IsCalleeMethodAnyOf(node, model, _exceptionalMethods) == true)
           )
        {
            return false;
        }

        if (model.GetSymbol(node) is not IMethodSymbol invocationMethodSymbol)
        {
            return false;
        }

        var invocationArguments = node.ArgumentList.Arguments;
        if (invocationArguments.Count == 1)
        {
            // In reduced extension form, source.All(pred) has one argument and one parameter.
            if (invocationMethodSymbol.Parameters.Length == 1 &&
                invocationMethodSymbol.IsExtensionMethod &&
                invocationMethodSymbol.Name.Equals("All") &&
                invocationMethodSymbol.ReturnType.AreTypesEqual(typeof(bool)) &&
                invocationMethodSymbol.ContainingType.AreTypesEqual(typeof(Enumerable))
               )
            {
                var invocationFirstArg = invocationArguments[0].Expression;
                if (invocationFirstArg is ParenthesizedLambdaExpressionSyntax or SimpleLambdaExpressionSyntax)
                {
                    var allReturns = invocationFirstArg
                        .DescendantNodes()
                        .OfType<ReturnStatementSyntax>()
                        .Select(n => n.Expression);

                    // Example: items.All(x => { if (x) return true; return true; }) is exempt.
                    // Expression-bodied lambdas have no return statements, so allReturns is empty
                    // and they are still reported.
                    if (allReturns.Any() &&
                        (allReturns.All(n => n.IsKind(SyntaxKind.TrueLiteralExpression)) ||
                         allReturns.All(n => n.IsKind(SyntaxKind.FalseLiteralExpression))
                        )
                       )
                    {
                        return false;
                    }
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Returns null when the statement is not a return with an expression or the model cannot
    /// handle it. It returns true for trivial results: the null literal, any constant of a bool
    /// return type, the constant "" for string, and the constants 0, 1 and -1 for the integer
    /// types. Every other case returns false. For example, a string method returning "a" yields
    /// false.
    /// </summary>
    private static bool? IsMethodReturnSingleVal(
        SemanticModelAdapter model,
        string retTypeName,
        StatementSyntax statement
    ) {
        var expression = (statement as ReturnStatementSyntax)?.Expression;
        if (expression is null || !model.IsValidForNode(expression))
        {
            return null;
        }

        if (expression.IsKind(SyntaxKind.NullLiteralExpression))
        {
            return true;
        }

        var constVal = model.GetConstantValue(expression, CancellationToken.None);
        if (!constVal.HasValue)
        {
            return false;
        }

        if (Equals(retTypeName, BooleanFullName))
        {
            return true;
        }

        if (Equals(retTypeName, StringFullName))
        {
            return Equals(constVal.Value, string.Empty);
        }

        if (IntegerTypeFullNames.Contains(retTypeName))
        {
            return Equals(constVal.Value, 0) || Equals(constVal.Value, 1) || Equals(constVal.Value, -1);
        }

        return false;
    }

    /// <summary>
    /// Walks all ancestors, including out of trivia, so a node anywhere under a lambda or anonymous
    /// method counts.
    /// </summary>
    private static bool IsInAnonymousMethod(SyntaxNode node)
    {
        return node.Ancestors(ascendOutOfTrivia: true).Any(
            anc => anc.IsKind(SyntaxKind.AnonymousMethodExpression) ||
                   anc.IsKind(SyntaxKind.ParenthesizedLambdaExpression) ||
                   anc.IsKind(SyntaxKind.SimpleLambdaExpression));
    }
}
