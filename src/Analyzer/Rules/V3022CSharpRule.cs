/*
 * Reports C# conditions that the analyzer finds to be constant, and null checks or
 * null-conditional accesses whose operand is found to be always null or never null. Each Visit
 * method picks the expressions worth checking from its syntax node. Boolean candidates go to
 * CheckBooleanExpression, which filters out literals, constants and assert arguments, evaluates
 * the expression over virtual values, and then adjusts the report level and message with the
 * helper predicates further down. Operands of `?.`, `?[]` and `??` go to CheckNullableExpression,
 * which reads the operand's reference virtual value instead. The visitors share no state beyond
 * the Level property.
 */
using System;
using System.Linq;
using System.Numerics;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.Core;
using BelraVex.ObmeRix.Core.VirtualValues;
using BelraVex.ObmeRix.Rules.RulesUtils;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
    /// <summary>
    /// Implements one visitor interface per syntax kind it inspects; every visitor hands its
    /// candidate expressions to one of the two Check methods with the walker's VisitInfoContainer.
    /// </summary>
    public class V3022CSharpRule : ISingleErrorCodeRule,
        IVisitLocalDeclarationStatementRule,
        IVisitAssignmentExpressionRule,
        IVisitConditionalExpressionRule,
        IVisitIfStatementRule,
        IVisitForStatementRule,
        IVisitWhileStatementRule,
        IVisitDoStatementRule,
        IVisitInvocationExpressionRule,
        IVisitReturnStatementRule,
        IVisitSimpleLambdaExpressionRule,
        IVisitParenthesizedLambdaExpressionRule,
        IVisitWhereClauseRule,
        IVisitConditionalAccessExpressionRule,
        IVisitBinaryExpressionRule
    {
        public EvbenorReportsLibrary.AnalyzerReport.Enums.AnalyzerType AnalyzerType => EvbenorReportsLibrary.AnalyzerReport.Enums.AnalyzerType.Csharp;

        public const string errorCode = "V3022";

        public string ErrorCode => errorCode;

        public const uint DefaultLevel = 1;

        /// <summary>
        /// The rule-level CWE id is 0; each report carries 570 or 571 instead, chosen by whether
        /// the condition is always false or always true.
        /// </summary>
        public uint CWEId => 0;
        private const uint CWEAlwaysTrue = 571;
        private const uint CWEAlwaysFalse = 570;

        public uint Level { get; private set; } = DefaultLevel;

        public void VisitLocalDeclarationStatement(
            SemanticModelAdapter model,
            VisitInfo visitInfo,
            LocalDeclarationStatementSyntax node,
            AnalysisResults results)
        {
            // Each declarator in `int a = x > 0, b;` is checked on its own; declarators without an
            // initializer, like `b`, are skipped.
            foreach (var i in node.Declaration.Variables) {
                var equalsValueClause = i.Initializer;

                if (equalsValueClause == null) {
                    continue;
                }

                // Initializers that are a bare variable, a member access, a negation of either, or
                // a method call are not checked here, so `var ok = flag;` or `var ok = Check();`
                // is never reported at the declaration.
                if (IsPlainVariableOrMember(equalsValueClause.Value)) {
                    continue;
                }

                if (equalsValueClause.Value is InvocationExpressionSyntax) {
                    continue;
                }

                CheckBooleanExpression(model, visitInfo.ParentContainer, equalsValueClause.Value, results);
            }
        }

        public void VisitAssignmentExpression(
            SemanticModelAdapter model,
            VisitInfo visitInfo,
            AssignmentExpressionSyntax node,
            AnalysisResults results)
        {
            // Uses the same skips as local declarations: a plain variable or member, its negation,
            // or an invocation on the right-hand side is left alone.
            if (IsPlainVariableOrMember(node.Right)) {
                return;
            }
            if (node.Right is InvocationExpressionSyntax) {
                return;
            }
            CheckBooleanExpression(model, visitInfo.ParentContainer, node.Right, results);
        }

        public void VisitConditionalExpression(
            SemanticModelAdapter model,
            VisitInfo visitInfo,
            ConditionalExpressionSyntax node,
            AnalysisResults results)
        {
            // The condition is always checked, while each branch is checked only when it is more
            // than a plain variable or member, so `c ? a : b > 0` checks `c` and `b > 0`.
            CheckBooleanExpression(model, visitInfo.ParentContainer, node.Condition, results);
            if (!IsPlainVariableOrMember(node.WhenTrue)) {
                CheckBooleanExpression(model, visitInfo.ParentContainer, node.WhenTrue, results);
            }
            if (!IsPlainVariableOrMember(node.WhenFalse)) {
                CheckBooleanExpression(model, visitInfo.ParentContainer, node.WhenFalse, results);
            }
        }

        public void VisitIfStatement(
            SemanticModelAdapter model,
            VisitInfo visitInfo,
            IfStatementSyntax node,
            AnalysisResults results)
        {
            CheckBooleanExpression(model, visitInfo.ParentContainer, node.Condition, results);
        }

        public void VisitForStatement(
            SemanticModelAdapter model,
            VisitInfo visitInfo,
            ForStatementSyntax node,
            AnalysisResults results)
        {
            // A `for (;;)` loop has a null Condition, which CheckBooleanExpression ignores through
            // its null check.
            CheckBooleanExpression(model, visitInfo.ParentContainer, node.Condition, results);
        }

        public void VisitWhileStatement(
            SemanticModelAdapter model,
            VisitInfo visitInfo,
            WhileStatementSyntax node,
            AnalysisResults results)
        {
            CheckBooleanExpression(model, visitInfo.ParentContainer, node.Condition, results);
        }

        public void VisitDoStatement(
            SemanticModelAdapter model,
            VisitInfo visitInfo,
            DoStatementSyntax node,
            AnalysisResults results)
        {
            CheckBooleanExpression(model, visitInfo.ParentContainer, node.Condition, results);
        }

        public void VisitInvocationExpression(
            SemanticModelAdapter model,
            VisitInfo visitInfo,
            InvocationExpressionSyntax node,
            AnalysisResults results)
        {
            // Arguments of Debug.Assert, Trace.Assert and the Contract methods are never checked,
            // since constant conditions are expected there.
            if (IsAssertOrContractCall(node)) {
                return;
            }

            // Each argument that is more than a plain variable, member or its negation is checked
            // separately, so `Foo(a, x > 0)` checks only `x > 0`.
            foreach (var i in node.ArgumentList.Arguments) {
                if (IsPlainVariableOrMember(i.Expression)) {
                    continue;
                }

                CheckBooleanExpression(model, visitInfo.ParentContainer, i.Expression, results);
            }
        }

        public void VisitReturnStatement(
            SemanticModelAdapter model,
            VisitInfo visitInfo,
            ReturnStatementSyntax node,
            AnalysisResults results)
        {
            // A bare `return;` has a null Expression; it passes both skips and is then dropped by
            // the null check in CheckBooleanExpression.
            if (IsPlainVariableOrMember(node.Expression)) {
                return;
            }
            if (node.Expression is InvocationExpressionSyntax) {
                return;
            }
            CheckBooleanExpression(model, visitInfo.ParentContainer, node.Expression, results);
        }

        public void VisitSimpleLambdaExpression(
            SemanticModelAdapter model,
            VisitInfo visitInfo,
            SimpleLambdaExpressionSyntax node,
            AnalysisResults results)
        {
            // Only expression-bodied lambdas are checked; for `x => x > 0` the body `x > 0` is
            // evaluated, while block bodies are handled by the statement visitors.
            if (node.Body is not ExpressionSyntax expression) {
                return;
            }
            CheckBooleanExpression(model, visitInfo.ParentContainer, expression, results);
        }

        public void VisitParenthesizedLambdaExpression(
            SemanticModelAdapter model,
            VisitInfo visitInfo,
            ParenthesizedLambdaExpressionSyntax node,
            AnalysisResults results)
        {
            if (node.Body is not ExpressionSyntax expression) {
                return;
            }
            CheckBooleanExpression(model, visitInfo.ParentContainer, expression, results);
        }

        // where i > 0 && i < count
        public void VisitWhereClause(
            SemanticModelAdapter model,
            VisitInfo visitInfo,
            WhereClauseSyntax node,
            AnalysisResults results)
        {
            CheckBooleanExpression(model, visitInfo.ParentContainer, node.Condition, results);
        }

        public void VisitConditionalAccessExpression(
            SemanticModelAdapter model,
            VisitInfo visitInfo,
            ConditionalAccessExpressionSyntax node,
            AnalysisResults results)
        {
            // Builds the operator text shown in the message from `?` and the first token of the
            // accessed part. For `a?.B` that token is `.`, giving "?."; for `a?[0]` it is `[`, and
            // the added `]` gives "?[]".
            var literalStartToken = node.FindToken(node.WhenNotNull.Span.Start);
            var operatorToken = node.OperatorToken.Text + literalStartToken.Text;
            if (literalStartToken.IsKind(SyntaxKind.OpenBracketToken))
            {
                operatorToken += "]";
            }

            CheckNullableExpression(model, visitInfo.ParentContainer, node.Expression, operatorToken, results);
        }

        public void VisitBinaryExpression(
            SemanticModelAdapter model,
            VisitInfo visitInfo,
            BinaryExpressionSyntax node,
            AnalysisResults results)
        {
            // Only `??` is handled among binary expressions; its left operand is checked with "??"
            // as the operator text.
            if (node.Kind() != SyntaxKind.CoalesceExpression)
            {
                return;
            }

            var left = node.Left;

            CheckNullableExpression(model, visitInfo.ParentContainer, left, node.OperatorToken.Text, results);
        }

        // Check the boolean expression and add error to results if needed
        void CheckBooleanExpression(
            SemanticModelAdapter model,
            VisitInfoContainer visitInfoContainer,
            ExpressionSyntax node,
            AnalysisResults results)
        {
            // Rejects in order null, assert arguments, `false &&`/`|| true` style literals, plain
            // boolean constants and const-variable comparisons, before any virtual value
            // evaluation is done.
            if (node == null) {
                return;
            }

            if (node.IsInsideAssertArguments(model)) {
                return;
            }

            if (IsLiteralShortCircuit(node)) {
                return;
            }

            if (IsBooleanConstant(model, node)) {
                return;
            }

            if (UsesConstVariable(model, visitInfoContainer, node)) {
                return;
            }

            // Only expressions of type bool continue, so an arithmetic argument such as `x + 1`
            // stops here.
            var type = model.GetTypeSymbol(node);

            if (type is not { SpecialType: SpecialType.System_Boolean }) {
                return;
            }

            // Virtual values are gathered for this node under the walker's timeout and
            // cancellation token, and the resulting container is what the evaluator reads.
            var createContainerState = VirtualValuesFinder.Create(
                model,
                visitInfoContainer,
                node,
                visitInfoContainer.Walker.TimeoutAndGlobalCancellationToken);

            var virtualValuesContainer = createContainerState
                .GetVirtualValuesContainer(node);

            var evaluator = new BooleanVirtualValuesEvaluator(
                model, node, virtualValuesContainer);

            var evaluatorResult = evaluator.Evaluate();

            // With no evaluator result there is nothing to report; otherwise evaluatorResult.Value
            // is the constant outcome used below.
            if (evaluatorResult == null) {
                return;
            }

            // Conditions of an if, or nodes directly under an else clause, get a shared exception
            // check first, and a match suppresses the report entirely.
            if (node.Parent is IfStatementSyntax or ElseClauseSyntax) {
                if (ConditionalRuleUtils.CheckExceptionForV3022And3063(evaluatorResult, node, virtualValuesContainer, model)) {
                    return;
                }
            }

            // Boolean's ToString gives "True" or "False"; lowering it yields "true" or "false" for
            // the message text.
            var message = string.Format(
                AnalyzerResources.V3022BooleanMessage,
                evaluatorResult.Value.ToString().ToLower()
            );

            var verboseMessage = string.Format(
                AnalyzerResources.V3022BooleanVerboseMessage,
                node.GetNormalizedText(),
                evaluatorResult.Value.ToString().ToLower());

            // The level starts at DefaultLevel and may be raised to 2 by the checks below, or to 3
            // by the guard checks at the end, which run last and so win.
            uint level = DefaultLevel;

            var probablyOrShouldBeUsed = false;

            var variablesCollector = new VariablesAndConstantsCollector(model, node);

            variablesCollector.Visit(node);

            // An expression with no variables at all, only constants, is reported at level 2.
            if (variablesCollector.Variables.Count == 0) {
                level = 2;
            }

            // The unsigned and operator hints below apply only when exactly one variable takes
            // part in the expression.
            if (variablesCollector.Variables.Count == 1) {
                var varVariable = variablesCollector.Variables.First();

                if (varVariable.Type == SpecialType.System_Byte
                    || varVariable.Type == SpecialType.System_UInt16
                    || varVariable.Type == SpecialType.System_UInt32
                    || varVariable.Type == SpecialType.System_UInt64)
                {
                    // Counts relational comparisons in the expression; the unsigned note needs at
                    // least one.
                    var lessThanOrGreaterThanNodeCount = node.DescendantNodesAndSelf().Where(item =>
                        item.IsKind(SyntaxKind.LessThanExpression) ||
                        item.IsKind(SyntaxKind.LessThanOrEqualExpression) ||
                        item.IsKind(SyntaxKind.GreaterThanExpression) ||
                        item.IsKind(SyntaxKind.GreaterThanOrEqualExpression)
                    ).Count();

                    if (lessThanOrGreaterThanNodeCount > 0) {
                        foreach (var constant in variablesCollector.Constants) {
                            if (TypeUtils.HasIntegerType(constant)) {
                                var integer = TypeUtils.ConvertToInteger(constant);

                                // For a single byte, ushort, uint or ulong variable compared with
                                // a literal zero, as in `u >= 0`, the note about unsigned values
                                // is appended and the level becomes 2; only the first zero
                                // constant matters because of the break.
                                if (integer.HasValue && integer.Value == BigInteger.Zero) {
                                    var addString = " Unsigned type value is always >= 0.";

                                    message += addString;
                                    verboseMessage += addString;

                                    level = 2;

                                    break;
                                }
                            }
                        }
                    }
                }

                // Tallies `==`, `!=`, `||` and `&&` across the whole expression, including itself,
                // to choose an operator hint.
                var andCount = 0;
                var orCount = 0;
                var notEqualsCount = 0;
                var equalsCount = 0;

                foreach (var item in node.DescendantNodesAndSelf())
                {
                    switch (item.Kind())
                    {
                        case SyntaxKind.EqualsExpression:
                            equalsCount++;
                            break;
                        case SyntaxKind.NotEqualsExpression:
                            notEqualsCount++;
                            break;
                        case SyntaxKind.LogicalOrExpression:
                            orCount++;
                            break;
                        case SyntaxKind.LogicalAndExpression:
                            andCount++;
                            break;
                    }
                }

                // With `&&` present and no `||` or `!=`, as in `x == 1 && x == 2` (and 1, equals
                // 2), the hint suggests `||`; this is the only hint that sets
                // probablyOrShouldBeUsed.
                if (andCount > 0 && orCount == 0 && notEqualsCount == 0) {
                    var addString = " Probably the '||' operator should be used here.";

                    message += addString;
                    verboseMessage += addString;

                    probablyOrShouldBeUsed = true;
                }

                // With `||` present and no `&&` or `==`, as in `x != 1 || x != 2` (or 1,
                // not-equals 2), the hint suggests `&&`; the two hints exclude each other.
                if (orCount > 0 && andCount == 0 && equalsCount == 0) {
                    var addString = " Probably the '&&' operator should be used here.";

                    message += addString;
                    verboseMessage += addString;
                }
            }

            // A binary expression whose two sides are constants gets level 2. A side that is not
            // constant itself still counts when the receiver of its member or element access is,
            // as in `"abc".Length == 3`.
            var binaryExpressionSyntax = node as BinaryExpressionSyntax;
            if (binaryExpressionSyntax != null)
            {
                var constantValue = model.GetConstantValue(binaryExpressionSyntax.Left);
                if (!constantValue.HasValue
                    && binaryExpressionSyntax.Left is MemberAccessExpressionSyntax memberAccessExpression)
                {
                    constantValue = model.GetConstantValue(memberAccessExpression.Expression);
                }
                if (!constantValue.HasValue
                    && binaryExpressionSyntax.Left is ElementAccessExpressionSyntax elementAccess)
                {
                    constantValue = model.GetConstantValue(elementAccess.Expression);
                }

                var constantValueRight = model.GetConstantValue(binaryExpressionSyntax.Right);
                if (!constantValueRight.HasValue
                    && binaryExpressionSyntax.Right is MemberAccessExpressionSyntax memberAccessExpressionRight)
                {
                    constantValueRight = model.GetConstantValue(memberAccessExpressionRight.Expression);
                }
                if (!constantValueRight.HasValue
                    && binaryExpressionSyntax.Right is ElementAccessExpressionSyntax elementAccessRight)
                {
                    constantValueRight = model.GetConstantValue(elementAccessRight.Expression);
                }

                if (constantValue.HasValue && constantValueRight.HasValue)
                {
                    level = 2;
                }
            }

            // An else-if chain whose conditions all test the same value is not reported at all,
            // even after the message was built.
            if (IsSameValueIfChain(model, node)) {
                return;
            }

            // A comparison on a local with no assigned virtual value, a throw guard, or a
            // defensive null check lowers the report to level 3.
            if (ComparesUntracedLocal(model, node, visitInfoContainer)
                || IsIfThrowGuard(probablyOrShouldBeUsed, evaluatorResult.Value, node)
                || IsConditionalThrowGuard(evaluatorResult.Value, node)
                || IsDefensiveNullCheck(binaryExpressionSyntax, evaluatorResult.Value))
            {
                level = 3;
            }

            // The CWE is 571 when the condition is always true and 570 when it is always false.
            results.AppendError(
                this,
                node,
                message,
                verboseMessage,
                level,
                (uint)(evaluatorResult.Value ? CWEAlwaysTrue : CWEAlwaysFalse)
            );
        }

        void CheckNullableExpression(
            SemanticModelAdapter model,
            VisitInfoContainer visitInfoContainer,
            ExpressionSyntax node,
            string operatorToken,
            AnalysisResults results)
        {
            // Unlike the boolean path, only assert arguments are filtered; every other operand
            // goes straight to virtual value lookup.
            if (node.IsInsideAssertArguments(model))
            {
                return;
            }

            var virtualValuesContainer
                = VirtualValuesUtils.GetReferenceVirtualValue(model, visitInfoContainer, node, true);

            // A report needs both a Set state and a known null flag; an operand whose nullness is
            // undetermined is left alone.
            if (virtualValuesContainer.State == VirtualState.Set)
            {
                if (virtualValuesContainer.IsNull != null)
                {
                    uint cwe;
                    string nullableString;
                    string message;
                    string verbMessage;
                    // An always-null operand means the access or coalesce left side never yields a
                    // value, hence CWE 570. Only "?." gets the dedicated null-conditional message;
                    // "?[]" and "??" share the generic one.
                    if (virtualValuesContainer.IsNull.Value)
                    {
                        cwe = CWEAlwaysFalse;
                        nullableString = "null";
                        if (operatorToken == "?.")
                        {
                            message = string.Format(
                                AnalyzerResources.V3022NullableNullConditionalNullMessage,
                                nullableString,
                                operatorToken);
                            verbMessage = string.Format(
                                AnalyzerResources.V3022NullableNullConditionalNullVerboseMessage,
                                node.GetNormalizedText(),
                                nullableString,
                                operatorToken);
                        }
                        else
                        {
                            message = string.Format(
                                AnalyzerResources.V3022NullableMessage,
                                nullableString,
                                operatorToken);
                            verbMessage = string.Format(
                                AnalyzerResources.V3022NullableVerboseMessage,
                                node.GetNormalizedText(),
                                nullableString,
                                operatorToken);
                        }
                    }
                    else
                    {
                        // skip warn about unused conditional access
                        if (operatorToken == "?." || operatorToken == "?[]")
                        {
                            // A never-null operand of `?.` or `?[]` is not reported, so the
                            // not-null message below is produced only for `??`.
                            return;
                        }

                        cwe = CWEAlwaysTrue;
                        nullableString = "not null";
                        message = string.Format(
                            AnalyzerResources.V3022NullableMessage,
                            nullableString,
                            operatorToken);
                        verbMessage = string.Format(
                            AnalyzerResources.V3022NullableVerboseMessage,
                            node.GetNormalizedText(),
                            nullableString,
                            operatorToken);
                    }

                    // Nullable reports always use DefaultLevel; none of the boolean-path level
                    // adjustments apply here.
                    const uint level = DefaultLevel;

                    results.AppendError(
                        this,
                        node,
                        message,
                        verbMessage,
                        level,
                        cwe);
                }
            }
        }

        bool IsLiteralShortCircuit(ExpressionSyntax node)
        {
            // Matches a literal that decides a short-circuit operator on either side: `false &&
            // x`, `x && false`, `true || x` and `x || true`. A `true && x` form does not match and
            // continues to evaluation.
            if (node is BinaryExpressionSyntax binaryExpression) {
                var left = binaryExpression.Left as LiteralExpressionSyntax;
                var right = binaryExpression.Right as LiteralExpressionSyntax;

                if (left is not null
                    && left.Kind() == SyntaxKind.FalseLiteralExpression
                    && node.Kind() == SyntaxKind.LogicalAndExpression)
                {
                    return true;
                }

                if (right is not null
                    && right.Kind() == SyntaxKind.FalseLiteralExpression
                    && node.Kind() == SyntaxKind.LogicalAndExpression)
                {
                    return true;
                }

                if (left is not null
                    && left.Kind() == SyntaxKind.TrueLiteralExpression
                    && node.Kind() == SyntaxKind.LogicalOrExpression)
                {
                    return true;
                }

                if (right is not null
                    && right.Kind() == SyntaxKind.TrueLiteralExpression
                    && node.Kind() == SyntaxKind.LogicalOrExpression)
                {
                    return true;
                }
            }

            return false;
        }

        //it's for Debug.Assert
        bool IsAssertOrContractCall(InvocationExpressionSyntax node)
        {
            // Takes the last two identifier names inside the invoked expression, so
            // `System.Diagnostics.Debug.Assert` gives Debug and Assert. A bare `Assert(x)` has no
            // descendant identifiers and returns false.
            var identifierList = node.Expression.DescendantNodes().OfType<IdentifierNameSyntax>().ToList();

            if (identifierList.Count < 2) {
                return false;
            }

            var forClassNameText = identifierList[identifierList.Count - 2].Identifier.Text;
            var methodText = identifierList[identifierList.Count - 1].Identifier.Text;

            if (forClassNameText == "Debug"
                && methodText == "Assert") {
                return true;
            }

            if (forClassNameText == "Trace"
                && methodText == "Assert") {
                return true;
            }

            if (forClassNameText == "Contract"
                && methodText == "Assert") {
                return true;
            }

            if (forClassNameText == "Contract"
                && methodText == "Invariant") {
                return true;
            }

            if (forClassNameText == "Contract"
                && methodText == "Requires") {
                return true;
            }

            if (forClassNameText == "Contract"
                && methodText == "Ensures") {
                return true;
            }

            return false;
        }

        // a plain variable or member access, possibly negated
        bool IsPlainVariableOrMember(ExpressionSyntax? expression)
        {
            if (expression == null) {
                return false;
            }

            // Parentheses are skipped first, so `(x)` and `(a.b)` also count as plain.
            if (expression.SkipParenthesize().Kind() is SyntaxKind.IdentifierName or SyntaxKind.SimpleMemberAccessExpression) {
                return true;
            }

            // A negation is plain only when `!` is the outermost node: `!x` and `!(a.b)` match,
            // while the operand itself may still be parenthesized.
            if (expression is PrefixUnaryExpressionSyntax prefixUnaryExpression) {
                if (prefixUnaryExpression.Kind() == SyntaxKind.LogicalNotExpression) {
                    if (prefixUnaryExpression.Operand.SkipParenthesize().Kind() is SyntaxKind.IdentifierName or SyntaxKind.SimpleMemberAccessExpression) {
                        return true;
                    }
                }
            }

            return false;
        }

        // 'if ((true))'
        bool IsBooleanConstant(
            SemanticModelAdapter model,
            ExpressionSyntax expression)
        {
            // A top-level binary expression is never a constant here. A parenthesized one is
            // unwrapped below, though, so `(1 == 2)` is treated as a constant while `1 == 2` is
            // not.
            if (expression is BinaryExpressionSyntax) {
                return false;
            }

            ExpressionSyntax node = expression;

            var parenthesizedExpression = node as ParenthesizedExpressionSyntax;
            var castExpression = node as CastExpressionSyntax;

            // Strips nested parentheses and casts in any mix, so `((bool)(true))` reaches the
            // literal `true` before the constant lookup.
            while (parenthesizedExpression != null || castExpression != null) {
                if (parenthesizedExpression != null) {
                    node = parenthesizedExpression.Expression;
                }

                if (castExpression != null) {
                    node = castExpression.Expression;
                }

                parenthesizedExpression = node as ParenthesizedExpressionSyntax;
                castExpression = node as CastExpressionSyntax;
            }

            var constantValue = model.GetConstantValue(node);

            if (constantValue.HasValue && constantValue.Value is bool) {
                return true;
            }

            return false;
        }

        bool UsesConstVariable(
            SemanticModelAdapter model,
            VisitInfoContainer container,
            ExpressionSyntax expression) {

            // Delegates the test for a const variable inside a binary expression to the shared
            // conditional utilities, passing false for the third flag.
            return ConditionalRuleUtils
                .IsConstVarUsedInBinaryExpression(expression, model, false, container);
        }

        bool ComparesUntracedLocal(
            SemanticModelAdapter model,
            ExpressionSyntax node,
            VisitInfoContainer visitInfoContainer)
        {
            // Returns true when the local behind the identifier has no assigned virtual value for
            // its type. Earlier if conditions in the same member that already test an equal value
            // make it return false first.
            bool Process(IdentifierNameSyntax identifier) {
                SyntaxNode? parent;

                // Walks up to the nearest enclosing member declaration and scans its if statements
                // in document order, stopping at the if whose condition is this node.
                for (parent = node.Parent; parent != null; parent = parent.Parent) {
                    if (parent is MemberDeclarationSyntax memberDeclarationSyntax) {
                        var listIfStatementSyntax = memberDeclarationSyntax.DescendantNodes().OfType<IfStatementSyntax>();

                        foreach (var i in listIfStatementSyntax) {
                            if (i.Condition == node) {
                                break;
                            }

                            foreach (var j in i.Condition.DescendantNodesAndSelf()) {
                                if (SyntaxNodeUtils.CheckNodesSimilarity(model, j, identifier, SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways)) {
                                    return false;
                                }
                            }
                        }

                        break;
                    }
                }

                // Fields, parameters and properties fail this test, so only locals can lower the
                // level through this path.
                if (model.GetSymbol(identifier) is not ILocalSymbol localSymbol) {
                    return false;
                }

                var container = VirtualValuesFinder.Create(
                    model,
                    visitInfoContainer,
                    identifier,
                    visitInfoContainer.Walker.TimeoutAndGlobalCancellationToken)
                    .GetVirtualValuesContainer(identifier);

                var typeSymbol = localSymbol.GetTypeSymbol();
                var specialType = typeSymbol.GetSpecialType();

                // Bool, integer, string and reference locals are each asked through the matching
                // virtual value getter; the first one reporting no assignment returns true. Other
                // value types fall through to false.
                if (specialType == SpecialType.System_Boolean) {
                    var booleanResult = VirtualValuesUtils.GetBooleanVirtualValue(
                        model, container, identifier, false, default, true, true);

                    if (!booleanResult.Assigned) {
                        return true;
                    }
                }

                if (specialType.IsIntegerType()) {
                    var integerResult = VirtualValuesUtils.GetIntegerVirtualValue(
                        model, container, identifier, false, default, true, true, true);

                    if (!integerResult.Assigned) {
                        return true;
                    }
                }

                if (specialType == SpecialType.System_String) {
                    var stringResult = VirtualValuesUtils.GetStringVirtualValue(
                        model, container, identifier, false, default, true, true);

                    if (!stringResult.Assigned) {
                        return true;
                    }
                }

                if (typeSymbol is { IsReferenceType: true }) {
                    var referenceResult = VirtualValuesUtils.GetReferenceVirtualValue(
                        model,
                        container,
                        identifier,
                        false,
                        visitInfoContainer.Walker.TimeoutAndGlobalCancellationToken,
                        true,
                        true);

                    if (!referenceResult.Assigned) {
                        return true;
                    }
                }

                return false;
            }

            // Handles three shapes: `x`, a prefix operator on `x` such as `!x`, and a binary with
            // an identifier on one side and a constant on the other. For `count == 0`, Process
            // runs on `count`.
            if (node is IdentifierNameSyntax identifierNameWithoutUnary
                && Process(identifierNameWithoutUnary)) {
                return true;
            }

            if (node is PrefixUnaryExpressionSyntax prefixUnaryExpression
                && prefixUnaryExpression.Operand is IdentifierNameSyntax identifierName
                && Process(identifierName)) {
                return true;
            }

            if (node is BinaryExpressionSyntax binaryExpression) {
                var constantValue = model.GetConstantValue(binaryExpression.Left);
                var constantValueRight = model.GetConstantValue(binaryExpression.Right);

                if (constantValueRight.HasValue
                    && binaryExpression.Left is IdentifierNameSyntax leftIdentifier
                    && Process(leftIdentifier)) {
                        return true;
                    }

                if (constantValue.HasValue
                    && binaryExpression.Right is IdentifierNameSyntax rightIdentifier
                    && Process(rightIdentifier)) {
                        return true;
                    }
            }

            return false;
        }

        bool IsSameValueIfChain(
            SemanticModelAdapter model,
            SyntaxNode node)
        {
            ExpressionSyntax? nodeExpression = null;
            var parentCount = 0;

            // Checks the current if condition and then climbs through else clauses to the
            // preceding ifs. All non-constant identifiers, member accesses and element accesses
            // must compare equal to the first one found, and the state carries over between
            // conditions.
            while (true) {
                var ifStatementSyntax = node.Parent as IfStatementSyntax;

                if (ifStatementSyntax == null) {
                    return false;
                }

                var listBinaryExpressions = ifStatementSyntax.Condition.DescendantNodesAndSelf().Where(item =>
                    item.IsKind(SyntaxKind.IdentifierName) ||
                    item.IsKind(SyntaxKind.SimpleMemberAccessExpression) ||
                    item.IsKind(SyntaxKind.ElementAccessExpression)
                ).OfType<ExpressionSyntax>();

                foreach (var i in listBinaryExpressions) {
                    var constantValue = model.GetConstantValue(i);

                    if (constantValue.HasValue) {
                        continue;
                    }

                    if (nodeExpression == null) {
                        nodeExpression = i;
                    } else {
                        if (!SyntaxNodeUtils.CompareExpressions(model, nodeExpression, i, SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways)) {
                            return false;
                        }
                    }
                }

                // Returns true only after three linked conditions passed, as in `if (x == 1) …
                // else if (x == 2) … else if (x == 3)` checked at the third. A shorter chain fails
                // the else-clause test and returns false.
                if (parentCount >= 2) {
                    break;
                }

                node = ifStatementSyntax.Parent;

                if (!node.IsKind(SyntaxKind.ElseClause)) {
                    return false;
                }

                parentCount++;
            }

            return true;
        }

        // for 'if (a == 1) { throw new Exception(); }'
        bool IsIfThrowGuard(bool probablyOrShouldBeUsed, bool value, SyntaxNode node)
        {
            // Applies to an always-false condition without the `||` hint whose if body is a throw,
            // or a block holding only a throw, as in `if (a == 1) throw …;`.
            if (!probablyOrShouldBeUsed && !value) {
                if (node.Parent is IfStatementSyntax ifStatement) {
                    if (ifStatement.Statement is ThrowStatementSyntax) {
                        return true;
                    }

                    if (ifStatement.Statement is BlockSyntax blockStatement) {
                        if (blockStatement.Statements.Count == 1 && blockStatement.Statements[0] is ThrowStatementSyntax) {
                            return true;
                        }
                    }
                }
            }
            
            return false;
        }

        bool IsConditionalThrowGuard(bool value, SyntaxNode node)
        {
            // Matches `c ? throw … : v` with `c` always false, or `c ? v : throw …` with `c`
            // always true, so that the throw branch is never taken.
            if (node.Parent is ConditionalExpressionSyntax conditionalExpression && conditionalExpression.Condition.Equals(node)) {
                if (!value && conditionalExpression.WhenTrue is ThrowExpressionSyntax) {
                    return true;
                }
                if (value && conditionalExpression.WhenFalse is ThrowExpressionSyntax) {
                    return true;
                }
            }

            return false;
        }

        bool IsDefensiveNullCheck(BinaryExpressionSyntax? binaryExpression, bool? isAlwaysTrueExpression)
        {
            if (binaryExpression == null) {
                return false;
            }

            // One side must be the null literal, so `x != null` matches while `x != y` does not.
            if (!binaryExpression.Left.IsKind(SyntaxKind.NullLiteralExpression)
                && !(binaryExpression.Right.IsKind(SyntaxKind.NullLiteralExpression)))
            {
                return false;
            }

            // Only `!= null` that is always true or `== null` that is always false counts; the
            // opposite outcomes are reported at their earlier level.
            if (binaryExpression.IsKind(SyntaxKind.NotEqualsExpression) && isAlwaysTrueExpression == true)
            {
                return true;
            }

            if (binaryExpression.IsKind(SyntaxKind.EqualsExpression) && isAlwaysTrueExpression == false)
            {
                return true;
            }

            return false;
        }
    }
}
