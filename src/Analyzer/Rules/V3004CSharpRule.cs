/*
 * Flags an if statement whose then-branch and else-branch are found equal, checking each if
 * statement as it is visited. VisitIfStatement resets the shared level field and then calls
 * ApplyRuleV3004. That method returns early in several cases: there is no else, both branches are
 * terminal, the bodies differ, the statement holds #if/#endif directives, or it sits deeper inside
 * an else-if chain. The recursive BodiesAreEqual does the body comparison. On a match the level
 * may be lowered, and the error is appended with both the if node and its else clause.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using EvbenorReportsLibrary.AnalyzerReport.Enums;
using System.Collections.Generic;
using System.Linq;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
    public class V3004CSharpRule : ISingleErrorCodeRule, IVisitIfStatementRule
    {
        public const string errorCode = "V3004";

        private const uint defaultLevel = 1;

        public AnalyzerType AnalyzerType => AnalyzerType.CSharp;
        public string ErrorCode => errorCode;
        public uint Level => level;
        public uint CWEId => 691;

        /// <summary>
        /// Per-instance state that ApplyRuleV3004 may change, so Level read after a report gives
        /// the value set while checking the most recent node.
        /// </summary>
        private uint level = V3004CSharpRule.defaultLevel;

        public void VisitIfStatement(SemanticModelAdapter model, VisitInfo visitInfo, IfStatementSyntax node, AnalysisResults results)
        {
            // The reset is required because an earlier node may have left level at 3 or decreased
            // it.
            level = defaultLevel;
            if (ApplyRuleV3004(node, model))
            {
                // Else cannot be null here, because ApplyRuleV3004 returns true only after passing
                // its null check.
                results.AppendError(this, new List<SyntaxNode> { node, node.Else! }, AnalyzerResources.V3004Message);
            }
        }

        private bool ApplyRuleV3004(IfStatementSyntax node, SemanticModelAdapter model)
        {
            if (node.Else == null)
            {
                return false;
            }

            var ifBody = node.Statement;
            var elseBody = node.Else.Statement;
            if (ifBody.IsTerminal() && elseBody.IsTerminal())
            {
                return false;
            }

            var equalityOptions =
                SyntaxNodeUtils.NodesComparrisonOptions.CompareStructPrefixOperation |
                SyntaxNodeUtils.NodesComparrisonOptions.CompareStructPostfixOperation |
                SyntaxNodeUtils.NodesComparrisonOptions.CompareStructAssignment |
                SyntaxNodeUtils.NodesComparrisonOptions.IgnoreMethodOwner |
                SyntaxNodeUtils.NodesComparrisonOptions.IgnoreVolatile |
                SyntaxNodeUtils.NodesComparrisonOptions.CompareStructConditionalAccessAndMemberAccess;
            if (!BodiesAreEqual(model, ifBody, elseBody, equalityOptions))
            {
                return false;
            }
            
            if (node.DescendantTrivia().Any((tr) => tr.IsKind(SyntaxKind.IfDirectiveTrivia) || tr.IsKind(SyntaxKind.EndIfDirectiveTrivia)))
            {
                return false; // error, but there is a lot of branching inside and the probability of FP > FN, so...
            }

            // Matches the final link of an else-if chain, where this if is the body of an else
            // clause and its own else is a plain body. If the parent if is also inside an else
            // clause, nothing is reported; a two-link chain is reported at level 3.
            if (elseBody is not IfStatementSyntax && node.Parent is ElseClauseSyntax && node.Parent.Parent is IfStatementSyntax parentLast)
            {
                if (parentLast.Parent is ElseClauseSyntax)
                {
                    return false;
                } else
                {
                    level = 3;
                }
                // warning, but this indicates the formation of if-else chains,
                // which can impair code readability, so the level is lowered
            }
            // Comments are counted per branch, so a count of 1 against 0 lowers the level through
            // DecreaseWarningLevel while still reporting.
            var ifBodyComments = ifBody.DescendantTrivia().Count(t => t.Kind() is SyntaxKind.SingleLineCommentTrivia or SyntaxKind.MultiLineCommentTrivia);
            var elseBodyComments = elseBody.DescendantTrivia().Count(t => t.Kind() is SyntaxKind.SingleLineCommentTrivia or SyntaxKind.MultiLineCommentTrivia);
            if (ifBodyComments != elseBodyComments)
            {
                SyntaxNodeUtils.DecreaseWarningLevel(ref level);
            }

            return true;
        }

        private bool BodiesAreEqual(SemanticModelAdapter model, SyntaxNode body1, SyntaxNode body2,
            SyntaxNodeUtils.NodesComparrisonOptions options)
        {
            // AreEquivalent tests whole subtrees first. If that fails, only a pair of expressions
            // gets a second check through CompareExpressions with the option flags; any other pair
            // counts as unequal.
            if (!SyntaxFactory.AreEquivalent(body1, body2))
            {
                if (body1 is ExpressionSyntax exprBody1 && body2 is ExpressionSyntax exprBody2)
                {
                    if (!SyntaxNodeUtils.CompareExpressions(model, exprBody1, exprBody2, options))
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }

            // Even after the parent pair passes, the children are compared pairwise by recursion,
            // and Zip stops at the shorter child list.
            foreach (var (ifBodyNode, elseBodyNode) in body1.ChildNodes().Zip(body2.ChildNodes()))
            {
                if (!BodiesAreEqual(model, ifBodyNode, elseBodyNode, options))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
