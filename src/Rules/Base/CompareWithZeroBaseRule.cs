/*
 * Finds code where a variable is used as a divisor in one branch of an if/else while the other
 * branch compares the same variable with zero, and reports it through a caller-supplied callback.
 * AfterIfStatementCheckError takes the divided variables and the zero-compared variables from the
 * if's virtual values and its when-false virtual values, and isDivisionFirst decides which set
 * supplies which. Each pair is then filtered: comparisons in a for condition or incrementor are
 * dropped, and the branches must hold the nodes in the expected order. An error is appended only
 * when the divisor's range at the division site includes zero and both nodes denote the same
 * variable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.CommonTypes;
using BelraVex.ObmeRix.Core.VirtualValues;

namespace BelraVex.ObmeRix.Rules.Base;

public abstract class CompareWithZeroBaseRule
{
    /// <summary>
    /// Returns the annotation's own node when it lies in the same member body as node. Otherwise it
    /// returns the first invocation-origin annotation of the value found in that body, or null if
    /// there is none.
    /// </summary>
    protected SyntaxNode GetCorrectOriginNode(VariableAnnotation<UtilizationEventType> virtualAnn, SyntaxNode node, IVirtualValue virtualValue)
    {
        var currentFunction = node.GetContainingMemberBodyOrNull();
        var divisionFunction = virtualAnn.OriginatingNode.GetContainingMemberBodyOrNull();

        if (currentFunction == divisionFunction)
        {
            return virtualAnn.OriginatingNode;
        }

        return virtualValue.FindAnnotations(OriginType.Invocation).FirstOrDefault(x => x.OriginatingNode.GetContainingMemberBodyOrNull() == currentFunction)?.OriginatingNode;
    }

    /// <summary>
    /// True only when node lies in the condition or in an incrementor of an enclosing for
    /// statement; a null node, a node outside any member body, or a for without a condition gives
    /// false.
    /// </summary>
    protected bool IsNodeInForCondition(SyntaxNode node)
    {
        if (node is null)
        {
            return false;
        }

        var containingBody = node.GetContainingMemberBodyOrNull();
        if (containingBody is null)
        {
            return false;
        }

        //check if in For ConditionSyntax and between absence of a division and null checking
        if (node
                .FirstAncestorOrSelf(x => x is ForStatementSyntax, x => containingBody != x) is not ForStatementSyntax
            {
                Condition: { } condition,
                Incrementors: { } incrementors
            })
        {
            return false;
        }

        return condition.Contains(node) || incrementors.Any(x => x.Contains(node));
    }

    /// <summary>
    /// appendError receives the results, the case kind, an optional rule number (null here), the
    /// source positions and the two nodes; its bool result is ignored.
    /// </summary>
    internal void AfterIfStatementCheckError(AfterBlockVisitEventArgs e, bool isDivisionFirst, Func<
        AnalysisResults,
        AnalyzeInfo,//general case (single value) or zero in range
        int?,//3125 or 3150
        IEnumerable<SourceFilePosition>,
        SyntaxNode[],
        bool> appendError
    )
    {
        var model = e.Model;
        var ifStmt = (IfStatementSyntax)e.Node;
        var visitInfo = e.VisitInfo;
        var results = e.Results;

        // Only an if with a non-empty else can hold the division and the comparison in opposite
        // branches.
        if (ifStmt.Else is not { Statement: not null })
        {
            return;
        }

        if (visitInfo is not IfVisitInfo info)
        {
            return;
        }

        IEnumerable<IntegerVariable> symDivs;
        IEnumerable<IntegerVariable> symLiteral;
        // With isDivisionFirst, divisions come from info.VirtualValues and zero comparisons from
        // the when-false values; otherwise the two sources are swapped.
        if (isDivisionFirst)
        {
            symDivs = info.VirtualValues.IntegerVariables.
                Where(x => x.Value.ContainsAnnotation(UtilizationEventType.Division));

            symLiteral = info.WhenFalseVirtualValues.IntegerVariables.
                Where(x => x.Value.ContainsAnnotation(UtilizationEventType.ComparedToZero));
        }
        else
        {
            symDivs = info.WhenFalseVirtualValues.IntegerVariables
                .Where(x => x.Value.ContainsAnnotation(UtilizationEventType.Division));

            symLiteral = info.VirtualValues.IntegerVariables
                .Where(x => x.Value.ContainsAnnotation(UtilizationEventType.ComparedToZero));
        }

        foreach (var trueSymDiv in symDivs.Where(x => x != null))
        {
            foreach (var falseLiteral in symLiteral.Where(x => x != null))
            {
                var nodeLiteral = falseLiteral.Value.FindAnnotation(UtilizationEventType.ComparedToZero)?.OriginatingNode;
                if (trueSymDiv.Value.FindAnnotation(UtilizationEventType.Division) is not { } dividendAnnotation)
                {
                    continue;
                }

                var nodeDivision = GetCorrectOriginNode(dividendAnnotation, ifStmt, trueSymDiv.Value);

                if (IsNodeInForCondition(nodeLiteral))
                {
                    continue;
                }

                if (isDivisionFirst)
                {
                    // The division must sit in the then-branch and the comparison in the
                    // else-branch.
                    if (!(ifStmt.Statement.Contains(nodeDivision) && ifStmt.Else.Contains(nodeLiteral)))
                    {
                        continue;
                    }

                    // Skips the pair when the value at the division site carries an invocation,
                    // explicit or throw contract whose expression lies inside the else-branch.
                    if ((dividendAnnotation.ValueAtSite.ContractType is ContractType.Invocation or ContractType.Explicit
                             or ContractType.Throw)
                        && ((IfStatementSyntax)info.Node).Else?.Contains(dividendAnnotation.ValueAtSite.ContractExpression) ==
                        true)
                    {
                        continue;
                    }
                }
                else
                {
                    // Mirror order: the division is in the else-branch and the comparison in the
                    // then-branch.
                    if (!(ifStmt.Else.Contains(nodeDivision) && ifStmt.Statement.Contains(nodeLiteral)))
                    {
                        continue;
                    }
                }

                // For example, a divisor whose range at the division site is -5..5 passes the zero
                // check, while one limited to 1..10 is never reported.
                if (dividendAnnotation.ValueAtSite is IntegerVirtualValue ivv && ivv.IsInRange(BigInteger.Zero) &&
                    SyntaxNodeUtils.AreNodesTheSameVariable(model, nodeDivision, nodeLiteral,
                        options: SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways))
                {
                    var rawError = AnalysisResults.GetPositionsOfNodes(nodeDivision, nodeLiteral, dividendAnnotation.Site);
                    // A single-value divisor is reported as the general case; otherwise zero is
                    // just one value in its range.
                    appendError(
                        results,
                        trueSymDiv.Value.IsSingleValue ? AnalyzeInfo.GeneralCase : AnalyzeInfo.ZeroInRangeCase,
                        null,
                        rawError,
                        new[] { nodeDivision, nodeLiteral });
                }
            }
        }
    }
}
