/*
 * Reports C# method parameters that the method body never reads, but only after a long chain of
 * exclusions. VisitMethodDeclaration skips several kinds of methods: those in unit-test-marked
 * code, those with handler-like names, those whose names match an implemented interface member,
 * overrides and virtuals, stub-like or assert-heavy bodies, methods with event-style parameters,
 * and methods referenced as delegates. It also narrows the parameter list by name and type.
 * ApplyRule then asks UnusedParameterRulesUtils for the unused subset under a 40 ms limit and
 * appends a single diagnostic that points at no more than three of those parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using EvbenorReportsLibrary.AnalyzerReport.Enums;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.Rules.RulesUtils;

namespace BelraVex.ObmeRix.Analyzer.Rules;

public class V3203CSharpRule : ISingleErrorCodeRule, IVisitMethodDeclarationRule
{
    /// <summary>
    /// The lowercased method name is tested for each substring, so a method named "OnClickHandler"
    /// is skipped because "onclickhandler" contains "handle".
    /// </summary>
    private static string[] _substringsOfIgnoreMethodNames = ["callback", "handle", "handling", "trigger"];
    /// <summary>
    /// A parameter leaves the analysis when its lowercased name or lowercased type name contains
    /// any entry, e.g. "appConfig" by name or an "HttpRequestMessage" parameter by type
    /// ("request").
    /// </summary>
    private static string[] _substringsOfIgnoreParamNames = ["state", "context", "config", "info", "assert", "self", "request", "response"];

    public const string errorCode = "V3203";

    public AnalyzerType AnalyzerType
    {
        get { return AnalyzerType.CSharp; }
    }

    public string ErrorCode => errorCode;

    public uint Level => 3;

    public uint CWEId => 0;

    public void VisitMethodDeclaration(
        SemanticModelAdapter model,
        VisitInfo visitInfo,
        MethodDeclarationSyntax node,
        AnalysisResults results
    )
    {
        if (node.IsInsideUnitTestMarked(model))
            return;

        string methodName = node.Identifier.Text;
        string lowercaseName = methodName.ToLower();
        if (_substringsOfIgnoreMethodNames.Any(lowercaseName.Contains))
            return;

        bool isNodeParentTypeDeclaration = node.Parent is
            ClassDeclarationSyntax or
            StructDeclarationSyntax or
            RecordDeclarationSyntax;

        if (isNodeParentTypeDeclaration)
        {
            var type = model.GetTypeSymbol(node.Parent!);
            // Only names are compared, so a method sharing its name with any member of any
            // implemented interface is skipped even if the signatures differ; the check runs only
            // for methods declared directly in a class, struct or record.
            if (type != null && type.AllInterfaces.Any(@interface => @interface.MemberNames.Contains(methodName)))
                return;
        }

        // methodSymbol is needed later for its accessibility, so an unresolved symbol must end the
        // check here.
        if (!model.TryGetSymbol<IMethodSymbol>(node, out var methodSymbol) ||
            methodSymbol.IsOverride ||
            methodSymbol.IsVirtual)
            return;

        // Expression-bodied and bodiless methods have a null Body and yield an empty sequence, so
        // only the parameter checks below apply to them.
        var statements = node.Body?.DescendantNodes().AsEnumerable() ?? [];

        if (statements.Any(n => n is IfDirectiveTriviaSyntax))
            return;

        // Statements are collected at every depth, so `if (x) { return 1; }` counts three: the if,
        // its block and the return.
        var triviaList = statements
            .OfType<StatementSyntax>()
            .ToArray();

        if (triviaList.Any())
        {
            // A body of at most four statements with exactly one return of a literal or default
            // value counts as a stub, e.g. `{ return null; }`.
            if (triviaList.Length <= 4)
            {
                var returnStatements = triviaList.OfType<ReturnStatementSyntax>();

                if (returnStatements.Count() == 1 &&
                    returnStatements.All(rs =>
                        rs.Expression is LiteralExpressionSyntax or DefaultExpressionSyntax))
                    return;
            }

            // Counts calls whose target's containing type name contains assert, contract or debug,
            // each weighted twice for the comparison below.
            var assertStatementsQuantity = triviaList
                .OfType<ExpressionStatementSyntax>()
                .Where(expStat =>
                    expStat.Expression is InvocationExpressionSyntax &&
                    model.TryGetSymbol(
                        expStat.Expression,
                        out IMethodSymbol? containingType
                    ) &&
                    containingType.ContainingType?.Name.ToLower() is string containingTypeName &&
                    (
                        containingTypeName.Contains("assert") ||
                        containingTypeName.Contains("contract") ||
                        containingTypeName.Contains("debug")
                    )
                ).Count() * 2;

            // Skips bodies where such calls exceed half the statements: 3 statements with 2 assert
            // calls gives 3 < 4 and returns, while 1 call gives 3 < 2 and continues.
            if (triviaList.Length < assertStatementsQuantity)
                return;
        }

        var parameters =
            node.ParameterList.Parameters.ToList();

        var hasEventParamenterQuantity = false;
        foreach (var parameter in parameters)
        {
            var parameterType = model.GetTypeSymbol(parameter);

            var parameterName = parameter.Identifier.Text
                .ToLower()
                .TrimStart('@');

            // A reference-type parameter is event-like if its lowercased name is "sender", a
            // prefix of "event" such as "e", or contains "event"; otherwise its type or a base
            // type must be named EventArgs.
            if ((parameterType?.IsValueType ?? false) ||
                !(parameterName == "sender" ||
                  "event".StartsWith(parameterName) ||
                  parameterName.Contains("event")))
            {
                if (parameterType is null)
                    continue;

                if (!parameterType
                        .GetAllBaseTypesAndSelf()
                        .Any(btype => btype.Name == "EventArgs")
                )
                    continue;
            }

            hasEventParamenterQuantity = true;
        }

        if (hasEventParamenterQuantity)
            return;

        // Parameters starting with "arg", extension-method receivers and names or types matching
        // the ignore list are excluded from the search.
        parameters = parameters.Where(p =>
        {
            var pName = p.Identifier.Text.ToLower();

            if (pName is null ||
                pName.StartsWith("arg") ||
                p.Modifiers.Any(m => m.Text == "this")
            )
                return false;

            var parameterType = model.GetTypeSymbol(p);

            bool IsFilteredParamName() => _substringsOfIgnoreParamNames.Any(str =>
                pName.Contains(str) ||
                (parameterType?.Name.ToLower().Contains(str) ?? false));

            return !IsFilteredParamName();
        }).ToList();

        if (parameters.Count == 0)
            return;

        var callerReferences = CallersFindingUtils.GetCallers(node, model);

        // Private methods with no callers found are dropped, while non-private ones go on even
        // with zero callers.
        if (callerReferences.Count == 0 && methodSymbol.DeclaredAccessibility == Accessibility.Private)
            return;

        // If methods with parameters are used as a delegate without specifying parameters,
        // the rule shouldn't be applied to this method.
        foreach (var reference in callerReferences)
        {
            SyntaxNode? invocation;
            // Climbs from each reference toward its enclosing statement; meeting an invocation
            // first means a direct call, while meeting an argument or assignment first means a
            // method-group use and ends the whole check.
            for (invocation = reference.GetSyntax()
                     ; invocation is not null and not StatementSyntax    
                     ; invocation = invocation.Parent)
            {
                if (invocation is InvocationExpressionSyntax)
                    break; // go to the next reference

                if (invocation is ArgumentSyntax or AssignmentExpressionSyntax)
                    return;
            }
        }

        var attributes = node.GetAllAttributes();
        ApplyRule(node.Body, parameters, attributes, model, visitInfo, results);
    }

    private void ApplyRule(SyntaxNode body,
        List<ParameterSyntax> parameters,
        List<AttributeSyntax> attributes,
        SemanticModelAdapter model,
        VisitInfo visitInfo,
        AnalysisResults results
    )
    {
        // Time budget in milliseconds handed to the unused-parameter search; a null result below
        // ends the rule without reporting.
        const int timeLimitMs = 40;

        var unusedParameters = UnusedParameterRulesUtils.GetUnusedParametrsOrNull(
            body,
            parameters,
            attributes,
            model,
            visitInfo,
            cancellationToken: null,
            timeLimitMs
        );

        if (unusedParameters is null)
            return;

        // When two or more parameters are all unused nothing is reported, but a single parameter
        // that is unused (1 of 1) is still reported.
        var areAllParametrsUnused = parameters.Count > 1 && parameters.Count == unusedParameters.Count;
        if (areAllParametrsUnused)
            return;

        string parametersString = string.Join(
                       ", ",
                       unusedParameters.Select(x => x.Identifier.Text ?? "")
                   );

        // Chooses singular or plural wording and lists every unused name comma-separated, e.g. "a,
        // b".
        string verboseMessage = string.Format(
            AnalyzerResources
                .V3203MessageVerbose,
            unusedParameters.Count == 1 ? "parameter is" : "parameters are",
            parametersString
        );

        // Only the first three unused parameters in source order become diagnostic locations,
        // though the message names them all.
        var nodesForDiagnostic = unusedParameters
            .OrderBy(x => x.SpanStart)
            .Take(3);

        results.AppendError(this, nodesForDiagnostic, verboseMessage);
    }
}
