/*
 * Flags two things in methods chosen by IsTargetMethod: return statements whose value may be null,
 * and throw statements outside a try block. CheckReturnNull unwraps conditional and coalesce
 * expressions, then IsReturnNull asks the virtual value analysis about the remaining expression.
 * Throws are skipped when they are the only statement of a method body or sit in a switch section
 * with a default label.
 */
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.Core.VirtualValues;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using EvbenorReportsLibrary.AnalyzerReport.Enums;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
    public partial class V3108CSharpRule : ISingleErrorCodeRule, IVisitReturnStatementRule, IVisitThrowStatementRule
    {
        public AnalyzerType AnalyzerType => AnalyzerType.PLSTinnerCS;

        public string ErrorCode => "V3108";

        /// <summary>
        /// Reported errors carry their own level, 2 for returns and 3 for throws, whatever this
        /// property says.
        /// </summary>
        public uint Level => 3;

        public uint CWEId => 684;

        private void ShowError(SyntaxNode? node, AnalysisResults results, string message, uint lvl)
        {
            if (node == null)
                return;

            // The same text serves as both the short and the verbose message.
            results.AppendError(this, node, message, message, lvl);
        }

        public void VisitReturnStatement(SemanticModelAdapter model,
            VisitInfo visitInfo,
            ReturnStatementSyntax node,
            AnalysisResults results)
        {
            if (!IsTargetMethod(model, visitInfo, node, results))
                return;
            if (CheckReturnNull(model, visitInfo, node?.Expression, results))
            {
                ShowError(node, results, AnalyzerResources.V3108Message1, 2);
            }
        }

        /// <summary>
        /// For a ? b : c either branch may yield null. Any ?. expression counts as possibly null
        /// outright. For a ?? b only b is checked.
        /// </summary>
        private bool CheckReturnNull(SemanticModelAdapter model, VisitInfo visitInfo, ExpressionSyntax? node, AnalysisResults results)
        {
            if (node == null)
                return false;
            if (node is ConditionalExpressionSyntax condExpr)
            {
                return CheckReturnNull(model, visitInfo, condExpr.WhenTrue, results) || CheckReturnNull(model, visitInfo, condExpr.WhenFalse, results);
            }
            else if (node.Kind() == SyntaxKind.ConditionalAccessExpression)
            {
                return true;
            }
            else if (node.Kind() == SyntaxKind.CoalesceExpression && node is BinaryExpressionSyntax binExpr)
            {
                return CheckReturnNull(model, visitInfo, binExpr.Right, results);
            }

            return IsReturnNull(model, visitInfo, node, results);
        }

        private bool IsReturnNull(
            SemanticModelAdapter model,
            VisitInfo visitInfo,
            ExpressionSyntax? node,
            AnalysisResults results)
        {
            if (node == null)
                return false;
            var strValue = VirtualValuesUtils.GetStringVirtualValue(model, visitInfo.ParentContainer, node);
            var refValue = VirtualValuesUtils.GetReferenceVirtualValue(model, visitInfo.ParentContainer, node);

            // A known string value set that contains null decides first. Otherwise a known
            // reference state decides, and an unknown state gives no error.
            if (strValue.State != VirtualState.Unknown && strValue.Values.Any(x => x == null))
                return true;
            if (refValue.State != VirtualState.Unknown)
                return refValue.IsNullOrPotentialNull;
            return false;
        }

        public void VisitThrowStatement(SemanticModelAdapter model,
            VisitInfo visitInfo,
            ThrowStatementSyntax node,
            AnalysisResults results)
        {
            if (!IsTargetMethod(model, visitInfo, node, results))
                return;
            if (ContainsInTryBlock(model, visitInfo, node, results))
                return;
            var firstBlock = node.ParentFirstBlock();
            // A method body whose only child is this throw, as in void M() { throw ...; }, is not
            // reported.
            if (firstBlock.Parent is MethodDeclarationSyntax && firstBlock.ChildNodes().Count() == 1 && firstBlock.ChildNodes().Single() == node)
                return;
            var switchSection = node.Ancestors().OfType<SwitchSectionSyntax>().FirstOrDefault();
            // Only the innermost enclosing switch section is inspected.
            if (switchSection != null && switchSection.Labels.Any(x => x.Kind() == SyntaxKind.DefaultSwitchLabel))
                return;
            ShowError(node, results, AnalyzerResources.V3108Message2, 3);
        }

        private bool ContainsInTryBlock(SemanticModelAdapter model, VisitInfo visitInfo, SyntaxNode? node, AnalysisResults results)
        {
            // Climbs parent by parent; reaching a method declaration or the tree root gives false.
            if (node == null || node.Parent == null || node.Parent is MethodDeclarationSyntax)
                return false;
            // Only the try block itself counts, so a throw in a catch or finally clause is
            // reported unless an outer try block encloses it.
            if (node.Parent is TryStatementSyntax trySyntax && node == trySyntax.Block)
                return true;
            else
                return ContainsInTryBlock(model, visitInfo, node.Parent, results);
        }
    }
}
