/*
 * Looks for integer arithmetic and bitwise operations where one operand's computed value makes the
 * operation pointless, and reports them per declaration. These cases are adding, subtracting,
 * shifting or OR-ing with 0, multiplying or dividing by 1, or AND/OR of two operands that both
 * hold the same single value. Every visited assignment and binary expression is appended to
 * _allExpressions, and ApplyRule3155 may then mark that last entry as a warning and add it to
 * _warningExpressions. Nothing is reported at that point: a method, class or property declaration
 * subscribes a handler to AfterNodeVisit. When that handler runs it drops warnings that look like
 * copy-pasted patterns or that sit in pure multiplication chains, reports the rest and clears all
 * three collections.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using EvbenorReportsLibrary.AnalyzerReport.Enums;
using BelraVex.ObmeRix.Core.VirtualValues;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
    /// <summary>
    /// Combines per-node visits with deferred reporting. The three collections below are shared
    /// state between the visit callbacks and the flush in VisitInfo_AftertDeclaration.
    /// </summary>
    public class V3155CSharpRule : ISingleErrorCodeRule,
        IVisitAssignmentExpressionRule,
        IVisitBinaryExpressionRule,
        IVisitMethodDeclarationRule,
        IVisitClassDeclarationRule,
        IVisitPropertyDeclarationRule
    {
        public const string errorCode = "V3155";

        public string ErrorCode => errorCode;

        public uint Level => 3;

        public uint CWEId => 682;

        public AnalyzerType AnalyzerType => AnalyzerType.CSharp;

        /// <summary>
        /// Holds the same objects that sit in _allExpressions, so setting IsWarning here also
        /// changes the entry in that list.
        /// </summary>
        List<ExpressionSyntaxV3155> _warningExpressions = new List<ExpressionSyntaxV3155>();
        /// <summary>
        /// Every assignment and binary expression visited since the last flush, in visit order. Its
        /// last element is always the node currently being analysed.
        /// </summary>
        List<ExpressionSyntaxV3155> _allExpressions = new List<ExpressionSyntaxV3155>();
        /// <summary>
        /// Rebuilt from _allExpressions at flush time, grouped by syntax kind. Its entries are
        /// fresh copies with IsWarning false and are used only for pattern comparison.
        /// </summary>
        Dictionary<SyntaxKind, List<ExpressionSyntaxV3155>> _allExpressionsByKind = new Dictionary<SyntaxKind, List<ExpressionSyntaxV3155>>();
        public void VisitAssignmentExpression(SemanticModelAdapter model, VisitInfo visitInfo, AssignmentExpressionSyntax node, AnalysisResults results)
        {
            // Must be added before ApplyRule3155 runs, because AddInWarningExpressions marks
            // _allExpressions.Last() rather than searching for the node.
            _allExpressions.Add(new ExpressionSyntaxV3155(node, false));

            // Plain '=' is recorded here but then rejected by IsInterestedOperation. Compound
            // forms such as '+=' are analysed like their binary counterparts.
            ApplyRule3155(model, visitInfo, node.Left, node.Right, node.OperatorToken.Kind(), node);
        }

        public void VisitBinaryExpression(SemanticModelAdapter model, VisitInfo visitInfo, BinaryExpressionSyntax node, AnalysisResults results)
        {
            _allExpressions.Add(new ExpressionSyntaxV3155(node, false));

            ApplyRule3155(model, visitInfo, node.Left, node.Right, node.OperatorToken.Kind(), node);
        }

        public void VisitMethodDeclaration(SemanticModelAdapter model, VisitInfo visitInfo, MethodDeclarationSyntax node, AnalysisResults results)
        {
            // Reporting is deferred to a handler on AfterNodeVisit, so warnings from the whole
            // declaration can be compared against each other before anything is emitted.
            visitInfo.AfterNodeVisit += (s, e) => VisitInfo_AftertDeclaration(results);
        }


        public void VisitClassDeclaration(SemanticModelAdapter model, VisitInfo visitInfo, ClassDeclarationSyntax node, AnalysisResults results)
        {
            visitInfo.AfterNodeVisit += (s, e) => VisitInfo_AftertDeclaration(results);
        }


        public void VisitPropertyDeclaration(SemanticModelAdapter model, VisitInfo visitInfo, PropertyDeclarationSyntax node, AnalysisResults results)
        {
            visitInfo.AfterNodeVisit += (s, e) => VisitInfo_AftertDeclaration(results);
        }

        private void VisitInfo_AftertDeclaration(AnalysisResults results)
        {
            // With no candidate warnings, the collected expressions are discarded so they do not
            // leak into the next declaration.
            if (_warningExpressions.Count == 0)
            {
                _allExpressions.Clear();
                return;
            }
            // Built only when there is something to filter.
            _allExpressionsByKind = ListToDictionary(_allExpressions);
            // Both filters only ever set IsWarning to false, so their order does not change the
            // outcome.
            ExcludePatternCopyPaste();
            ExcludeSimpleMultiplication();

            foreach (var warning in _warningExpressions.Where(e => e.IsWarning))
            {
                // Slot 0 holds the short message and slot 1 the verbose one, as built by
                // GetMessage and ApplyRuleEqual.
                results.AppendError(this, warning.WarningNode, warning.WarningMessages[0], warning.WarningMessages[1]);
            }

            // Resets all shared state so the next declaration starts empty.
            _allExpressions.Clear();
            _allExpressionsByKind.Clear();
            _warningExpressions.Clear();
        }


        private void ApplyRule3155(SemanticModelAdapter model, VisitInfo visitInfo, ExpressionSyntax left, ExpressionSyntax right, SyntaxKind exprOperator, ExpressionSyntax originalNode)
        {
            // Operators such as '=', '%' or '^' leave here without any semantic work.
            if (!IsInterestedOperation(exprOperator)) 
                return;

            // Both the type checks and the value lookup below see the operands as returned by
            // SkipParenthesizeCastAndAs.
            left = left.SkipParenthesizeCastAndAs();
            right = right.SkipParenthesizeCastAndAs();
            // Skips non-integer operands, enums, unit tests, user-defined operators and Contracts
            // calls before any value analysis.
            if (DiagnosticExceptions(model, originalNode, left, right))
                return;

            // Each result is a list of IntegerRange. A single range whose Low equals its High
            // means the operand is known to hold exactly one value.
            var leftRangesValue = VirtualValuesUtils.GetIntegerVirtualValue(model, visitInfo.ParentContainer, left).GetRanges();
            var rightRangesValue = VirtualValuesUtils.GetIntegerVirtualValue(model, visitInfo.ParentContainer, right).GetRanges();

            // For '&' only identical operands matter, because AND with 0 is not in the zero check.
            if (exprOperator == SyntaxKind.AmpersandEqualsToken || exprOperator == SyntaxKind.AmpersandToken)
            {
                ApplyRuleEqual(left, originalNode, leftRangesValue, rightRangesValue);
            }
            else if (exprOperator == SyntaxKind.BarToken || exprOperator == SyntaxKind.BarEqualsToken)
            {
                // '|' is checked twice, for identical operands and for OR with 0, so one
                // expression can be marked by both checks.
                ApplyRuleEqual(left, originalNode, leftRangesValue, rightRangesValue);
                ApplyRuleZeroOrOne(model, left, right, exprOperator, originalNode, leftRangesValue, rightRangesValue, 0);
            }
            else if (IsSenselessOperatorWithZero(exprOperator))
            {
                // Covers '+', '-' and the shifts: for example, if b's ranges are exactly [0,0],
                // then a + b or a << b is flagged.
                ApplyRuleZeroOrOne(model, left, right, exprOperator, originalNode, leftRangesValue, rightRangesValue, 0);
            }
            else if (exprOperator == SyntaxKind.AsteriskToken ||
                     exprOperator == SyntaxKind.AsteriskEqualsToken ||
                     exprOperator == SyntaxKind.SlashToken ||
                     exprOperator == SyntaxKind.SlashEqualsToken)
            {
                // The last argument is the value compared against, here 1, not a bit length.
                ApplyRuleZeroOrOne(model, left, right, exprOperator, originalNode, leftRangesValue, rightRangesValue, 1);
            }
        }

        private void ApplyRuleEqual(ExpressionSyntax node, ExpressionSyntax expr, List<IntegerRange> leftRangesValue, List<IntegerRange> rightRangesValue)
        {
            // Requires one range per side, each collapsed to a point, with the points equal. Left
            // [5,5] with right [5,5] is flagged; left [5,5] with right [4,6] is not.
            if (leftRangesValue.Count == 1 && rightRangesValue.Count == 1 &&
                leftRangesValue[0].Low == rightRangesValue[0].Low &&
                leftRangesValue[0].High == rightRangesValue[0].High &&
                leftRangesValue[0].Low == leftRangesValue[0].High &&
                rightRangesValue[0].Low == rightRangesValue[0].High)
            {
                string message = AnalyzerResources.V3155MessageEqual;
                string verboseMessage = String.Format(AnalyzerResources.V3155MessageEqualVerbose, expr.GetNormalizedText());
                // The left operand is stored as the node the warning points at.
                AddInWarningExpressions(expr, node, new string[2] { message, verboseMessage });
            }
        }

        private void ApplyRuleZeroOrOne(SemanticModelAdapter model, ExpressionSyntax left, ExpressionSyntax right, SyntaxKind exprOperator, ExpressionSyntax originalNode, List<IntegerRange> leftRangesValue, List<IntegerRange> rightRangesValue, int bitLength)
        {
            // Both sides are evaluated, but at most one warning is recorded per expression, and
            // the right operand wins.
            bool isRightCondition = CheckOperationForSpecificValue(model, right, rightRangesValue, bitLength);
            bool isLeftCondition = CheckOperationForSpecificValue(model, left, leftRangesValue, bitLength);

            // Skipped when the operand is the variable being assigned. In total = total + step, a
            // total known to be 0 produces no warning on that side.
            if (isRightCondition && !IsAssignmentPattern(model, right))
            {
                AddInWarningExpressions(originalNode, right, GetMessage(originalNode, bitLength, right));
            }
            else if (isLeftCondition && IsCommutativeOperation(exprOperator) && !IsAssignmentPattern(model, left))
            {
                AddInWarningExpressions(originalNode, left, GetMessage(originalNode, bitLength, left));
            }
        }

        private static bool CheckOperationForSpecificValue(SemanticModelAdapter model, ExpressionSyntax node, List<IntegerRange> rangesValue, int checkValue)
        {
            // Literals are not treated as constants by IsConstValue, so x + 0 is still flagged,
            // whereas adding a named constant whose value is 0 is not.
            return rangesValue.Count == 1 &&
                   rangesValue[0].Low == checkValue && rangesValue[0].High == checkValue &&
                   !IsConstValue(model, node);
        }

        private static bool IsAssignmentPattern(SemanticModelAdapter model, ExpressionSyntax node)
        {
            // Uses the nearest enclosing assignment and compares its target with the operand by
            // value.
            var assignment = node.UpTo<AssignmentExpressionSyntax>();
            return assignment != null && model.AreNodesTheSameVariable(assignment.Left, node, SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways);
        }

        private static string[] GetMessage(ExpressionSyntax expr, int valueVariable, ExpressionSyntax node)
        {
            // For a literal operand the short and verbose slots carry the same text.
            if (node.IsLiteral())
            {
                string message = string.Format(AnalyzerResources.V3155MessageLiteral, node.GetNormalizedText());
                return new string[2] { message, message };
            }
            // valueVariable is the 0 or 1 the operand matched.
            string cutMessage = String.Format(AnalyzerResources.V3155Message, node.GetNormalizedText(), valueVariable);
            string verboseMessage = String.Format(AnalyzerResources.V3155MessageVerbose, expr.GetNormalizedText(), node.GetNormalizedText(), valueVariable);
            return new string[2] { cutMessage, verboseMessage };
        }

        private bool DiagnosticExceptions(SemanticModelAdapter model, ExpressionSyntax originalNode, ExpressionSyntax left, ExpressionSyntax right)
        {
            // Unless both operand types pass TypeUtils.IsIntegerType, the expression is out of
            // scope.
            if (!TypeUtils.IsIntegerType(model.GetTypeSymbol(left)?.SpecialType) || !TypeUtils.IsIntegerType(model.GetTypeSymbol(right)?.SpecialType))
                return true;

            if (IsEnum(model, left) || IsEnum(model, right))
                return true;

            if (originalNode.IsInsideUnitTestMarked(model))
                return true;

            // An expression that binds to a user-defined operator method is not built-in
            // arithmetic and is excluded.
            var methodSymbol = model.GetSymbol(originalNode) as IMethodSymbol;
            if (methodSymbol != null && methodSymbol.MethodKind == MethodKind.UserDefinedOperator)
                return true;

            if (IsContract(model, originalNode))
                return true;

            return false;
        }

        private static bool IsInterestedOperation(SyntaxKind exprOperator)
        {
            return exprOperator == SyntaxKind.PlusToken ||
                   exprOperator == SyntaxKind.PlusEqualsToken ||
                   exprOperator == SyntaxKind.MinusToken ||
                   exprOperator == SyntaxKind.MinusEqualsToken ||
                   exprOperator == SyntaxKind.BarToken ||
                   exprOperator == SyntaxKind.BarEqualsToken ||
                   exprOperator == SyntaxKind.GreaterThanGreaterThanToken ||
                   exprOperator == SyntaxKind.GreaterThanGreaterThanEqualsToken ||
                   exprOperator == SyntaxKind.LessThanLessThanToken ||
                   exprOperator == SyntaxKind.LessThanLessThanEqualsToken ||
                   exprOperator == SyntaxKind.SlashToken ||
                   exprOperator == SyntaxKind.SlashEqualsToken ||
                   exprOperator == SyntaxKind.AsteriskToken ||
                   exprOperator == SyntaxKind.AsteriskEqualsToken ||
                   exprOperator == SyntaxKind.AmpersandToken ||
                   exprOperator == SyntaxKind.AmpersandEqualsToken;
        }

        private static bool IsSenselessOperatorWithZero(SyntaxKind exprOperator)
        {
            return exprOperator == SyntaxKind.PlusToken ||
                   exprOperator == SyntaxKind.PlusEqualsToken ||
                   exprOperator == SyntaxKind.MinusToken ||
                   exprOperator == SyntaxKind.MinusEqualsToken ||
                   exprOperator == SyntaxKind.GreaterThanGreaterThanToken ||
                   exprOperator == SyntaxKind.GreaterThanGreaterThanEqualsToken ||
                   exprOperator == SyntaxKind.LessThanLessThanToken ||
                   exprOperator == SyntaxKind.LessThanLessThanEqualsToken;
        }

        private static bool IsCommutativeOperation(SyntaxKind exprOperator)
        {
            return exprOperator == SyntaxKind.PlusToken ||
                   exprOperator == SyntaxKind.AsteriskToken ||
                   exprOperator == SyntaxKind.AmpersandToken ||
                   exprOperator == SyntaxKind.BarToken;
        }

        private static bool IsConstValue(SemanticModelAdapter model, ExpressionSyntax node)
        {
            // For a member access, a constant value on either the member name or its qualifier
            // counts.
            if (node is MemberAccessExpressionSyntax mbr)
                return model.GetConstantValue(mbr.Name).HasValue || model.GetConstantValue(mbr.Expression).HasValue;
            // A literal is deliberately not a constant here, so literal operands still reach the
            // 0/1 checks.
            return model.GetConstantValue(node).HasValue && !node.IsLiteral();
        }

        private static bool IsEnum(SemanticModelAdapter model, ExpressionSyntax node)
        {
            // Operands inside an enum declaration, such as member initializers, are excluded even
            // when the operand itself is not an enum.
            if (SuspiciousMethodUtils.IsEnum(node, model))
                return true;
            if (node.UpTo<EnumDeclarationSyntax>() != null)
                return true;
            return false;
        }

        private static bool IsContract(SemanticModelAdapter model, ExpressionSyntax node)
        {
            // Only the nearest enclosing invocation is examined; its symbol string must start with
            // "System.Diagnostics.Contracts".
            if (node.UpToKind(SyntaxKind.InvocationExpression) is InvocationExpressionSyntax invocation)
            {
                var symbolName = model.GetSymbol(invocation)?.OriginalDefinition.GetCachedSymbolString();
                return symbolName?.StartsWith("System.Diagnostics.Contracts") == true;
            }
            return false;
        }

        private void ExcludePatternCopyPaste()
        {
            // Suppresses a warning when another expression of the same kind in the declaration
            // shares an operand text. In a = x + 0; b = x + 4; both additions have left operand x,
            // so the first is not reported.
            foreach (var warning in _warningExpressions)
            {
                if (!_allExpressionsByKind.TryGetValue(warning.Expression.Kind(), out var samePatternByKind))
                    continue;
                if (warning.Expression is BinaryExpressionSyntax binExprWarning)
                {
                    // Only binary expressions of the same kind as the warning are compared.
                    // PatternCompare excludes the warning's own node by reference.
                    foreach (var binExpr in samePatternByKind.Select(e => e.Expression).Where(e => e is BinaryExpressionSyntax).Select(e => e as BinaryExpressionSyntax))
                    {
                        if (!PatternCompare(binExprWarning, binExpr))
                            continue;
                        warning.IsWarning = false;
                        break;
                    }
                }
                else if (warning.Expression is AssignmentExpressionSyntax asgExprWarning)
                {
                    // Assignments match on their target text alone, so x += 0 next to x += step is
                    // suppressed.
                    foreach (var asgExpr in samePatternByKind.Select(e => e.Expression).Where(e => e is AssignmentExpressionSyntax).Select(e => e as AssignmentExpressionSyntax))
                    {
                        if (!PatternCompare(asgExprWarning, asgExpr))
                            continue;
                        warning.IsWarning = false;
                        break;
                    }
                }
            }
        }

        private void ExcludeSimpleMultiplication()
        {
            // Returns true only if the topmost binary ancestor, reached through parentheses, heads
            // a tree whose binary nodes are all multiplications.
            bool IsOnlymultiplication(BinaryExpressionSyntax originalBinaryExpression)
            {
                var topParent = originalBinaryExpression;
                // Climbs while the parent is a binary expression, so in (a + b) * 1 the top is the
                // multiplication.
                while (topParent!.SkipParenthesize().Parent is BinaryExpressionSyntax binaryExpressionSyntax)
                {
                    topParent = binaryExpressionSyntax;
                }

                var expressionSyntaxes = new Queue<BinaryExpressionSyntax>();
                expressionSyntaxes.Enqueue(topParent);
                while (expressionSyntaxes.Count != 0)
                {
                    var binaryExpressionSyntax = expressionSyntaxes.Dequeue();
                    // Any non-multiply binary node in the tree keeps the warning. The (a + b)
                    // child makes (a + b) * 1 return false, while a * b * 1 returns true.
                    if (!binaryExpressionSyntax.IsKind(SyntaxKind.MultiplyExpression))
                        return false;
                    if (binaryExpressionSyntax.Left.SkipParenthesize() is BinaryExpressionSyntax leftSyntax)
                    {
                        expressionSyntaxes.Enqueue(leftSyntax);
                    }

                    if (binaryExpressionSyntax.Right.SkipParenthesize() is BinaryExpressionSyntax rightSyntax)
                    {
                        expressionSyntaxes.Enqueue(rightSyntax);
                    }
                }

                return true;

            }

            // Only binary warnings are examined; assignments like x *= 1 and divisions like x / 1
            // are left as they are.
            foreach (var warning in _warningExpressions)
            {
                if (warning.Expression is BinaryExpressionSyntax binaryExpr)
                    if (IsOnlymultiplication(binaryExpr))
                        warning.IsWarning = false;
            }
        }

        private bool PatternCompare(BinaryExpressionSyntax warningBinExpr, BinaryExpressionSyntax patternExpr)
        {
            // Two binary expressions match if either their left or their right operands have the
            // same normalized text.
            return !ReferenceEquals(warningBinExpr, patternExpr) && (warningBinExpr.Left.GetNormalizedText() == patternExpr.Left.GetNormalizedText()
                || warningBinExpr.Right.GetNormalizedText() == patternExpr.Right.GetNormalizedText());
        }

        private bool PatternCompare(AssignmentExpressionSyntax warningAsgExpr, AssignmentExpressionSyntax patternExpr)
        {
            // Two assignments match if their targets have the same normalized text.
            return !ReferenceEquals(warningAsgExpr, patternExpr) && (warningAsgExpr.Left.GetNormalizedText() == patternExpr.Left.GetNormalizedText());
        }

        private Dictionary<SyntaxKind, List<ExpressionSyntaxV3155>> ListToDictionary(List<ExpressionSyntaxV3155> list)
        {
            // Each entry is a new wrapper with IsWarning false, so filtering never changes these
            // copies.
            var dict = new Dictionary<SyntaxKind, List<ExpressionSyntaxV3155>>();
            foreach (var warning in list)
            {
                if (dict.TryGetValue(warning.Expression.Kind(), out var sameKindValue))
                    sameKindValue.Add(new ExpressionSyntaxV3155(warning.Expression, false));
                else
                    dict.Add(warning.Expression.Kind(), new List<ExpressionSyntaxV3155>() { new ExpressionSyntaxV3155(warning.Expression, false) });
            }
            return dict;
        }

        private void AddInWarningExpressions(ExpressionSyntax expr, ExpressionSyntax warningNode, string[] messages)
        {
            // Always targets the most recently visited expression, which is the one the visit
            // method has just recorded.
            var res = _allExpressions.Last();
            res.IsWarning = true;
            res.WarningNode = warningNode;
            res.WarningMessages = messages;
            _warningExpressions.Add(res);
        }

        /// <summary>
        /// Pairs a syntax node with its warning state: the flag, the node to point at, and the
        /// short and verbose messages.
        /// </summary>
        private class ExpressionSyntaxV3155
        {
            public ExpressionSyntax Expression;
            public bool IsWarning;
            public ExpressionSyntax WarningNode;
            public string[] WarningMessages;

            public ExpressionSyntaxV3155(ExpressionSyntax expression, bool warning)
            {
                Expression = expression;
                IsWarning = warning;
                WarningNode = null;
                WarningMessages = null;
            }
        }
    }
}
