/*
 * Reports, for a class that is not disposable, the fields and properties whose resources no
 * invocation in the class releases. The class is summarized into a box, candidate members are
 * collected from it and released ones are removed. Each leftover adds its identifier to the box
 * and lowers the box's result level, and then one accumulated error is appended for the class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using EvbenorReportsLibrary.AnalyzerReport.Enums;

namespace BelraVex.ObmeRix.Analyzer.Rules;

public class V3072CSharpRule : DisposeFunctionCSharpRuleBase, IVisitClassDeclarationRule
{
    public const string errorCode = "V3072";

    public override AnalyzerType AnalyzerType => AnalyzerType.CSharp;

    public override string ErrorCode => errorCode;

    public override uint Level => 3;

    public override uint CWEId => 0;

    public void VisitClassDeclaration(
        SemanticModelAdapter model,
        VisitInfo visitInfo,
        ClassDeclarationSyntax node,
        AnalysisResults results
    )
    {
        // Classes that IsSubclassOf relates to IDisposable or IAsyncDisposable, or whose symbol is
        // not a type, are skipped.
        if (model.GetSymbol(node) is not ITypeSymbol typeSymbol
            || typeSymbol.IsSubclassOf(model, "System", "IDisposable")
            || typeSymbol.IsSubclassOf(model, "System", "IAsyncDisposable")
        )
        {
            return;
        }

        BoxDisposableCSharp box = GetInfoClass(model, node, typeSymbol);

        CheckFieldsDeclaration(box, results);

        AppendError(box, AnalyzerResources.V3072Message, results);
    }

    private void CheckFieldsDeclaration(BoxDisposableCSharp box, AnalysisResults results)
    {
        List<VariableDeclaratorInfo> variableDeclaratorsClass = GetAllVariableDeclarators(box);

        // A member is dropped as soon as any invocation in the class passes
        // CheckInvocationAndUsing for it.
        variableDeclaratorsClass.RemoveAll(vd
            => box.AllInvocations.Value.Any(id
                => CheckInvocationAndUsing(box, vd, id)
            )
        );

        foreach (VariableDeclaratorInfo variableDeclaratorInfo in variableDeclaratorsClass)
        {
            // Initialized members get level 2 and uninitialized ones get level 3.
            uint level = variableDeclaratorInfo.IsInitialized ? 2U : 3U;

            AccumulatedError(
                box,
                variableDeclaratorInfo,
                results,
                level
            );
        }
    }

    private void AccumulatedError(
        BoxDisposableCSharp box,
        VariableDeclaratorInfo variableDeclaratorInfo,
        AnalysisResults results,
        uint level
    )
    {
        // Stays the default token when the info has neither a declarator nor a property.
        SyntaxToken value = new();

        if (variableDeclaratorInfo.VariableDeclarator != null)
        {
            value = variableDeclaratorInfo.VariableDeclarator.Identifier;
        }
        else if (variableDeclaratorInfo.PropertyDeclaration != null)
        {
            value = variableDeclaratorInfo.PropertyDeclaration.Identifier;
        }

        box.Accumulate.Add(value);

        // The box keeps the smallest level seen, so one initialized leftover beside any number of
        // uninitialized ones brings it to at most 2.
        box.ResultLevel = Math.Min(
            box.ResultLevel,
            level
        );
    }
}
