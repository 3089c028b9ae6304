/*
 * Reports a statement that follows a braceless if, loop or else body on the next line at the same
 * indentation as that body, so it looks controlled by the construct but is not. Each visitor
 * passes the controlled statement and an anchor node to ApplyRuleV3043: the loop or if itself, or
 * the owning if for an else clause. ApplyRuleV3043 filters out blocks, jump bodies, long bodies,
 * preprocessor directives and trailing returns, then compares line numbers and indentation.
 * GetNextNode finds the statement that follows the anchor, and CheckAndCollectLeadingTrivias
 * extracts the whitespace before a node on its own line.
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
using EvbenorReportsLibrary.AnalyzerReport.Enums;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
    /// <summary>
    ///     Diagnostic message structure:
    ///     - Short error name: Suspicious indentation.
    ///     - V3043 {Level} {CWE} {LevelCategory} {FullLevel} Potentially the code is being ignored. Compare the
    ///     statement indentation levels.{DocMessage}
    /// </summary>
    [ExportClass]
    public sealed class V3043CSharpRule : ISingleErrorCodeRule, IVisitIfStatementRule, IVisitForStatementRule,
                                          IVisitWhileStatementRule, IVisitForEachStatementRule, IVisitElseClauseRule,
                                          IVisitForEachVariableStatementRule
    {
        public AnalyzerType AnalyzerType => AnalyzerType.CSharp;
        public string       ErrorCode    => "V3043";

        /// <summary>
        /// Base warning level that ApplyRuleV3043 copies into its level output before any decrease.
        /// </summary>
        public uint Level => 1;

        public uint CWEId => 483;

        public void VisitElseClause(SemanticModelAdapter model, VisitInfo visitInfo, ElseClauseSyntax node,
                                    AnalysisResults results)
        {
            int  result;
            uint level;

            // The owning if statement is the anchor, so the else body is measured against the if's
            // indentation and the follower is the statement after the whole if/else.
            bool isRuleApplicable = ApplyRuleV3043(node.Statement, node.Parent, out result, out level);

            if (isRuleApplicable)
            {
                // Only else-clause warnings pass through this extra DecreaseWarningLevel call; the
                // loop and if visitors report the level ApplyRuleV3043 returns.
                SyntaxNodeUtils.DecreaseWarningLevel(ref level);

                results.AppendError(this, new List<int> {result}, AnalyzerResources.V3043Message, "", level);
            }
        }

        public void VisitForEachStatement(SemanticModelAdapter model, VisitInfo visitInfo, ForEachStatementSyntax node,
                                          AnalysisResults results)
        {
            int  result;
            uint level;

            // The loop node itself is the anchor whose line and indentation are compared with its
            // body and follower.
            bool isRuleApplicable = ApplyRuleV3043(node.Statement, node, out result, out level);

            if (isRuleApplicable)
            {
                results.AppendError(this, new List<int> {result}, AnalyzerResources.V3043Message, "", level);
            }
        }

        public void VisitForEachVariableStatement(SemanticModelAdapter model, VisitInfo visitInfo,
                                                  ForEachVariableStatementSyntax node, AnalysisResults results)
        {
            int  result;
            uint level;

            bool isRuleApplicable = ApplyRuleV3043(node.Statement, node, out result, out level);

            if (isRuleApplicable)
            {
                results.AppendError(this, new List<int> {result}, AnalyzerResources.V3043Message, "", level);
            }
        }

        public void VisitForStatement(SemanticModelAdapter model, VisitInfo visitInfo, ForStatementSyntax node,
                                      AnalysisResults results)
        {
            int  result;
            uint level;

            bool isRuleApplicable = ApplyRuleV3043(node.Statement, node, out result, out level);

            if (isRuleApplicable)
            {
                results.AppendError(this, new List<int> {result}, AnalyzerResources.V3043Message, "", level);
            }
        }

        public void VisitIfStatement(SemanticModelAdapter model, VisitInfo visitInfo, IfStatementSyntax node,
                                     AnalysisResults results)
        {
            // With an else present, the then-branch is followed by the else keyword rather than a
            // statement; the else body is checked through VisitElseClause instead.
            if (node.Else != null)
            {
                return;
            }

            int  result;
            uint level;

            bool isRuleApplicable = ApplyRuleV3043(node.Statement, node, out result, out level);

            if (isRuleApplicable)
            {
                results.AppendError(this, new List<int> {result}, AnalyzerResources.V3043Message, "", level);
            }
        }

        public void VisitWhileStatement(SemanticModelAdapter model, VisitInfo visitInfo, WhileStatementSyntax node,
                                        AnalysisResults results)
        {
            int  result;
            uint level;

            bool isRuleApplicable = ApplyRuleV3043(node.Statement, node, out result, out level);

            if (isRuleApplicable)
            {
                results.AppendError(this, new List<int> {result}, AnalyzerResources.V3043Message, "", level);
            }
        }

        /// <summary>
        /// Returns true when the follower of condition either starts on the line where the body
        /// ends, or starts on the next line at the body's indentation, which must be deeper than
        /// the anchor's. On true, lineNumber is the follower's line; level may be lowered for a
        /// throw body.
        /// </summary>
        private bool ApplyRuleV3043(StatementSyntax statement, SyntaxNode condition, out int lineNumber, out uint level)
        {
            level      = Level;
            lineNumber = -1;

            // Braced bodies have explicit extent, and return, continue and break bodies are not
            // examined.
            if (statement is BlockSyntax || statement is ReturnStatementSyntax ||
                statement is ContinueStatementSyntax || statement is BreakStatementSyntax)
            {
                return false;
            }

            int startLine = statement.GetLineNumber();
            int endLine   = statement.GetEndingLineNumber();

            if (endLine - startLine + 1 > 5)
            {
                return false;
            }

            // Without a statement after the anchor in its enclosing block or switch section, or
            // when that statement is a lone ';', there is nothing to compare.
            SyntaxNode nextNode = GetNextNode(condition);

            if (nextNode is null || nextNode is EmptyStatementSyntax)
            {
                return false;
            }

            // #if or #endif inside the body or the follower makes the visible layout depend on
            // conditional compilation, so the rule gives up.
            if (statement.DescendantTrivia().Any(t =>
                                                 t.IsKind(SyntaxKind.IfDirectiveTrivia) ||
                                                 t.IsKind(SyntaxKind.EndIfDirectiveTrivia)))
            {
                return false;
            }

            if (nextNode.DescendantTrivia().Any(t =>
                                                t.IsKind(SyntaxKind.IfDirectiveTrivia) ||
                                                t.IsKind(SyntaxKind.EndIfDirectiveTrivia)))
            {
                return false;
            }

            // A goto body is reported only when the follower is also a goto.
            if (statement is GotoStatementSyntax && !(nextNode is GotoStatementSyntax))
            {
                return false;
            }

            // A return that is the last statement of a method, operator, constructor, destructor,
            // lambda or anonymous method body is not reported; GetNextNode returning null means
            // nothing follows that return.
            if (nextNode is ReturnStatementSyntax && GetNextNode(nextNode) == null && nextNode.Parent is BlockSyntax)
            {
                SyntaxNode grandParentOfReturnStatement = nextNode.Parent.Parent;

                if (grandParentOfReturnStatement is ParenthesizedLambdaExpressionSyntax ||
                    grandParentOfReturnStatement is AnonymousMethodExpressionSyntax ||
                    grandParentOfReturnStatement is MethodDeclarationSyntax ||
                    grandParentOfReturnStatement is OperatorDeclarationSyntax ||
                    grandParentOfReturnStatement is ConstructorDeclarationSyntax ||
                    grandParentOfReturnStatement is DestructorDeclarationSyntax)
                {
                    return false;
                }
            }

            int conditionLineNumber = condition.GetLineNumber();
            int nextNodeLineNumber  = nextNode.GetLineNumber();

            // A throw body still goes through every check below, but with a lowered level.
            if (statement is ThrowStatementSyntax)
            {
                SyntaxNodeUtils.DecreaseWarningLevel(ref level);
            }

            if (conditionLineNumber == startLine && conditionLineNumber == nextNodeLineNumber)
            {
                return false;
            }

            if (endLine == nextNodeLineNumber)
            {
                lineNumber = nextNodeLineNumber;
                return true;
            }

            // Otherwise the follower must start exactly one line after the body ends; a blank line
            // between them suppresses the warning.
            if (endLine != nextNodeLineNumber - 1)
            {
                return false;
            }

            if (!CheckAndCollectLeadingTrivias(condition, out string conditionLeadingString, true))
            {
                return false;
            }

            if (!CheckAndCollectLeadingTrivias(statement, out string statementLeadingString))
            {
                return false;
            }

            if (!CheckAndCollectLeadingTrivias(nextNode, out string nextNodeLeadingString))
            {
                return false;
            }

            // Tabs and spaces can't be compared by length, so any tab together with any space
            // among the three indents aborts, e.g. an anchor indented with "\t" and a body
            // indented with four spaces.
            bool conditionWhitespacesContainsTab   = conditionLeadingString.Contains('\t');
            bool conditionWhitespacesContainsSpace = conditionLeadingString.Contains(' ');

            bool statementWhitespacesContainsTab   = statementLeadingString.Contains('\t');
            bool statementWhitespacesContainsSpace = statementLeadingString.Contains(' ');

            bool nextNodeWhitespacesContainsTab   = nextNodeLeadingString.Contains('\t');
            bool nextNodeWhitespacesContainsSpace = nextNodeLeadingString.Contains(' ');

            if ((conditionWhitespacesContainsTab && conditionWhitespacesContainsSpace) ||
                (conditionWhitespacesContainsTab && statementWhitespacesContainsSpace) ||
                (conditionWhitespacesContainsTab && nextNodeWhitespacesContainsSpace) ||

                (statementWhitespacesContainsTab && conditionWhitespacesContainsSpace) ||
                (statementWhitespacesContainsTab && statementWhitespacesContainsSpace) ||
                (statementWhitespacesContainsTab && nextNodeWhitespacesContainsSpace) ||

                (nextNodeWhitespacesContainsTab && conditionWhitespacesContainsSpace) ||
                (nextNodeWhitespacesContainsTab && statementWhitespacesContainsSpace) ||
                (nextNodeWhitespacesContainsTab && nextNodeWhitespacesContainsSpace))
            {
                return false;
            }

            // Lengths are in characters: anchor 4, body 8, follower 8 passes; a follower at 4
            // fails because 4 >= 4.
            if (conditionLeadingString.Length >= statementLeadingString.Length ||
                conditionLeadingString.Length >= nextNodeLeadingString.Length)
            {
                return false;
            }

            // Equal depth makes the follower look like part of the body, e.g. body 8 and follower
            // 8 is reported, while body 8 and follower 12 is not.
            if (statementLeadingString.Length == nextNodeLeadingString.Length)
            {
                lineNumber = nextNodeLineNumber;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Climbs from currentNode through parents that are neither a block nor a switch section,
        /// or that hold at most one child node, then returns the sibling right after the node
        /// reached; null when that node is the last child or currentNode has no parent.
        /// </summary>
        private SyntaxNode GetNextNode(SyntaxNode currentNode)
        {
            var immediateParent = currentNode;
            var nearestParent   = currentNode.Parent;

            if (nearestParent == null)
            {
                return null;
            }

            while (nearestParent != null)
            {
                // The climb stops at the root, so a top-level construct's follower is looked up
                // among the root's children.
                if (nearestParent.Parent == null)
                    break;

                // Reads as `count <= 1 || (not block && not switch section)`. For example, a block
                // whose only child is the loop is climbed through to the block's own parent.
                bool skipWhileCondition = nearestParent
                                         .ChildNodes()
                                         ?.Count() <= 1 ||
                                          !(nearestParent is BlockSyntax) &&
                                          !(nearestParent is SwitchSectionSyntax);

                if (skipWhileCondition)
                {
                    immediateParent = nearestParent;
                    nearestParent   = nearestParent.Parent;
                }
                else
                    break;
            }

            // Skips children up to and including immediateParent; FirstOrDefault yields null when
            // it is the last child.
            var x = nearestParent.ChildNodes()
                                 .SkipWhile(child => child != immediateParent)
                                 .Skip(1)
                                 .FirstOrDefault();

            return x;
        }

        /// <summary>
        /// Returns false when trivia on the node's line other than whitespace precedes it, except
        /// multi-line comments when allowComments is set; otherwise leadingString holds that
        /// trivia's full text.
        /// </summary>
        private bool CheckAndCollectLeadingTrivias(SyntaxNode node, out string leadingString,
                                                   bool allowComments = false)
        {
            leadingString = null;

            int startLine = node.GetLineNumber();

            // Keeps only trivia that starts and ends on the node's own line, so comments and
            // newlines from earlier lines are not counted.
            IEnumerable<SyntaxTrivia> leadingTrivias =
                node.GetLeadingTrivia()
                    .Where(t => t.GetLineNumber() == startLine && t.GetEndingLineNumber() == startLine);

            bool result = leadingTrivias.Any(t => !t.IsKind(SyntaxKind.WhitespaceTrivia) &&
                                                  !(allowComments && t.IsKind(SyntaxKind.MultiLineCommentTrivia)));

            if (result)
            {
                return false; // есть trivias с лидирующим текстом
            }

            leadingString = string.Empty;

            var builder = new System.Text.StringBuilder();


            foreach (SyntaxTrivia trivia in leadingTrivias)
            {
                builder.Append(trivia.ToFullString());
            }

            leadingString = builder.ToString();

            return true;
        }
    }
}
