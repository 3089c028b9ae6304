/*
 * Reports two sibling if statements, both without an else and standing directly one after the
 * other, whose conditions are equal by value. ApplyRuleV3029 finds the next such if after the
 * visited one, then rejects the pair on any sign that the first body could change what the second
 * condition reads. Those signs are: a non-immutable call in the condition, a jump statement, more
 * than four comment lines or an #endif/#endregion before the second if, a literal true/false
 * condition, or a use of a condition variable between the two ifs. When the condition reads
 * fields, properties or reference types, every call in the first body must also be immutable.
 * Results it cannot decide lower the warning level instead of suppressing the report.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.CodeAnalysis;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.Analyzer.Core;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.CSharp;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using EvbenorReportsLibrary.AnalyzerReport.Enums;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
    public class V3029CSharpRule : ISingleErrorCodeRule,
        IVisitIfStatementRule
    {
        public AnalyzerType AnalyzerType => AnalyzerType.CSharp;
        public string ErrorCode => errorCode;
        public uint Level => defaultLevel;
        public uint CWEId => 0;

        public const string errorCode = "V3029";

        /// <summary>
        /// This field is mutable, and DecreaseWarningLevel can lower it. Level reads it, and
        /// VisitIfStatement restores it after each check so later reports are not affected.
        /// </summary>
        private uint defaultLevel = 2;

        /// <summary>
        /// The report carries both condition line numbers, and the level used for it may have been
        /// lowered during ApplyRuleV3029.
        /// </summary>
        public void VisitIfStatement(
            SemanticModelAdapter model,
            VisitInfo visitInfo,
            IfStatementSyntax node,
            AnalysisResults results)
        {
            int firstLine = 0;
            int secondLine = 0;
            var savedLevel = defaultLevel;
            if (ApplyRuleV3029(model, node, ref firstLine, ref secondLine))
            {
                results.AppendError(this, new List<int> { firstLine, secondLine }, AnalyzerResources.V3029Message, string.Format(AnalyzerResources.V3029VerboseMessage, firstLine, secondLine));
            }
            defaultLevel = savedLevel;
        }

        private bool ApplyRuleV3029(SemanticModelAdapter model, IfStatementSyntax node, ref int firstLine, ref int secondLine)
        {
            // Siblings come from the parent's children, so only ifs in the same block or statement
            // list are compared.
            var tupleArray = GetIfsWithoutElse(node.Parent.ChildNodes());
            if (tupleArray.Length < 2)
            {
                return false;
            }

            // If the visited if has an else, it is absent from the array, the tuple is null and
            // the loop never runs.
            var thisNodeTuple = tupleArray.FirstOrDefault(x => x.Item2 == node);

            for (int i = 0; (thisNodeTuple is not null) && i < tupleArray.Length - 1; i++)
            {
                // Item1 is the position among the parent's children, so this holds only when entry
                // i is the visited if and the next else-less if sits at the very next position.
                // Positions 3 and 4 pass; 3 and 5, with any node between, do not.
                if (thisNodeTuple.Item1 == tupleArray[i].Item1 && thisNodeTuple.Item1 == tupleArray[i + 1].Item1 - 1)
                {
                    var nextNodeTuple = tupleArray[i + 1];
                    if (SyntaxNodeUtils.CompareExpressions(model, thisNodeTuple.Item2.Condition, nextNodeTuple.Item2.Condition, SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways))
                    {
                        var checkImmutable = false;
                        var methodsToCheck = thisNodeTuple.Item2.Condition.DescendantNodesAndSelf().OfType<InvocationExpressionSyntax>().ToList();

                        for (int q = 0; q < methodsToCheck.Count; q++)
                        {
                            // A result of null counts like false here: an undecided call in the
                            // condition also rejects the pair.
                            if (SyntaxNodeUtils.IsImmutableStateMethod(model, methodsToCheck[q]) != true)
                            {
                                return false;
                            }
                        }

                        // Only the first body is scanned, since a jump there could skip or change
                        // how the second if is reached.
                        if (HaveJumpControlFlowStatements(thisNodeTuple.Item2.Statement.DescendantNodesAndSelf()))
                        {
                            return false;
                        }

                        var countOfComments = 0;
                        foreach (var trivia in nextNodeTuple.Item2.IfKeyword.GetAllTrivia().ToList())
                        {
                            if (trivia.IsKind(SyntaxKind.SingleLineCommentTrivia) || trivia.IsKind(SyntaxKind.MultiLineCommentTrivia))
                            {
                                var comment = trivia.SyntaxTree.GetLineSpan(trivia.Span).Span;
                                countOfComments = countOfComments + (comment.End.Line - comment.Start.Line + 1);
                            }
                            else if (trivia.IsKind(SyntaxKind.EndIfDirectiveTrivia))
                            {
                                return false;
                            }
                            else if (trivia.IsKind(SyntaxKind.EndRegionDirectiveTrivia))
                            {
                                return false;
                            }
                        }

                        // For example, two single-line comments plus a three-line block make 5, so
                        // the pair is not reported.
                        if (countOfComments > 4)
                        {
                            return false;
                        }

                        // Parentheses are removed first, so `if ((true))` is also treated as a
                        // literal condition.
                        var check = thisNodeTuple.Item2.Condition.SkipParenthesize();
                        if (check != null)
                        {
                            if (check.IsKind(SyntaxKind.TrueLiteralExpression) || check.IsKind(SyntaxKind.FalseLiteralExpression))
                            {
                                return false;
                            }
                        }

                        var verifyNodesFirst = GetVerifyNodes(thisNodeTuple.Item2.Condition);
                        var verifyNodesSecond = GetVerifyNodes(nextNodeTuple.Item2.Condition);

                        verifyNodesFirst = verifyNodesFirst.Distinct().ToList();
                        verifyNodesSecond = verifyNodesSecond.Distinct().ToList();

                        // Each name in the first condition is paired with the first matching
                        // variable in the second condition, or null if there is none. The pair is
                        // rejected when the usage check between them fails.
                        foreach (var verifyNode in verifyNodesFirst)
                        {
                            if (!SyntaxNodeUtils.AnalyzeUsageBetweenWithInfoDeclaration(model, verifyNode, verifyNodesSecond.Where(x =>
                                SyntaxNodeUtils.AreNodesTheSameVariable(model, x, verifyNode, SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways)).FirstOrDefault()))
                            {
                                return false;
                            }
                        }

                        var invocations = thisNodeTuple.Item2.Statement.DescendantNodesAndSelf().OfType<InvocationExpressionSyntax>().ToList();

                        // True means the condition reads a field, property or reference-typed
                        // value that a call in the body could change. Null means some node could
                        // not be resolved.
                        var checkField = HaveFiedsOrRefInList(model, verifyNodesFirst);
                        // Body calls are checked only when checkField is true: a false result
                        // rejects the pair, and a null result only marks it uncertain.
                        for (int k = 0; (checkField == true) && k < invocations.Count; k++)
                        {
                            var check1 = SyntaxNodeUtils.IsImmutableStateMethod(model, invocations[k]);
                            if (check1 is false)
                            {
                                return false;
                            }
                            if (check1 is null)
                            {
                                checkImmutable = true;
                            }
                        }

                        if (checkField == null)
                        {
                            checkImmutable = true;
                        }
                        if (checkImmutable)
                        {
                            // Uncertainty does not cancel the report; it is issued at a lowered
                            // level instead.
                            SyntaxNodeUtils.DecreaseWarningLevel(ref defaultLevel);
                        }

                        firstLine = thisNodeTuple.Item2.Condition.GetLineNumber();
                        secondLine = nextNodeTuple.Item2.Condition.GetLineNumber();
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Collects the nodes a condition depends on, one per simple name. Names in a member-access
        /// chain are raised to the outermost access: `a.b.c` yields the whole access, and `a.b.M()`
        /// yields the invocation. Every name in a chain adds the same outer node, which the
        /// Distinct calls in ApplyRuleV3029 then collapse.
        /// </summary>
        private List<SyntaxNode> GetVerifyNodes(ExpressionSyntax expression)
        {
            var verifyNodes = new List<SyntaxNode>();
            if (expression == null)
            {
                return verifyNodes;
            }

            var nodesInCondition = expression.DescendantNodesAndSelf().OfType<SimpleNameSyntax>();

            foreach (var nameSyntax in nodesInCondition)
            {
                if (nameSyntax.Parent == null)
                {
                    verifyNodes.Add(nameSyntax);
                }
                else if (nameSyntax.Parent.IsKind(SyntaxKind.SimpleMemberAccessExpression))
                {
                    SyntaxNode node = nameSyntax;

                    var parent = nameSyntax.Parent;
                    // Climbs while the parent is still a member access, so `node` ends at the
                    // longest chain.
                    while (parent is not null && parent.IsKind(SyntaxKind.SimpleMemberAccessExpression))
                    {
                        node = parent;
                        parent = node.Parent;
                    }

                    if (parent is not null && parent.IsKind(SyntaxKind.InvocationExpression))
                    {
                        verifyNodes.Add(node.Parent);
                    }
                    else
                    {
                        verifyNodes.Add(node);
                    }
                }
                else
                {
                    verifyNodes.Add(nameSyntax);
                }
            }
            return verifyNodes;
        }

        /// <summary>
        /// Returns true as soon as one node resolves to a field, a property or a value of reference
        /// type. Otherwise it returns null if any node lacked a symbol or type, and false if every
        /// node resolved to something else. One local int gives false; one unresolved name with no
        /// field gives null.
        /// </summary>
        private bool? HaveFiedsOrRefInList(SemanticModelAdapter model, List<SyntaxNode> nodeList)
        {
            var haveExceptionNodeInList = false;
            for (int q = 0; q < nodeList.Count; q++)
            {
                var verifyNode = nodeList[q].GetLowestDescendantByAccess();
                var symbol = model.GetSymbol(verifyNode);
                var nodeTypeSymbol = model.GetTypeSymbol(verifyNode);

                if (symbol == null)
                {
                    haveExceptionNodeInList = true;
                    continue;
                }
                if (symbol.Kind == SymbolKind.Field)
                {
                    return true;
                }
                if (symbol.Kind == SymbolKind.Property)
                {
                    return true;
                }
                // Fields and properties are tested before the type, so they return true even when
                // no type symbol is found.
                if (nodeTypeSymbol == null)
                {
                    haveExceptionNodeInList = true;
                    continue;
                }
                if (nodeTypeSymbol.IsReferenceType)
                {
                    return true;
                }
            }
            return haveExceptionNodeInList ? null : false;
        }

        /// <summary>
        /// Positions are taken over all child nodes before filtering, so a non-if node between two
        /// ifs leaves a gap in the indices that the adjacency test relies on.
        /// </summary>
        private static Tuple<int, IfStatementSyntax>[] GetIfsWithoutElse(IEnumerable<SyntaxNode> sourceNodes)
        {
            var tupleTwoIfs =
                sourceNodes
#pragma warning disable IDE0078
                                   .Select((nodeValue, nodeIndex) => Tuple.Create(nodeIndex, nodeValue))
                                   .Select(
                                        nodeTuple => new
                                        {
                                            nodeTuple,
                                            ifStatementSyntax = nodeTuple.Item2 as IfStatementSyntax
                                        })
                                   .Where(a => a.ifStatementSyntax != null && a.ifStatementSyntax.Else is null)
#pragma warning restore IDE0078
                                   .Select(a => Tuple.Create(a.nodeTuple.Item1, a.ifStatementSyntax))
                                   .ToArray();
            return tupleTwoIfs;
        }

        private static bool HaveJumpControlFlowStatements(IEnumerable<SyntaxNode> rangeSiblingNodes)   // Goto, Break, Continue, Throw, Yield any element in list 
        {
            // A break inside an enclosing switch is not counted, because it leaves only the
            // switch.
            return rangeSiblingNodes
                            .Any(rsn => rsn is
                                GotoStatementSyntax ||
                                (rsn is BreakStatementSyntax breakStatement && breakStatement.UpToKind(SyntaxKind.SwitchStatement) == null) ||
                                rsn is ContinueStatementSyntax ||
                                rsn is ThrowStatementSyntax ||
                                rsn is YieldStatementSyntax);
        }
    }
}
