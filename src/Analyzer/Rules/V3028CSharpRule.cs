/*
 * Reports a for loop whose loop variable starts from a non-constant expression that the loop
 * condition then compares the same variable against, provided no initializer or incrementor
 * changes that expression. VisitForStatement first gathers every expression changed by
 * initializers and incrementors. It then pairs the loop variables with their start values
 * (CollectInitializers) and the two sides of each comparison with each other
 * (CollectConditionValues). It reports once when an initializer pair matches a condition pair and
 * the compared value is not among the changed expressions.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using EvbenorReportsLibrary.AnalyzerReport.Enums;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
    public class V3028CSharpRule : ISingleErrorCodeRule, IVisitForStatementRule
    {
        public const string errorCode = "V3028";
        private const uint defaultLevel = 1U;

        public AnalyzerType AnalyzerType => AnalyzerType.CSharp;
        public string ErrorCode => errorCode;
        public uint Level => defaultLevel;
        public uint CWEId => 691;

        /// <summary>
        /// For example, `for (int i = n; i &lt; n; i++)` is reported because the pair (i, n) occurs
        /// in both lists and only i is changed.
        /// </summary>
        public void VisitForStatement(SemanticModelAdapter model, VisitInfo visitInfo, ForStatementSyntax node, AnalysisResults results)
        {
            var changedVariables = new List<ExpressionSyntax>();

            foreach (var initalizer in node.Initializers)
            {
                // The last two flags passed to the collector are the same for initializers and
                // incrementors, so both are searched alike.
                changedVariables.AddRange(ChangedVariablesCollector.Collect(model, initalizer, true, true));
            }
            foreach (var incrementor in node.Incrementors)
            {
                changedVariables.AddRange(ChangedVariablesCollector.Collect(model, incrementor, true, true));
            }

            var nodesWithInit = CollectInitializers(model, node);
            var nodesInCondition = CollectConditionValues(model, node);

            foreach (var varWithInit in nodesWithInit)
            {
                foreach (var conditionPair in nodesInCondition)
                {
                    // Both sides are compared by value, so the variable must match the condition
                    // operand and the start value must match the other operand.
                    if (SyntaxNodeUtils.CheckNodesSimilarity(model, varWithInit.Item1, conditionPair.Item1, SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways)
                        && SyntaxNodeUtils.CompareExpressions(model, varWithInit.Item2, conditionPair.Item2, SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways)
                        )
                    {
                        bool isChanged = false;
                        foreach (var changedVariable in changedVariables)
                        {
                            // The loop keeps going after a match; the flag only needs to become
                            // true once.
                            if (SyntaxNodeUtils.CheckNodesSimilarity(model, changedVariable, conditionPair.Item2, SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways))
                            {
                                isChanged = true;
                            }
                        }
                        if (isChanged == false)
                        {
                            results.AppendError(this, node, AnalyzerResources.V3028Message, "");
                            // Returning here keeps it to at most one report per loop, even if
                            // several pairs match.
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Constant start values are skipped, so `i = 0` never produces a pair and cannot trigger a
        /// report.
        /// </summary>
        private List<Tuple<SyntaxNode, ExpressionSyntax>> CollectInitializers(SemanticModelAdapter model, ForStatementSyntax node)
        {
            var preResult = new List<Tuple<SyntaxNode, ExpressionSyntax>>(4);
            foreach (var initNode in node.Initializers)
            {
                // Only the first assignment found inside each initializer expression is
                // considered.
                var assignExpr = initNode.DescendantNodesAndSelf()
                    .OfType<AssignmentExpressionSyntax>()
                    .FirstOrDefault();
                if (assignExpr != null && model.GetConstantValue(assignExpr.Right).HasValue == false)
                {
                    preResult.Add(Tuple.Create<SyntaxNode, ExpressionSyntax>(assignExpr.Left, assignExpr.Right));
                }
            }

            // Declarations such as `int i = n, j = m` are held here, not in Initializers, so both
            // forms are gathered.
            if (node.Declaration != null)
            {
                foreach (var variable in node.Declaration.Variables)
                {
                    if (variable.Initializer != null)
                    {
                        if (model.GetConstantValue(variable.Initializer.Value).HasValue == false)
                        {
                            // The declarator itself, not a name, is stored as the variable side of
                            // the pair.
                            preResult.Add(Tuple.Create<SyntaxNode, ExpressionSyntax>(variable, variable.Initializer.Value));
                        }
                    }
                }
            }

            return preResult;
        }

        /// <summary>
        /// Returns two pairs for each relational or not-equal comparison, in both orders, so `i
        /// &lt; n` and `n &gt; i` match the same initializer.
        /// </summary>
        private List<Tuple<SyntaxNode, ExpressionSyntax>> CollectConditionValues(SemanticModelAdapter model, ForStatementSyntax node)
        {
            var preResult = new List<Tuple<SyntaxNode, ExpressionSyntax>>(16);
            // A loop with no condition, such as `for (;;)`, yields an empty list, so nothing is
            // reported.
            if (node.Condition == null)
            {
                return preResult;
            }
            // Equality (`==`) is not in the filter, so `i == n` produces no pairs.
            var nodesInCondition =
                // filter <=, >=, <, >, !=
                node.Condition
                    .DescendantNodesAndSelf()
                    .OfType<BinaryExpressionSyntax>()
                    .Where(binary => binary.Kind() == SyntaxKind.LessThanExpression ||
                                     binary.Kind() == SyntaxKind.LessThanOrEqualExpression ||
                                     binary.Kind() == SyntaxKind.GreaterThanExpression ||
                                     binary.Kind() == SyntaxKind.GreaterThanOrEqualExpression ||
                                     binary.Kind() == SyntaxKind.NotEqualsExpression);

            foreach (var binaryExpression in nodesInCondition)
            {
                preResult.Add(Tuple.Create<SyntaxNode, ExpressionSyntax>(binaryExpression.Left, binaryExpression.Right));
                preResult.Add(Tuple.Create<SyntaxNode, ExpressionSyntax>(binaryExpression.Right, binaryExpression.Left));
            }
            return preResult;
        }
    }
}
