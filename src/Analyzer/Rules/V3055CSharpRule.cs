/*
 * Flags a plain assignment of a bool value to a bool target inside the condition of an if, while,
 * do or for statement, or of a conditional operator. All five visitors pass their condition and
 * owner node to one shared check. That check walks the condition and filters each assignment
 * through type, operator, parenthesis and initialization tests. Assignments that survive go to
 * AppendError, where the owner node only decides which message and keyword are used.
 */
using System.Linq;
using System.Collections.Immutable;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Core.Utils;

using EvbenorReportsLibrary.AnalyzerReport.Enums;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
    public class V3055CSharpRule : ISingleErrorCodeRule,
        IVisitIfStatementRule,
        IVisitWhileStatementRule,
        IVisitDoStatementRule,
        IVisitConditionalExpressionRule,
        IVisitForStatementRule
    {
        public const string errorCode = "V3055";

        public AnalyzerType AnalyzerType => AnalyzerType.CSharp;

        public string ErrorCode => errorCode;

        public uint Level => 3;

        public uint CWEId => 481;

        public void VisitIfStatement(SemanticModelAdapter model, VisitInfo visitInfo, IfStatementSyntax node, AnalysisResults results)
        {
            ApplyRuleV3055(model, node.Condition, node, results);
        }

        public void VisitWhileStatement(SemanticModelAdapter model, VisitInfo visitInfo, WhileStatementSyntax node, AnalysisResults results)
        {
            ApplyRuleV3055(model, node.Condition, node, results);
        }

        public void VisitDoStatement(SemanticModelAdapter model, VisitInfo visitInfo, DoStatementSyntax node, AnalysisResults results)
        {
            ApplyRuleV3055(model, node.Condition, node, results);
        }

        public void VisitForStatement(SemanticModelAdapter model, VisitInfo visitInfo, ForStatementSyntax node, AnalysisResults results)
        {
            // A for statement may have no condition, as in for (;;), which is why the shared check
            // returns early on null.
            ApplyRuleV3055(model, node.Condition, node, results);
        }

        public void VisitConditionalExpression(SemanticModelAdapter model, VisitInfo visitInfo, ConditionalExpressionSyntax node, AnalysisResults results)
        {
            ApplyRuleV3055(model, node.Condition, node, results);
        }

        private void ApplyRuleV3055(SemanticModelAdapter model, ExpressionSyntax condition, SyntaxNode ownerNode, AnalysisResults results)
        {
            if (condition == null)
                return;

            // The predicate only stops descent, so an assignment, invocation or object creation is
            // still yielded but nothing inside it is: in if (F(a = b)) the inner assignment is
            // never checked.
            var descendant = condition.DescendantNodesAndSelf(n =>
                !(n is AssignmentExpressionSyntax) && !(n is InvocationExpressionSyntax) && !(n is ObjectCreationExpressionSyntax), false);

            var assignments = descendant.OfType<AssignmentExpressionSyntax>();

            foreach (var assignment in assignments)
            {
                // A chain such as a = b = c is skipped here, and since descent stops at the outer
                // assignment, the inner one is never visited either.
                if (assignment.Right is AssignmentExpressionSyntax)
                    continue;

                // Both sides must resolve to the System.Boolean full name; an unresolved type
                // gives null and fails the comparison.
                var leftType = model.GetTypeSymbol(assignment.Left)?.FullName();
                if (leftType != typeof(bool).FullName)
                    continue;

                var rightType = model.GetTypeSymbol(assignment.Right)?.FullName();
                if (rightType != typeof(bool).FullName)
                    continue;

                // Compound operators such as |= or &= carry a different token and are excluded.
                if (!assignment.OperatorToken.IsKind(SyntaxKind.EqualsToken))
                    continue;

                // Extra parentheses, as in if ((a = b)), suppress the report, but (a = b) ? x : y
                // is still reported because those parentheses sit directly in the conditional
                // operator.
                if (assignment.Parent is ParenthesizedExpressionSyntax && !(assignment.Parent.Parent is ConditionalExpressionSyntax))
                    continue;

                var sym = model.GetSymbol(assignment.Left);
                // For a local declared without an initializer, the report goes ahead only when the
                // usage helper returns exactly false for the span from the declaration to this
                // target; true or null skips it.
                if (sym != null && sym.Kind == Microsoft.CodeAnalysis.SymbolKind.Local)
                {
                    var referenece = sym.DeclaringSyntaxReferences.FirstOrDefault()?.GetSyntax() as VariableDeclaratorSyntax;
                    if (referenece != null && referenece.Initializer == null)
                    {
                        var initialized = SyntaxNodeUtils.AnalyzeUsageBetween(model, referenece, assignment.Left, SyntaxNodeUtils.UsageAnalysisOptions.ReadWriteValue, SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways, false);
                        if (initialized != false)
                            continue;
                    }
                }

                AppendError(assignment, ownerNode, results);
            }
        }

        private void AppendError(SyntaxNode node, SyntaxNode ownerNode, AnalysisResults results)
        {
            // A conditional-operator owner leaves ownerType empty, so an empty string fills that
            // slot in its messages.
            string ownerType = string.Empty;
            string format = string.Empty;
            string verbose = string.Empty;
            if (ownerNode is IfStatementSyntax || ownerNode is WhileStatementSyntax || ownerNode is DoStatementSyntax || ownerNode is ForStatementSyntax)
            {
                format = AnalyzerResources.V3055Message;
                verbose = AnalyzerResources.V3055VerboseMessage;
                if (ownerNode is IfStatementSyntax)
                    ownerType = "if";
                if (ownerNode is WhileStatementSyntax)
                    ownerType = "while";
                if (ownerNode is DoStatementSyntax)
                    ownerType = "do";
                if (ownerNode is ForStatementSyntax)
                    ownerType = "for";
            }
            if (ownerNode is ConditionalExpressionSyntax)
            {
                format = AnalyzerResources.V3055CompareMessage;
                verbose = AnalyzerResources.V3055CompareVerboseMessage;
            }

            // The short message takes the owner keyword; the verbose one takes the assignment's
            // normalized text, then the keyword.
            results.AppendError(this, node, string.Format(format, ownerType), string.Format(verbose, node.GetNormalizedText(), ownerType));
        }
    }
}
