/*
 * Flags a while or do loop as polling when its body is empty or is a single call to Thread.Sleep,
 * Thread.SpinWait or Thread.Join with arguments, and its condition only reads state that the loop
 * itself never changes. Both loop visitors pass the node to one shared routine. That routine
 * checks the body first and the condition second. The condition check starts from Level and may
 * lower the level through DecreaseWarningLevel. A hit is reported on the condition, with the
 * condition's normalized text in the verbose message.
 */
using System;
using System.Linq;
using EvbenorReportsLibrary.AnalyzerReport;
using Enums = EvbenorReportsLibrary.AnalyzerReport.Enums;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.Analyzer.Core;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
    /// <summary>
    /// Identifies cases where it is better to use synchronization API, rather than polling.
    /// </summary>
    public sealed class V3032CSharpRule : ISingleErrorCodeRule, IVisitWhileStatementRule, IVisitDoStatementRule
    {
        #region Fields and properties

        private const string ErrorCodeLabel = "V3032";

        public Enums.AnalyzerType AnalyzerType => Enums.AnalyzerType.CSharp;

        public string ErrorCode => ErrorCodeLabel;

        /// <summary>
        /// Default level for every report; each report works on its own copy, which CheckCondition
        /// may lower.
        /// </summary>
        public uint Level { get; } = 1;

        public uint CWEId => 835;

        #endregion

        #region Implementation of IRuleVisit

        /// <inheritdoc/>
        public void VisitDoStatement(
            SemanticModelAdapter model,
            VisitInfo visitInfo,
            DoStatementSyntax node,
            AnalysisResults results)
        {
            ApplyRuleV3032(node, model, results);
        }

        /// <inheritdoc/>
        public void VisitWhileStatement(
            SemanticModelAdapter model,
            VisitInfo visitInfo,
            WhileStatementSyntax node,
            AnalysisResults results)
        {
            ApplyRuleV3032(node, model, results);
        }

        #endregion

        #region Private methods

        /// <summary>
        /// The node is dynamic so that Statement and Condition resolve at run time on either loop
        /// type. The type test below keeps out any other node, whose member lookup would otherwise
        /// throw at run time.
        /// </summary>
        private void ApplyRuleV3032(
            dynamic node,
            SemanticModelAdapter model,
            AnalysisResults results)
        {
            if (node is not (WhileStatementSyntax or DoStatementSyntax))
                return;

            uint level = Level;

            // The && short-circuits, so CheckCondition, which overwrites level through its out
            // parameter, runs only after the body has qualified.
            if (CheckBody(node.Statement, model) &&
                CheckCondition(node.Condition, model, out level))
            {
                results.AppendError(
                    this,
                    node.Condition,
                    AnalyzerResources.V3032Message,
                    string.Format(
                        AnalyzerResources.V3032VerboseMessage,
                        BelraVex.ObmeRix.Analyzer.Core.Utils.SyntaxNodeExtensions.GetNormalizedText(node.Condition)),
                    level,
                    securityTags: new string[] { "SEC-SYNCHRONIZATION" }
                    );
            }
        }

        /// <summary>
        /// Accepts an empty statement, an empty block, a bare expression statement, or a block
        /// holding exactly one expression statement. For the last two, the expression must be a
        /// call to a method declared on System.Threading.Thread. For example, `{ Thread.Sleep(10);
        /// }` passes, while `{ Thread.Sleep(10); i++; }` fails on the statement count.
        /// </summary>
        private bool CheckBody(StatementSyntax bodyStatements, SemanticModelAdapter model)
        {
            if (bodyStatements is EmptyStatementSyntax)
                return true;

            ExpressionStatementSyntax? bodyExpressionStatement = null;

            if (bodyStatements is ExpressionStatementSyntax expressionStatement)
            {
                bodyExpressionStatement = bodyStatements as ExpressionStatementSyntax;
            }
            else if (bodyStatements is BlockSyntax block)
            {
                var blockStatements = block.Statements;

                if (blockStatements.Count == 0)
                    return true;

                if (blockStatements.Count > 1)
                    return false;

                bodyExpressionStatement = blockStatements.First() as ExpressionStatementSyntax;

                if (bodyExpressionStatement is null)
                    return false;
            }
            else
            {
                return false;
            }

            var invocationExpr = bodyExpressionStatement.Expression as InvocationExpressionSyntax;

            if (invocationExpr is null)
                return false;

            var symbol = model.GetSymbol(invocationExpr);
            // The called method's own type: the callee expression is a method group, which has
            // no type of its own.
            var classSymbol = symbol?.ContainingType;

            if (symbol is null || classSymbol is null)
                return false;

            // Full names are compared, so a type named Thread in another namespace does not match.
            if (classSymbol.FullName() == typeof(System.Threading.Thread).FullName)
            {
                switch (symbol.Name)
                {
                    case "Sleep":
                    case "SpinWait":
                        return true;

                    case "Join":
                        // Join with no arguments waits for the thread to end rather than polling,
                        // so only calls that pass an argument count.
                        return invocationExpr.ArgumentList.Arguments.Count > 0;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns false when the condition changes state itself or reads state that is already
        /// refreshed or computed. Returns true when it reads plain variables that some other code
        /// would have to change.
        /// </summary>
        private bool CheckCondition(
            ExpressionSyntax condition,
            SemanticModelAdapter model,
            out uint level)
        {
            level = Level;
            var conditionDescendantNodes = condition.DescendantNodesAndSelf();

            // Assignments and prefix or postfix operations, such as `while (i++ < n)`, change
            // state inside the condition, so the loop is not pure polling.
            if (conditionDescendantNodes.Any(node =>
                node is AssignmentExpressionSyntax
                || node.IsPrefixOperation()
                || node.IsPostfixOperation()))
            {
                return false;
            }

            // GetValueOrDefault treats an unknown (null) re-entrancy result as not re-entrant, so
            // any call that cannot be confirmed rejects the loop.
            if (conditionDescendantNodes
                .Where(node => node is InvocationExpressionSyntax)
                .Any(node => !SyntaxNodeUtils.IsReentrantMethod(model, (InvocationExpressionSyntax)node).GetValueOrDefault()))
            {
                return false;
            }

            var variableNodes = conditionDescendantNodes.Where(
                descendant => descendant is
                    MemberAccessExpressionSyntax or IdentifierNameSyntax
                );

            // A condition with no names or member accesses, such as `while (true)`, reads no state
            // at all.
            if (!variableNodes.Any())
                return false;

            // A volatile field already gives the loop fresh reads, so no report is made.
            if (variableNodes.Select(variable => (variable, model.GetSymbol(variable)))
                             .Where(a => (a.Item2 as IFieldSymbol)?.IsVolatile == true)
                             .Select(a => a.Item2)
                             .Any())
            {
                return false;
            }

            var propertySymbolsInMODescendants = variableNodes.Select(
                variableNode => (variableNode, model.GetSymbol(variableNode)))
                                                              .Where(a => a.Item2 is IPropertySymbol)
                                                              .Select(
                                                                  a => (variableNode: a.variableNode,
                                                                        symbol: a.Item2 as
                                                                            IPropertySymbol));
            // Only a definite false from IsTrivialProperty rejects the loop here; a null result
            // passes on and is handled further down.
            if (propertySymbolsInMODescendants.Any(
                    propInfo => TypeUtils.IsTrivialProperty(model, propInfo.Item2, false) == false))
            {
                return false;
            }

            // The descent stops at member accesses and invocations, so `a.b.c` yields one node
            // rather than also `a` and `b`. Only symbols that can change are kept: writable
            // properties, non-const fields, locals, parameters and methods. Each is reduced to its
            // lowest descendant by access.
            var modifiableNodeDescendantVars = (
                    from descendant in condition.DescendantNodesAndSelf(node =>
                        node is not (MemberAccessExpressionSyntax
                                        or InvocationExpressionSyntax))
                    where
                        descendant is MemberAccessExpressionSyntax
                                              or InvocationExpressionSyntax
                                              or IdentifierNameSyntax
                    let symbol = model.GetSymbol(descendant)
                    where symbol is IPropertySymbol { IsReadOnly: false }
                                        or IFieldSymbol { IsConst: false }
                                        or ILocalSymbol or IParameterSymbol or IMethodSymbol
                    select descendant.GetLowestDescendantByAccess()
                ).ToArray();

            // Properties whose triviality is unknown lower the level by one step. If every
            // changeable node in the condition is one of these properties, nothing plain is left
            // to poll, so no report is made.
            var modifiablePropDescendants = propertySymbolsInMODescendants.Where(
                propInfo => !TypeUtils.IsTrivialProperty(model, propInfo.Item2, false).HasValue).ToArray();
            if (modifiablePropDescendants.Any())
            {
                SyntaxNodeUtils.DecreaseWarningLevel(ref level);
                var propDescendents = modifiablePropDescendants.Select(
                    propInfo => propInfo.Item1.GetLowestDescendantByAccess()).ToArray();
                if (!modifiableNodeDescendantVars.Where(
                        variable => !propDescendents.Contains(variable)).ToArray().Any())
                {
                    return false;
                }
            }
            return true;
        }
        #endregion
    }
}
