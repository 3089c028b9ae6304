/*
 * Reports nested for loops where an inner loop's control variable starts from, or is assigned, an
 * outer loop's control variable, and the inner loop indexes the same array both by that variable
 * and by the outer one. VisitForStatement collects a loop's control variables and compares them
 * with those of loops whose visit has not yet ended, kept in _outerLoopControlVariables. It then
 * records its own entry, which an AfterNodeVisit handler removes when the loop's visit ends.
 * FindSuspiciousVariables pairs inner and outer variables through AreNodesTheSameVariable.
 * Exceptions1and2, AddToUsedList and CheckTuple then scan the inner loop's element accesses to
 * decide which pairs are reported.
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
using BelraVex.ObmeRix.Analyzer.Rules;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using EvbenorReportsLibrary.AnalyzerReport.Enums;


namespace BelraVex.ObmeRix.Analyzer.Rules;

public class V3135CSharpRule : ISingleErrorCodeRule, IVisitForStatementRule
{
    public const string errorCode = "V3135";
    /// <summary>
    /// Maps each for loop whose visit has begun but not ended to its control variables, so during a
    /// nested visit it holds the enclosing loops.
    /// </summary>
    private Dictionary<ForStatementSyntax, List<SyntaxNode>> _outerLoopControlVariables = new();


    public const uint DefaultLevel = 3U;

    public uint Level { get; private set; } = DefaultLevel;
    public AnalyzerType AnalyzerType => AnalyzerType.Cs;
    public string ErrorCode => errorCode;
    public uint CWEId => 691;

    public void VisitForStatement(SemanticModelAdapter model, VisitInfo visitInfo, ForStatementSyntax node,
        AnalysisResults results)
    {
        // Each visited loop adds one subscription and the handler removes itself when it runs, so
        // each run drops exactly one dictionary entry.
        visitInfo.AfterNodeVisit += V3135CSharpRule_AfterBlockVisit;

        var currentLoopControlVariables = Core.Utils.SyntaxNodeUtils.CollectControlVariables(model, node);

        // The check runs before this loop is added, so a loop is never compared with itself.
        ApplyRuleV3135(model, node, currentLoopControlVariables, results);

        // Dictionary.Add throws ArgumentException if the same node is still present from an
        // earlier visit.
        _outerLoopControlVariables.Add(node, currentLoopControlVariables);
    }

    void V3135CSharpRule_AfterBlockVisit(object sender, AfterBlockVisitEventArgs e)
    {
        ((VisitInfo)sender).AfterNodeVisit -= V3135CSharpRule_AfterBlockVisit;
        // The cast expects the event to carry a ForStatementSyntax; any other node kind throws
        // InvalidCastException.
        var node = (ForStatementSyntax)e.Node;
        _outerLoopControlVariables.Remove(node);
    }


    /// <summary>
    /// Reports one error per returned pair, attaching both nodes and naming the first node's
    /// normalized text in the message.
    /// </summary>
    private void ApplyRuleV3135(SemanticModelAdapter model, ForStatementSyntax node, List<SyntaxNode> currentForControlVariables, AnalysisResults results)
    {
        // With no enclosing loops recorded, as for an outermost loop, there is nothing to compare
        // against.
        if (_outerLoopControlVariables.Count == 0)
        {
            return;
        }

        if (currentForControlVariables.Count == 0)
        {
            return;
        }


        var operands = new List<(SyntaxNode, SyntaxNode)>(currentForControlVariables.Count);

        if (currentForControlVariables.Count() != 0)
        {
            operands = FindSuspiciousVariables(model, currentForControlVariables, node);
        }

        if (operands.Count == 0)
        {
            return;
        }

        foreach (var result in operands)
        {
            // The rule has only a verbose text; it is passed as the message, since an empty message
            // with a verbose one fails the results' check.
            results.AppendError(this, [result.Item1, result.Item2],
                string.Format(AnalyzerResources.V3135VerboseMessage, result.Item1.GetNormalizedText()));


        }
    }

    /// <summary>
    /// Pairs each control variable of every recorded loop with each control variable of the current
    /// loop. A pair qualifies when the inner variable's initializer (int j = i or int j = obj.i) or
    /// the right side of its assignment (j = i) names the same variable as the outer one. It is
    /// returned only when Exceptions1and2 confirms it on the inner loop's element accesses.
    /// </summary>
    private List<(SyntaxNode, SyntaxNode)> FindSuspiciousVariables(SemanticModelAdapter model, List<SyntaxNode> currentForControlVariables, ForStatementSyntax node)
    {
        var operands = new List<(SyntaxNode, SyntaxNode)>(currentForControlVariables.Count);

        var checkExc2 = false;

        foreach (var outerForNodes in _outerLoopControlVariables)
        {
            // Recorded loops without control variables contribute no pairs.
            if (outerForNodes.Value == null || outerForNodes.Value.Count() == 0)
            {
                continue;
            }

            foreach (var controlVariable in outerForNodes.Value)
            {
                if (currentForControlVariables.Count() != 0)
                {
                    foreach (var outerControlVariableName in currentForControlVariables)
                    {

                        IdentifierNameSyntax indexerName = null;

                        if (outerControlVariableName is VariableDeclaratorSyntax vD)
                        {
                            // Only initializers that are, after stripping parentheses, a plain
                            // identifier or a simple member access are considered; a declarator
                            // without an initializer fails both tests through the null-conditional
                            // chain and is skipped.
                            if(vD.Initializer?.Value?.SkipParenthesize().Kind() != SyntaxKind.SimpleMemberAccessExpression
                            && vD.Initializer?.Value?.SkipParenthesize().Kind() != SyntaxKind.IdentifierName)
                            {
                                continue;
                            }

                            // For a member access such as obj.i only its Name, i, is compared with
                            // the outer variable.
                            if (vD.Initializer.Value.SkipParenthesize().Kind() == SyntaxKind.SimpleMemberAccessExpression)
                            {
                                indexerName = (IdentifierNameSyntax)((MemberAccessExpressionSyntax)vD.Initializer.Value.SkipParenthesize()).Name;
                            }
                            else
                            {
                                indexerName = (IdentifierNameSyntax)vD.Initializer.Value.SkipParenthesize();
                            }

                            var exceptionCheck = SyntaxNodeUtils.AreNodesTheSameVariable(
                                model,
                                indexerName,
                                controlVariable,
                                SyntaxNodeUtils.NodesComparrisonOptions.IgnoreVolatile,
                                null,
                                null,
                                true);

                            // An outer declarator that is a different variable ends this pair;
                            // outer variables of other kinds go on to the member-access comparison
                            // below.
                            if (controlVariable.IsKind(SyntaxKind.VariableDeclarator) && !exceptionCheck)
                            {
                                continue;
                            }

                            if (exceptionCheck)
                            {
                                checkExc2 = true;
                            }
                            else if (controlVariable.IsKind(SyntaxKind.SimpleMemberAccessExpression))
                            {
                                // Compares against the outer member access's name, so an
                                // outer control variable given as a member access matches only
                                // when both loops refer to the same member name.
                                var memberAccess = ((MemberAccessExpressionSyntax)controlVariable).Name;

                                if (!SyntaxNodeUtils.AreNodesTheSameVariable(
                                    model,
                                    indexerName,
                                    memberAccess,
                                    SyntaxNodeUtils.NodesComparrisonOptions.IgnoreVolatile,
                                    null,
                                    null,
                                    true))
                                {
                                    continue;
                                }

                                checkExc2 = true;
                            }
                        }
                        else
                        {
                            // A non-declarator inner variable is matched through a parent
                            // assignment such as j = i; any other parent or right side yields null
                            // and the pair is skipped.
                            indexerName = (outerControlVariableName.Parent as AssignmentExpressionSyntax)?.Right as IdentifierNameSyntax;

                            if (!SyntaxNodeUtils.AreNodesTheSameVariable(model, indexerName,
                                controlVariable, SyntaxNodeUtils.NodesComparrisonOptions.IgnoreVolatile, null, null, true) || indexerName == null)
                            {
                                continue;
                            }

                            checkExc2 = true;
                        }

                        var isSuspicious = false;

                        // Declarator pairs pass the inner declarator itself as the indexer, so
                        // Exceptions1and2 looks for arrays indexed by the inner variable;
                        // assignment pairs pass the identifier taken from the right-hand side.
                        if (node != null && outerControlVariableName is VariableDeclaratorSyntax && checkExc2)
                        {
                            isSuspicious = Exceptions1and2(model, node, (VariableDeclaratorSyntax)outerControlVariableName, controlVariable);
                        }
                        else if (node != null && checkExc2)
                        {
                            isSuspicious = Exceptions1and2(model, node, indexerName, controlVariable);
                        }


                        // The reported first node is the inner declarator when there is one,
                        // otherwise the right-hand identifier.
                        if (isSuspicious && outerControlVariableName is VariableDeclaratorSyntax)
                        {
                            operands.Add((outerControlVariableName, controlVariable));
                        }
                        else if (isSuspicious)
                        {
                            operands.Add((indexerName, controlVariable));
                        }
                    }
                }
            }
        }

        return operands;
    }


    /// <summary>
    /// Returns true when, anywhere in the given for statement (header and nested code included), an
    /// array indexed by indexerName is also indexed by outerControlVariable. Example: for (int
    /// i...) for (int j = i...) { a[j] ... a[i] }. Here a[j] puts a into usedArr, and the tuple (a,
    /// i) matches the outer i, so the pair is reported.
    /// </summary>
    private static bool Exceptions1and2(SemanticModelAdapter model, SyntaxNode innerForBody, SyntaxNode indexerName, SyntaxNode outerControlVariable)
    {
        var excp2 = new List<Tuple<SyntaxNode, SyntaxNode>>();

        var usedArr = new List<SyntaxNode>();

        // With no element access at all, no array can link the two variables.
        var arrayCreation = innerForBody.DescendantNodesAndSelf().Where(element => element.IsKind(SyntaxKind.ElementAccessExpression));

        if (arrayCreation.Count() == 0)
        {
            return false;
        }

        foreach (var arr in arrayCreation)
        {
            if (arr == null)
            {
                continue;
            }

            var elAc = arr as ElementAccessExpressionSyntax;
            var elIdNameSyntax = elAc?.Expression as IdentifierNameSyntax;

            // Only accesses whose target is a plain identifier, such as a[...], are examined;
            // this.a[...] or f()[...] are skipped.
            if (elIdNameSyntax != null && elAc?.ArgumentList?.Arguments.Count() != 0)
            {
                foreach (var index in elAc.ArgumentList.Arguments)
                {
                    if (index.Kind() == SyntaxKind.IdentifierName)
                    {
                        continue;
                    }

                    // Each argument that is an identifier or a simple member access becomes an
                    // (array, index) tuple in excp2, and AddToUsedList records the array when the
                    // index matches indexerName. Other index forms, such as i + 1, are ignored.
                    if (index.Expression.SkipParenthesize() is IdentifierNameSyntax elArIx)
                    {
                        var tuple = new Tuple<SyntaxNode, SyntaxNode>(elIdNameSyntax, elArIx);
                        AddToUsedList(model, elIdNameSyntax, elArIx, usedArr, indexerName);

                        if (!excp2.Contains(tuple))
                        {
                            excp2.Add(tuple);
                        }
                    }
                    else if (index.Expression.SkipParenthesize().Kind() == SyntaxKind.SimpleMemberAccessExpression)
                    {
                        var ex = index.Expression.SkipParenthesize();
                        var tuple = new Tuple<SyntaxNode, SyntaxNode>(elIdNameSyntax, ex);
                        if (!excp2.Contains(tuple))
                        {
                            excp2.Add(tuple);
                        }

                        AddToUsedList(model, elIdNameSyntax, index.Expression.SkipParenthesize(), usedArr, indexerName);
                    }
                }
            }
        }

        // No array indexed by indexerName means the pattern cannot occur in this loop.
        if (usedArr.Count == 0)
        {
            return false;
        }

        if (CheckTuple(model, excp2, usedArr, outerControlVariable))
        {
            return true;
        }

        return false;
    }


    /// <summary>
    /// Adds arr to usedArr when index is condArg itself, or is a member access whose Name is
    /// condArg, both compared with AreNodesTheSameVariable.
    /// </summary>
    private static void AddToUsedList(SemanticModelAdapter model, SyntaxNode arr, SyntaxNode index, List<SyntaxNode> usedArr, SyntaxNode condArg)
    {
        var tuple = new Tuple<SyntaxNode, SyntaxNode>(arr, index);

        if (tuple.Item2 is MemberAccessExpressionSyntax &&
        SyntaxNodeUtils.AreNodesTheSameVariable(model, condArg, ((MemberAccessExpressionSyntax)tuple.Item2).Name, SyntaxNodeUtils.NodesComparrisonOptions.IgnoreVolatile, null, null, true) && !usedArr.Contains(tuple.Item1))
        {
            usedArr.Add(tuple.Item1);
        }
        else if (SyntaxNodeUtils.AreNodesTheSameVariable(model, condArg, tuple.Item2, SyntaxNodeUtils.NodesComparrisonOptions.IgnoreVolatile, null, null, true) && !usedArr.Contains(tuple.Item1))
        {
            usedArr.Add(tuple.Item1);
        }
    }

    /// <summary>
    /// Returns true for the first tuple whose array is the same variable as some entry of usedArr
    /// and whose index is the same variable as outerControlVariable. A member-access index is
    /// compared as a whole here, not by its Name.
    /// </summary>
    private static bool CheckTuple(SemanticModelAdapter model, List<Tuple<SyntaxNode, SyntaxNode>> excp2, List<SyntaxNode> usedArr, SyntaxNode outerControlVariable)
    {
        foreach (var tuple in excp2)
        {

            var usExc = false;

            // usExc records whether this tuple's array was also indexed by the indexer variable.
            foreach (var arr in usedArr)
            {
                if (SyntaxNodeUtils.AreNodesTheSameVariable(model, tuple.Item1, arr,
                SyntaxNodeUtils.NodesComparrisonOptions.IgnoreVolatile, null, null, true))
                {
                    usExc = true;
                    break;
                }
            }

            if (SyntaxNodeUtils.AreNodesTheSameVariable(
                model,
                tuple.Item2,
                outerControlVariable,
                SyntaxNodeUtils.NodesComparrisonOptions.IgnoreVolatile,
                null,
                null,
                true)
                && usExc)
            {
                return true;
            }
        }
        return false;
    }
}
