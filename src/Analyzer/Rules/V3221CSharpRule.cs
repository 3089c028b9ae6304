/*
 * Reports a collection that is changed while it is being iterated, either by a foreach statement
 * or by a List ForEach call. For a foreach statement, every invocation, object creation and
 * assignment inside the loop is checked. A call on the iterated variable that SyntaxNodeUtils
 * classes as modifying a collection is reported at once. Other calls, constructors with arguments,
 * and assignment right-hand sides go to virtual-value analysis, which reports when a passed value
 * carries a ModifyingCollectionDuringIteration annotation. Code inside a lambda or local function
 * nested in the loop is skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.Core.VirtualValues;

namespace BelraVex.ObmeRix.Analyzer.Rules;

public class V3221CSharpRule : ISingleErrorCodeRule, IVisitInvocationExpressionRule, IVisitForEachStatementRule
{
    public string ErrorCode => "V3221";

    /// <summary>
    /// Direct reports pass null for level and CWE; only the interprocedural report passes Level and
    /// CWEId.
    /// </summary>
    public uint Level => 1;

    public uint CWEId => 0;

    public EvbenorReportsLibrary.AnalyzerReport.Enums.AnalyzerType AnalyzerType =>
        EvbenorReportsLibrary.AnalyzerReport.Enums.AnalyzerType.CSharp;

    public void VisitForEachStatement(SemanticModelAdapter model, VisitInfo visitInfo,
        ForEachStatementSyntax node, AnalysisResults results)
    {
        IEnumerable<SyntaxNode> foreachDescendantNodes = node.DescendantNodes();
        // Any break, return or goto anywhere in the descendants suppresses every report for this
        // loop, even one inside an inner loop or lambda.
        if (foreachDescendantNodes.OfType<BreakStatementSyntax>().Any()
            || foreachDescendantNodes.OfType<ReturnStatementSyntax>().Any()
            || foreachDescendantNodes.OfType<GotoStatementSyntax>().Any())
        {
            return;
        }

        // The three passes below run in this order, and each can append its own errors for the
        // same loop.
        IEnumerable<InvocationExpressionSyntax> invocationExpressions =
            foreachDescendantNodes.OfType<InvocationExpressionSyntax>();
        IEnumerable<BaseObjectCreationExpressionSyntax> creationExpressions =
            foreachDescendantNodes.OfType<BaseObjectCreationExpressionSyntax>();
        IEnumerable<AssignmentExpressionSyntax> assignmentExpressions =
            foreachDescendantNodes.OfType<AssignmentExpressionSyntax>();

        ProcessInvocationExpressions(model, invocationExpressions,
            visitInfo, node, results);
        ProcessCreationExpressions(model, creationExpressions, visitInfo,
            node, results);
        ProcessAssignmentExpressions(model, assignmentExpressions,
            visitInfo, node, results);
    }

    public void VisitInvocationExpression(SemanticModelAdapter model, VisitInfo visitInfo,
        InvocationExpressionSyntax node, AnalysisResults results)
    {
        var symbol = model.GetSymbol(node);
        // Only simple names are compared, so any method named ForEach on a type named List, in a
        // namespace whose last segment is Generic, passes this test.
        if (node.GetMethodName() == "ForEach" &&
            symbol?.ContainingNamespace.OriginalDefinition.Name == "Generic" &&
            symbol?.ContainingType.Name == "List")
        {
            ProcessForEachMethod(model, visitInfo, node, results);
        }
    }

    public void ProcessInvocationExpressions(SemanticModelAdapter model,
        IEnumerable<InvocationExpressionSyntax> invocationExpressions,
        VisitInfo visitInfo,
        ForEachStatementSyntax node, AnalysisResults results)
    {
        foreach (InvocationExpressionSyntax expressionNode in invocationExpressions)
        {
            // A call inside a lambda or local function nested in the loop body is ignored.
            if (CheckIfExpressionInLambda(expressionNode, node)) continue;
            ExpressionSyntax? caller = expressionNode.GetCaller();
            // Direct case. For example, in `foreach (var x in list) list.Add(x);` the caller
            // `list` is the same variable as the loop expression. If the helper treats Add as
            // modifying, the call and the loop are reported together.
            if (caller != null &&
                SyntaxNodeUtils.IsMethodModifyingCollection(model, expressionNode) &&
                SyntaxNodeUtils.AreNodesTheSameVariable(model, node.Expression, caller))
            {
                results.AppendError(this, new List<SyntaxNode>
                    {
                        expressionNode,
                        node,
                    },
                    string.Format(AnalyzerResources.V3221Message),
                    string.Format(AnalyzerResources.V3221MessageVerbose,
                        node.Expression),
                    null,
                    null,
                    AnalyzerResources.V3221MessageVerbose);
            }
            else
            {
                // Otherwise only the arguments that are the same variable as the iterated
                // collection are analysed. For example, `Helper(list)` passes `list`, and
                // `Helper(x)` passes nothing, so the empty list returns false before any analysis
                // is built.
                ProcessInterprocedural(
                    model,
                    expressionNode,
                    expressionNode.ArgumentList?.Arguments.Select(arg => arg.Expression)
                    .Where(arg => SyntaxNodeUtils.AreNodesTheSameVariable(model,
                        node.Expression, arg)),
                    node,
                    visitInfo,
                    results);
            }
        }
    }

    public void ProcessCreationExpressions(SemanticModelAdapter model,
        IEnumerable<BaseObjectCreationExpressionSyntax> creationExpressions,
        VisitInfo visitInfo,
        ForEachStatementSyntax node, AnalysisResults results)
    {
        foreach (BaseObjectCreationExpressionSyntax expressionNode in creationExpressions)
        {
            // A creation with no argument list, such as `new Foo { }`, is never analysed.
            if (expressionNode.ArgumentList is not null &&
                !CheckIfExpressionInLambda(expressionNode, node))
            {
                ProcessInterprocedural(
                    model,
                    expressionNode,
                    expressionNode.ArgumentList?.Arguments.Select(arg => arg.Expression)
                    .Where(arg => SyntaxNodeUtils.AreNodesTheSameVariable(model,
                        node.Expression, arg)),
                    node,
                    visitInfo,
                    results);
            }
        }
    }

    public void ProcessAssignmentExpressions(
        SemanticModelAdapter model,
        IEnumerable<AssignmentExpressionSyntax> assignmentExpressions,
        VisitInfo visitInfo,
        ForEachStatementSyntax node,
        AnalysisResults results)
    {
        foreach (AssignmentExpressionSyntax expressionNode in assignmentExpressions)
        {
            if (CheckIfExpressionInLambda(expressionNode, node)) continue;
            // Only the right side is passed, and it is not filtered against the loop collection.
            // Any assigned value is therefore analysed, and a hit is labelled "property".
            ProcessInterprocedural(
                model,
                expressionNode,
                new List<ExpressionSyntax>
                {
                    expressionNode.Right,
                },
                node,
                visitInfo,
                results);
        }
    }

    /// <summary>
    /// Emits warning.
    /// </summary>
    /// <param name="model">semantic model</param>
    /// <param name="expressionNode">Expression syntax node</param>
    /// <param name="arguments">Expression arguments to be analyzed</param>
    /// <param name="forEachStatement">foreach loop node</param>
    /// <param name="visitInfo">Expression visit info</param>
    /// <param name="results">analysis results</param>
    private void ProcessInterprocedural(
        SemanticModelAdapter model,
        ExpressionSyntax expressionNode,
        IEnumerable<ExpressionSyntax>? arguments,
        ForEachStatementSyntax forEachStatement,
        VisitInfo visitInfo,
        AnalysisResults results)
    {
        // Null arrives when the expression has no argument list, because of the null-conditional
        // in the callers.
        if (arguments == null)
        {
            return;
        }

        if (CheckArgumentsModifyingStatus(model,
            visitInfo.ParentContainer,
            arguments,
            expressionNode,
            visitInfo,
            expressionNode,
            out InvocationExpressionSyntax? modifyingCall))
        {
            // The type tests are mutually exclusive, so at most one kind is set. Implicit
            // `new(...)` also counts as a BaseObjectCreationExpressionSyntax and gets
            // "constructor".
            string symbolKind = "";
            if (expressionNode is InvocationExpressionSyntax)
            {
                symbolKind = "method";
            }
            if (expressionNode is AssignmentExpressionSyntax)
            {
                symbolKind = "property";
            }
            if (expressionNode is BaseObjectCreationExpressionSyntax)
            {
                symbolKind = "constructor";
            }
            // The modifying call found by the analysis is reported alongside the expression and
            // the loop. The verbose message receives the loop collection, then the assignment's
            // left side or else the expression's token name, then the kind. The cast to object?
            // lets the ?? operator combine a syntax node with a string.
            results.AppendError(this, new List<SyntaxNode>
                {
                    expressionNode,
                    forEachStatement,
                    modifyingCall,
                },
                string.Format(AnalyzerResources.V3221MessageInterprocedural, symbolKind),
                string.Format(AnalyzerResources.V3221MessageInterproceduralVerbose,
                    forEachStatement.Expression,
                    (object?)(expressionNode as AssignmentExpressionSyntax)?.Left ??
                        expressionNode.GetTokenName(),
                    symbolKind),
                Level,
                CWEId,
                AnalyzerResources.V3221MessageInterproceduralVerbose);
        }
    }

    /// <summary>
    /// Checks whether a node contains a foreach statement and if the node is
    /// not the same we need to check this expression as lambda
    /// </summary>
    /// <param name="expressionNode">invocation expression or variable which can be
    /// changed inside a foreach body</param>
    /// <param name="forEachStatement">foreach loop node</param>
    /// <returns>Returns true, if the selected expression is within the lambda and the
    /// lambda has a foreach declaration in it</returns>
    private bool CheckIfExpressionInLambda(
        ExpressionSyntax expressionNode,
        SyntaxNode forEachStatement)
    {
        // The result is the enclosing lambda or local function that UpToKind finds for the
        // expression, or null when there is none.
        var expressionInLambda = expressionNode.UpToKind(
            SyntaxKind.ParenthesizedLambdaExpression,
            SyntaxKind.SimpleLambdaExpression,
            SyntaxKind.LocalFunctionStatement);
        // For a foreach statement the ArgumentSyntax cast yields null, so the middle test always
        // passes. For a ForEach argument, the lambda that is the argument itself is excluded. In
        // `list.ForEach(x => list.Add(x))`, Add's lambda is the argument, so it is not skipped.
        // Contains makes a lambda that encloses the whole loop from outside not cause a skip.
        if (expressionInLambda != null &&
            (forEachStatement as ArgumentSyntax)?.Expression != expressionInLambda &&
            forEachStatement.Contains(expressionInLambda))
        {
            return true;
        }
        return false;
    }

    private bool CheckArgumentsModifyingStatus(
        Core.SemanticModelAdapter model,
        VisitInfoContainer viContainer,
        IEnumerable<ExpressionSyntax> arguments,
        ExpressionSyntax node,
        VisitInfo visitInfo,
        SyntaxNode forEachStatement,
        out InvocationExpressionSyntax? site)
    {
        site = null;
        // An empty sequence returns false without building any virtual values.
        if (!arguments.Any())
        {
            return false;
        }
        // One virtual-values container is built at the expression and reused for every argument.
        // It is bounded by the walker's timeout and cancellation token.
        var container = VirtualValuesFinder
            .Create(model,
                viContainer, node,
                visitInfo.ParentContainer.Walker.TimeoutAndGlobalCancellationToken)
            .GetVirtualValuesContainer(node);

        foreach (ExpressionSyntax argument in arguments)
        {
            // Only reference values are kept from the values annotated on this argument.
            var container_refs = VirtualValuesUtils.GetAnnotatedValuesFromArgument(
                model, container, node, argument,
                visitInfo.ParentContainer.Walker.TimeoutAndGlobalCancellationToken)
                .OfType<ReferenceVirtualValue>();

            // Only the first reference value is inspected. An argument with none is skipped.
            var modification_ref = container_refs.FirstOrDefault();
            if (modification_ref is null) continue;

            // The annotation is looked up for this specific argument.
            var info = modification_ref.FindAnnotation(
                UtilizationEventType.ModifyingCollectionDuringIteration,
                argument);

            // A match counts only when its Site is an invocation. The first such match wins and
            // ends the search; otherwise site stays null and false is returned.
            if (info is not null and
                {
                    Site: InvocationExpressionSyntax modifyingCall
                })
            {
                site = modifyingCall;
                return true;
            }
        }
        return false;
    }

    private void ProcessForEachMethod(SemanticModelAdapter model, VisitInfo visitInfo,
        InvocationExpressionSyntax node, AnalysisResults results)
    {
        ExpressionSyntax? caller = node.GetCaller();
        // The first argument is the delegate passed to ForEach.
        var firstArg = node.ArgumentList.Arguments.FirstOrDefault();
        // Nothing is checked when there is no argument or the ForEach call has no receiver
        // expression.
        if (firstArg is null || caller is null) return;
        // Unlike the foreach statement path, there is no break, return or goto filter and no
        // interprocedural analysis here. Only direct calls on the same list are reported.
        foreach (var descendantNode in firstArg.DescendantNodes().OfType<InvocationExpressionSyntax>())
        {
            if (CheckIfExpressionInLambda(descendantNode, firstArg)) continue;
            ExpressionSyntax? modifier = descendantNode.GetCaller();
            // This repeats the direct test from ProcessInvocationExpressions, comparing the
            // modifying call's receiver with the list that ForEach was called on.
            if (modifier != null &&
            SyntaxNodeUtils.IsMethodModifyingCollection(model, descendantNode) &&
            SyntaxNodeUtils.AreNodesTheSameVariable(model, modifier, caller))
            {
                results.AppendError(this, new List<SyntaxNode>
                {
                    node,
                    descendantNode,
                },
                AnalyzerResources.V3221Message,
                string.Format(AnalyzerResources.V3221MessageVerbose, node.GetCaller()),
                null,
                null,
                AnalyzerResources.V3221MessageVerbose);
            }
        }
    }
}
