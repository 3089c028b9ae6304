/*
 * Reports an if, for, foreach or while whose controlled statement is a lone semicolon while the
 * surrounding layout suggests a body was meant. Each Visit method calls ApplyRuleV3007, which
 * records the keyword and the statement to report in instance fields. ApplyRuleV3007Impl then
 * compares line numbers and indentation of the header, the semicolon and the next sibling
 * statement. For while loops, CheckEmptyWhileAfterBlock adds a second pattern. The reporting step
 * reads the fields the check has just set, so each check must run before its report.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using EvbenorReportsLibrary.AnalyzerReport.Enums;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;

using System.Linq;
using SyntaxKindEx = Microsoft.CodeAnalysis.CSharp.SyntaxKind;


namespace BelraVex.ObmeRix.Analyzer.Rules;

/// <summary>
/// SuspiciousSemicolon
/// </summary>
public class V3007CSharpRule : ISingleErrorCodeRule,
                               IVisitForStatementRule,
                               IVisitForEachStatementRule,
                               IVisitWhileStatementRule,
                               IVisitIfStatementRule,
                               IVisitForEachVariableStatementRule
{
    public const string errorCode = "V3007";
    private const uint defaultLevel = 1;

    public AnalyzerType AnalyzerType => AnalyzerType.GA;
    public string ErrorCode => errorCode;
    public uint Level => defaultLevel;
    public uint CWEId => 691;

    /// <summary>
    /// ApplyRuleV3007 sets both fields and the calling Visit method reads them right after, so
    /// checks and reports on one instance must not interleave.
    /// </summary>
    private string operatorForMsg;
    private StatementSyntax errStatement;

    public void VisitForStatement(SemanticModelAdapter model,
                                  VisitInfo visitInfo,
                                  ForStatementSyntax node, AnalysisResults results)
    {
        if (ApplyRuleV3007(model, node))
        {
            results.AppendError(
                currentRuleInfo: this,
                node: errStatement,
                message: string.Format(AnalyzerResources.V3007Message, operatorForMsg));
        }
    }
    public void VisitForEachStatement(
        SemanticModelAdapter model,
        VisitInfo visitInfo,
        ForEachStatementSyntax node,
        AnalysisResults results)
    {
        if (ApplyRuleV3007(model, node))
        {
            results.AppendError(
                currentRuleInfo: this,
                node: errStatement,
                message: string.Format(AnalyzerResources.V3007Message, operatorForMsg));
        }
    }

    public void VisitForEachVariableStatement(
        SemanticModelAdapter model,
        VisitInfo visitInfo,
        ForEachVariableStatementSyntax node,
        AnalysisResults results)
    {
        if (ApplyRuleV3007(model, node))
        {
            results.AppendError(
                currentRuleInfo: this,
                node: errStatement,
                message: string.Format(AnalyzerResources.V3007Message, operatorForMsg));
        }
    }

    public void VisitWhileStatement(SemanticModelAdapter model,
                                    VisitInfo visitInfo,
                                    WhileStatementSyntax node,
                                    AnalysisResults results)
    {
        // When the first check fails, a while with an empty body that starts on the line where a
        // preceding block closes is reported too. The fields still hold the while keyword and its
        // semicolon from ApplyRuleV3007.
        if (ApplyRuleV3007(model, node) || CheckEmptyWhileAfterBlock(node))
        {
            results.AppendError(
                currentRuleInfo: this,
                node: errStatement,
                message: string.Format(AnalyzerResources.V3007Message, operatorForMsg));
        }
    }

    public void VisitIfStatement(
        SemanticModelAdapter model,
        VisitInfo visitInfo,
        IfStatementSyntax node,
        AnalysisResults results)
    {
        if (ApplyRuleV3007(model, node))
        {
            results.AppendError(
                currentRuleInfo: this,
                node: errStatement,
                message: string.Format(AnalyzerResources.V3007Message, operatorForMsg));
        }
    }

    /// <summary>
    /// Other statement kinds return false before errStatement is touched, leaving the fields from
    /// an earlier call.
    /// </summary>
    private bool ApplyRuleV3007(SemanticModelAdapter model, StatementSyntax node)
    {
        SyntaxToken closeToken;

        operatorForMsg = string.Empty;

        if (node.IsKind(SyntaxKind.ForStatement))
        {
            var forNode = (ForStatementSyntax) node;

            operatorForMsg = forNode.ForKeyword.Text;
            errStatement = forNode.Statement;
            closeToken = forNode.CloseParenToken;
        }
        else if (node.IsKind(SyntaxKind.ForEachStatement) ||
                 (SyntaxKindEx.ForEachVariableStatement != 0 && node.IsKind(SyntaxKindEx.ForEachVariableStatement)))
        {
            // Both foreach forms share CommonForEachStatementSyntax, so one branch serves them.
            var forEachNode = (CommonForEachStatementSyntax) node;

            operatorForMsg = forEachNode.ForEachKeyword.Text;
            errStatement = forEachNode.Statement;
            closeToken = forEachNode.CloseParenToken;
        }
        else if (node.IsKind(SyntaxKind.IfStatement))
        {
            var ifNode = (IfStatementSyntax)node;

            operatorForMsg = ifNode.IfKeyword.Text;
            errStatement = ifNode.Statement;
            closeToken = ifNode.CloseParenToken;
        }
        else if (node.IsKind(SyntaxKind.WhileStatement))
        {
            var whileNode = (WhileStatementSyntax) node;

            operatorForMsg = whileNode.WhileKeyword.Text;
            errStatement = whileNode.Statement;
            closeToken = whileNode.CloseParenToken;
        }
        else
        {
            return false;
        }

        return ApplyRuleV3007Impl(node, errStatement, closeToken);
    }

    private bool ApplyRuleV3007Impl(StatementSyntax node, StatementSyntax statement, SyntaxToken closeToken)
    {
        // A non-empty body is only suspicious for an if whose else clause is a lone semicolon;
        // errStatement then points at that semicolon. Without an else the statement becomes null,
        // fails the pattern and returns false.
        if (statement is not EmptyStatementSyntax)
        {
            if (node.IsKind(SyntaxKind.IfStatement))
            {
                var elseClause = (node as IfStatementSyntax)!.Else;

                statement = errStatement = elseClause?.Statement!;

                if (statement is not EmptyStatementSyntax)
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        // Layout is judged against the next sibling statement. When the node is last in its
        // parent, or the parent holds no other statement, nothing is reported.
        var allStatements = node.Parent!.ChildNodes()
                                .OfType<StatementSyntax>()
                                .ToList();

        int index = allStatements.IndexOf(node);
        var nextStatement = allStatements.Count >= index + 2 ? allStatements.ElementAt(index + 1) : null;

        if (nextStatement == null)
        {
            return false;
        }

        bool nextIsBlock = nextStatement.IsKind(SyntaxKind.Block);
        int nextLine = nextStatement.GetLineNumber();
        int statementLine = statement.GetLineNumber();
        int closeTokenLine = closeToken.GetLineNumber();

        int curLineWhiteSpaces = GetLeadingWhitespaces(node);
        int nextStatementWhiteSpaces = GetLeadingWhitespaces(nextStatement);

        // Only an indentation mismatch or a following block makes the semicolon look accidental,
        // as when the next line is indented like a body.
        if (curLineWhiteSpaces != nextStatementWhiteSpaces ||
            nextStatement.IsKind(SyntaxKind.Block))
        {
            if (closeTokenLine != statementLine - 1 &&
                statementLine != nextLine - 2 &&
                (nextIsBlock || statementLine != nextLine) &&
                nextStatement is not ReturnStatementSyntax)
            {
                return true;
            }
        }

        return false;
    }

    private int GetLeadingWhitespaces(SyntaxNode node)
    {
        if (!node.HasLeadingTrivia)
        {
            return 0;
        }

        // A node at the start of its line, after a comment line for instance, has leading trivia
        // but no whitespace on its own line: it counts as zero. After a comment on the same line
        // ("  /* c */ x++;") only the indent before it counts.
        string whiteSpaces = node.GetLeadingTrivia()
                                 .Where(tr => tr.IsKind(SyntaxKind.WhitespaceTrivia))
                                 .Where(ws => ws.GetLineNumber() == node.GetLineNumber())
                                 .FirstOrDefault()
                                 .ToFullString();

        // Each whitespace character counts as one, so a tab and a space weigh the same when
        // indents are compared.
        return whiteSpaces.Count(smb => char.IsWhiteSpace(smb));
    }

    /// <summary>
    /// Targets { ... } while (x); written with the while on the line where the preceding block
    /// closes, the shape of a do-while without its do.
    /// </summary>
    private bool CheckEmptyWhileAfterBlock(WhileStatementSyntax node)
    {
        if (node.Statement is EmptyStatementSyntax)
        {
            SyntaxNode? nextNode = null;

            // The loop stops on reaching node, so nextNode ends up holding the sibling just before
            // it. A while that is the first child gives null and no report.
            foreach (var child in node.Parent!.ChildNodes())
            {
                if (child == node)
                {
                    break;
                }

                nextNode = child;
            }

            if (nextNode == null)
                return false;

            var upperNodeLoc = nextNode.GetLocation().GetLineSpan();
            var cuurNodeLoc = node.GetLocation().GetLineSpan();

            if (upperNodeLoc.IsValid && cuurNodeLoc.IsValid)
            {
                if (upperNodeLoc.EndLinePosition.Line == cuurNodeLoc.StartLinePosition.Line &&
                    nextNode.ToString().TrimEnd().EndsWith("}"))
                {
                    return true;
                }
            }

            return false;
        }

        return false;
    }
}
