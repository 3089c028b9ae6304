/*
 * Reports integer division or remainder whose divisor may be zero, using the virtual-value ranges
 * the analyzer core computes. Binary / and %, and their compound assignments, are checked directly
 * on the right operand. Call arguments, constructor arguments and property assignments are checked
 * interprocedurally, by looking for a Division annotation that ties the passed value to a division
 * inside the callee or setter. Both paths end in AppendError, which picks a tainted, precise or
 * potential message and a level. In the potential case, a nested walker raises the level when the
 * divisor is reassigned inside a loop of the enclosing body.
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
using BelraVex.ObmeRix.CommonTypes;
using BelraVex.ObmeRix.Core;
using BelraVex.ObmeRix.Core.VirtualValues;
using EvbenorReportsLibrary.AnalyzerReport.Enums;


namespace BelraVex.ObmeRix.Analyzer.Rules;

/// <summary>
/// Each visit method only selects the expression to test and the message kind; the range logic
/// lives in the ApplyRuleV3064 overloads.
/// </summary>
public class V3064CSharpRule : ISingleErrorCodeRule, IVisitBinaryExpressionRule, IVisitInvocationExpressionRule, IVisitAssignmentExpressionRule, IVisitObjectCreationExpressionRule
{
    /// <summary>
    /// Chooses the message template: oldLogic for a division in the visited expression itself,
    /// interProcMethod for a call or constructor argument, and interProcProperty for a value
    /// assigned to a property.
    /// </summary>
    private enum MessageType
    {
        oldLogic,
        interProcMethod,
        interProcProperty
    }
    public const string errorCode = "V3064";
    /// <summary>
    /// The default level of the diagnostic rule.
    /// </summary>
    public const uint DefaultLevel = 1;

    /// <summary>
    /// The level of potentially false-positive warnings.
    /// </summary>
    private const uint _taintLevel = 3;
    public uint Level { get; private set; } = DefaultLevel;

    public AnalyzerType AnalyzerType => AnalyzerType.CS;

    public string ErrorCode => errorCode;

    public uint CWEId => 0369;

    public void VisitBinaryExpression(
        SemanticModelAdapter model,
        VisitInfo visitInfo,
        BinaryExpressionSyntax node,
        AnalysisResults results
    )
    {
        // Only the right operand is the divisor; for a / b, b is tested and a is ignored.
        if (node.Kind() == SyntaxKind.DivideExpression
            || node.Kind() == SyntaxKind.ModuloExpression)
        {
            ApplyRuleV3064(model, visitInfo.ParentContainer, node.Right, node.Kind(), results);
        }
    }

    public void VisitAssignmentExpression(
        SemanticModelAdapter model,
        VisitInfo visitInfo,
        AssignmentExpressionSyntax node,
        AnalysisResults results
    )
    {
        // Resolved before the kind test but used only in the else branch, so a compound division
        // on a property takes the direct-check path and not the property path.
        var name = model.GetSymbol(node.Left);

        if (node.Kind() == SyntaxKind.DivideAssignmentExpression
            || node.Kind() == SyntaxKind.ModuloAssignmentExpression)
        {
            ApplyRuleV3064(model, visitInfo.ParentContainer, node.Right, node.Kind(), results);
        }
        else if (((name?.Kind) ?? null) == SymbolKind.Property)
        {
            ApplyRuleV3064Interprocedural(model, visitInfo, node.Left, results, node.Right, MessageType.interProcProperty, 0);
        }
    }

    /// <summary>
    /// A method to invoke the diagnostic rule V3064. </summary>
    public void VisitInvocationExpression(
        SemanticModelAdapter model,
        VisitInfo visitInfo,
        InvocationExpressionSyntax node,
        AnalysisResults results
    )
    {
        ApplyRuleV3064Interprocedural(model, visitInfo, node, results, node.ArgumentList);
    }

    public void VisitObjectCreationExpression(
        SemanticModelAdapter model,
        VisitInfo visitInfo,
        ObjectCreationExpressionSyntax node,
        AnalysisResults results
    )
    {
        // Object creation without a parenthesized argument list has a null ArgumentList, which the
        // overload below ignores.
        ApplyRuleV3064Interprocedural(model, visitInfo, node, results, node.ArgumentList);
    }

    private void ApplyRuleV3064(
        SemanticModelAdapter model,
        VisitInfoContainer visitInfoContainer,
        ExpressionSyntax expression,
        SyntaxKind kind,
        AnalysisResults results
    )
    {
        // Reads the range held for the divisor at this point; an empty result means no known
        // value, so nothing is reported.
        var integerValue = VirtualValuesUtils.GetIntegerVirtualValue(model, visitInfoContainer, expression, default, true, true);
        if (integerValue.Empty())
        {
            return;
        }

        // A ComparedToZero annotation records where the value was compared with zero; its site
        // decides the parameter case below.
        var annotation = integerValue?.FindAnnotation(UtilizationEventType.ComparedToZero);

        // DivideExpression and DivideAssignmentExpression give Division; every other kind reaching
        // here is a remainder.
        string operation = kind == SyntaxKind.DivideExpression || kind == SyntaxKind.DivideAssignmentExpression
            ? "Division"
            : "Mod division";
        // First branch: a defined value whose range precisely holds 0, or a value compared with
        // zero at a parameter whose range merely includes 0. isAnt is passed true whenever that
        // site is a parameter, so AppendError reports it even without a precise range. Second
        // branch: a tainted value whose range includes 0.
        if (integerValue?.Undefined() == false && integerValue.IsInPreciseRange(0) || annotation?.Site is ParameterSyntax && integerValue.IsInRange(0))
        {
            AppendError(model, expression, results, integerValue, operation, MessageType.oldLogic, string.Empty, -1, annotation?.Site is ParameterSyntax);
        }
        else if (integerValue.ContainsAnnotation(OriginType.TaintedObject) && integerValue.IsInRange(0))
        {
            AppendError(model, expression, results, integerValue, operation, MessageType.oldLogic, string.Empty, -1);
        }
    }
    private void ApplyRuleV3064Interprocedural(
        SemanticModelAdapter model,
        VisitInfo visitInfo,
        ExpressionSyntax invocation,
        AnalysisResults results,
        ArgumentListSyntax? arguments
    )
    {
        // A null or empty argument list means nothing is passed that the callee could divide by.
        if (arguments == null || !arguments.Arguments.Any())
        {
            return;
        }

        // Numbers are 1-based, so the first argument is 1 when formatted as an ordinal; the
        // property path passes 0 instead.
        int argNumber = 0;
        foreach (var arg in arguments.Arguments)
        {
            argNumber++;
            ApplyRuleV3064Interprocedural(model, visitInfo, invocation, results, arg.Expression, MessageType.interProcMethod, argNumber);
        }
    }

    private void ApplyRuleV3064Interprocedural(
        SemanticModelAdapter model,
        VisitInfo visitInfo,
        ExpressionSyntax invocation,
        AnalysisResults results,
        ExpressionSyntax argument,
        MessageType messageType,
        int argumentNumber
    )
    {
        // A finder anchored at the invocation is built for each argument and bound to the walker's
        // timeout and cancellation token.
        var valuesFinder = VirtualValuesFinder.Create(model, visitInfo.ParentContainer, invocation, visitInfo.ParentContainer.Walker.TimeoutAndGlobalCancellationToken);

        // Only the first integer value among those annotated for the argument is used.
        var integerValue = VirtualValuesUtils.GetAnnotatedValuesFromArgument(model, valuesFinder.GetVirtualValuesContainer(invocation), invocation, argument, visitInfo.ParentContainer.Walker.TimeoutAndGlobalCancellationToken)
            .OfType<IntegerVirtualValue>()
            .FirstOrDefault();

        // A Division annotation tied to this argument marks that the callee or setter divides by
        // the passed value; without one there is no division to check.
        var annotation = integerValue?.FindAnnotation(UtilizationEventType.Division, argument);

        if (annotation == null)
        {
            return;
        }

        // The test uses the value at the division site, while AppendError receives the argument's
        // own value, whose bounds choose between precise and potential wording. This path always
        // reports Division and leaves the verbose message empty.
        if (annotation.ValueAtSite is IntegerVirtualValue value
            && value.IsInPreciseRange(0))
        {
            AppendError(model, invocation, AnalysisResults.GetPositionsOfNodes(argument, annotation), results, integerValue, "Division", messageType, argument.GetNormalizedText(), argumentNumber);
        }
    }

    private void AppendError(SemanticModelAdapter model, ExpressionSyntax expression, AnalysisResults results, IntegerVirtualValue value, string operation, MessageType message, string argName, int argOrder = -1, bool isAnt = false)
    {
        // Direct checks report at the divisor expression alone.
        var callPositions = new List<SourceFilePosition> { expression.GetPosition() };
        AppendError(model, expression, callPositions, results, value, operation, message, argName, argOrder, isAnt);
    }


    private void AppendError(SemanticModelAdapter model, ExpressionSyntax expression, IEnumerable<SourceFilePosition> positions, AnalysisResults results, IntegerVirtualValue value, string operation, MessageType message, string argName, int argOrder = -1, bool isAnt = false)
    {
        // Taint is checked first, so a tainted divisor that is exactly 0 still gets the taint
        // message at _taintLevel rather than the precise one; only oldLogic reports take this
        // route.
        if (message == MessageType.oldLogic && value.ContainsAnnotation(OriginType.TaintedObject))
        {
            // Tainted case
            results.AppendError(this,
                positions,
                string.Format(AnalyzerResources.V3064TaintMessage, operation.ToLower()),
                string.Format(AnalyzerResources.V3064TaintVerboseMessage, operation.ToLower(), expression.GetNormalizedText()),
                _taintLevel,
                default,
                AnalyzerResources.V3064TaintVerboseMessage,
                securityTags: new[] { "SEC-DIV-0" });
            return;
        }

        var verboseMessage = string.Empty;

        // Both bounds being 0 means the divisor can only be zero, e.g. x / 0 or a variable last
        // set to 0; this is reported with no explicit level (null).
        if (value.GetMinBound() == 0 && value.GetMaxBound() == 0)
        {
            // Definitely bug
            string preciseMessage;

            switch (message)
            {
                case MessageType.oldLogic:
                    {
                        preciseMessage = string.Format(AnalyzerResources.V3064PreciseMessage, operation);
                        verboseMessage = string.Format(AnalyzerResources.V3064PreciseVerboseMessage, operation, expression.GetNormalizedText());
                        break;
                    }
                case MessageType.interProcMethod:
                    {
                        // argOrder is cast to ulong for the ordinal; the -1 default is used only
                        // by oldLogic, which does not format it.
                        preciseMessage = string.Format(AnalyzerResources.V3064PreciseInterprocMessage, operation, EnvironmentUtils.GetOrdinal((ulong)argOrder), argName);
                        break;
                    }
                case MessageType.interProcProperty:
                    {
                        preciseMessage = string.Format(AnalyzerResources.V3064PrecisePropertyInterprocMessage, operation, argName);
                        break;
                    }
                default:
                    throw new ArgumentException("unknown type");
            }

            results.AppendError(this,
                positions,
                preciseMessage,
                verboseMessage,
                default(uint?),
                default(uint?),
                "",
                securityTags: new[] { "SEC-DIV-0" });

            return;
        }

        // Otherwise a report is made only when the range precisely holds 0 or the parameter case
        // set isAnt; values whose range merely includes 0 without either are dropped.
        if (value.IsInPreciseRange(0) || isAnt)
        {
            // Potentially bug
            uint level = 2u;

            // Level 2 by default, or 3 when the divisor expression is written inside any loop of
            // the enclosing body, e.g. y = i inside a for body.
            var visitor = new LoopChangedVariableHelper(model, expression);

            if (visitor.IsChangedInsideLoop())
            {
                level = 3u;
            }

            string potentialMessage;
            switch (message)
            {
                case MessageType.oldLogic:
                    {
                        potentialMessage = string.Format(AnalyzerResources.V3064NotPreciseMessage, operation.ToLower());
                        verboseMessage = string.Format(AnalyzerResources.V3064NotPreciseVerboseMessage, operation.ToLower(), expression.GetNormalizedText());
                        break;
                    }
                case MessageType.interProcMethod:
                    {
                        potentialMessage = string.Format(AnalyzerResources.V3064NotPreciseInterprocMessage, operation, EnvironmentUtils.GetOrdinal((ulong)argOrder), argName);
                        break;
                    }
                case MessageType.interProcProperty:
                    {
                        potentialMessage = string.Format(AnalyzerResources.V3064NotPrecisePropertyInterprocMessage, operation, argName);
                        break;
                    }
                default:
                    throw new ArgumentException("unknown type");
            }

            results.AppendError(this,
                positions,
                potentialMessage,
                verboseMessage,
                level,
                default(uint?),
                "",
                securityTags: new[] { "SEC-DIV-0" });
        }
    }

    /// <summary>
    /// Walks the nearest enclosing method, lambda, accessor, constructor or destructor and sets
    /// Changed when an assignment, ++ or -- targets an expression equal by value to the divisor
    /// while inside a loop body. A new instance is made per report, so Changed and LoopCounter
    /// start clean.
    /// </summary>
    private class LoopChangedVariableHelper : CSharpSyntaxWalker
    {
        private SemanticModelAdapter Model { get; set; }
        private ExpressionSyntax Expression { get; set; }
        /// <summary>
        /// Loop nesting depth at the current node; any value greater than 0 means inside some loop
        /// body.
        /// </summary>
        private int LoopCounter { get; set; }
        private bool Changed { get; set; }

        public LoopChangedVariableHelper(SemanticModelAdapter model, ExpressionSyntax expression)
        {
            Model = model;
            Expression = expression;
        }

        public bool IsChangedInsideLoop()
        {
            SyntaxNode? node = Expression.Parent;

            while (node != null)
            {
                // Stops at the first node that owns a body; a divisor in a field initializer has
                // none and yields false.
                if (node.IsKind(SyntaxKind.MethodDeclaration)
                    || node.IsKind(SyntaxKind.AnonymousMethodExpression)
                    || node.IsKind(SyntaxKind.SimpleLambdaExpression)
                    || node.IsKind(SyntaxKind.ParenthesizedLambdaExpression)
                    || node.IsKind(SyntaxKind.AddAccessorDeclaration)
                    || node.IsKind(SyntaxKind.RemoveAccessorDeclaration)
                    || node.IsKind(SyntaxKind.SetAccessorDeclaration)
                    || node.IsKind(SyntaxKind.GetAccessorDeclaration)
                    || node.IsKind(SyntaxKind.ConstructorDeclaration)
                    || node.IsKind(SyntaxKind.DestructorDeclaration))
                    break;

                node = node.Parent;
            }

            if (node == null)
            {
                return false;
            }

            // Visits the whole body, not only the loops enclosing the divisor, so a write in an
            // unrelated loop also counts.
            Visit(node);

            return Changed;
        }

        public override void VisitForStatement(ForStatementSyntax node)
        {
            // Only the body statement is walked, so writes in the loop header, such as a for
            // incrementor, are not seen. The counter is restored after the body so that sibling
            // code counts as outside the loop again.
            LoopCounter++;
            node.Statement.Accept(this);
            LoopCounter--;
        }

        public override void VisitForEachStatement(ForEachStatementSyntax node)
        {
            LoopCounter++;
            node.Statement.Accept(this);
            LoopCounter--;
        }

        public override void VisitForEachVariableStatement(ForEachVariableStatementSyntax node)
        {
            LoopCounter++;
            node.Statement.Accept(this);
            LoopCounter--;
        }

        public override void VisitWhileStatement(WhileStatementSyntax node)
        {
            LoopCounter++;
            node.Statement.Accept(this);
            LoopCounter--;
        }

        public override void VisitDoStatement(DoStatementSyntax node)
        {
            LoopCounter++;
            node.Statement.Accept(this);
            LoopCounter--;
        }

        public override void VisitAssignmentExpression(AssignmentExpressionSyntax node)
        {
            // Children are visited first, so assignments nested in the right side are checked too.
            base.VisitAssignmentExpression(node);

            // x = ..., x += ... and every other assignment form match, since the assignment kind
            // is not tested.
            if (LoopCounter > 0
                && SyntaxNodeUtils.CompareExpressions(Model, node.Left, Expression, SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways))
            {
                Changed = true;
            }
        }

        public override void VisitPrefixUnaryExpression(PrefixUnaryExpressionSyntax node)
        {
            base.VisitPrefixUnaryExpression(node);

            // Other prefix operators, such as negation, leave the operand unchanged and are
            // ignored.
            if (node.Kind() == SyntaxKind.PreIncrementExpression
                || node.Kind() == SyntaxKind.PreDecrementExpression)
            {
                if (LoopCounter > 0
                    && SyntaxNodeUtils.CompareExpressions(Model, node.Operand, Expression, SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways))
                {
                    Changed = true;
                }
            }
        }

        public override void VisitPostfixUnaryExpression(PostfixUnaryExpressionSyntax node)
        {
            base.VisitPostfixUnaryExpression(node);

            // Mirrors the prefix case for x++ and x--, which also write their operand.
            if (node.Kind() == SyntaxKind.PostIncrementExpression
                || node.Kind() == SyntaxKind.PostDecrementExpression)
            {
                if (LoopCounter > 0
                    && SyntaxNodeUtils.CompareExpressions(Model, node.Operand, Expression, SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways))
                {
                    Changed = true;
                }
            }
        }
    }
}
