/*
 * Reports boolean subexpressions whose value the virtual-value analysis finds to be always true or
 * always false. An outermost boolean binary expression starts a session. VisitBinaryExpression
 * stores an empty list of (node, result) pairs in its tag and subscribes
 * AfterInitialBinaryExpression. Nested binary, identifier, member access, prefix unary and
 * invocation nodes then go through ApplyRule, which filters out constant-like and assert-related
 * cases and appends each evaluated result. When the root's visit ends, only the innermost recorded
 * nodes are reported. The Disable flag is shared state: it is set on the skip paths and cleared
 * again by the after-visit handlers.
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
using BelraVex.ObmeRix.Core.VirtualValues;
using BelraVex.ObmeRix.Rules.RulesUtils;

using EvbenorReportsLibrary.AnalyzerReport;
using Enums = EvbenorReportsLibrary.AnalyzerReport.Enums;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
    public class V3063CSharpRule :
        ISingleErrorCodeRule,
        IVisitBinaryExpressionRule,
        IVisitIdentifierNameRule,
        IVisitPrefixUnaryExpressionRule,
        IVisitMemberAccessExpressionRule,
        IVisitArgumentListRule,
        IVisitInvocationExpressionRule,
        IDisableableRule
    {
        public const string errorCode = "V3063";
        /// <summary>
        /// The reported CWE id is chosen per finding from the evaluated result: 571 for always
        /// true, 570 for always false.
        /// </summary>
        private const uint CWEIdAlwaysTrue = 571;
        private const uint CWEIdAlwaysFalse = 570;

        public Enums.AnalyzerType AnalyzerType => Enums.AnalyzerType.CSharp;
        public bool Disable { get; set; }
        public string ErrorCode => errorCode;
        public uint Level => 2;
        /// <summary>
        /// The rule-level id stays 0 because each AppendError call passes one of the two constants
        /// above instead.
        /// </summary>
        public uint CWEId => 0;

        public void VisitBinaryExpression(
            SemanticModelAdapter model,
            VisitInfo visitInfo,
            BinaryExpressionSyntax node,
            AnalysisResults results)
        {
            // A non-null list means an enclosing boolean binary expression has already opened a
            // session. This node is then evaluated as one of its subexpressions rather than as a
            // new root.
            var evaluatedNodesContainer = visitInfo.ParentContainer
                                                   .GetLastTag<List<Tuple<SyntaxNode, bool>>>(this);

            if (evaluatedNodesContainer != null)
            {
                ApplyRule(node, model, evaluatedNodesContainer, visitInfo.ParentContainer,
                          visitInfo, doNotDescend: false);
            }
            else
            {
                // With no session open, only an operator accepted by IsBoolOperation starts one;
                // other binary expressions are ignored entirely.
                if (!node.OperatorToken.IsBoolOperation())
                {
                    return;
                }

                // The tag and the handler are set before the skip checks below.
                // AfterInitialBinaryExpression therefore still runs on every early return, and it
                // is what sets Disable back to false.
                evaluatedNodesContainer = new();
                visitInfo.Tag.Set(this, evaluatedNodesContainer);
                visitInfo.AfterNodeVisit += AfterInitialBinaryExpression;

                // Пропуск выражений с директивами препроцессора.
                var isFound = node.DescendantTrivia().Any(trivia => trivia.IsKind(SyntaxKind.IfDirectiveTrivia)
                                                                 || trivia.IsKind(SyntaxKind.ElseDirectiveTrivia)
                                                                 || trivia.IsKind(SyntaxKind.EndIfDirectiveTrivia));
                // Code split by #if/#else/#endif can look constant for one build configuration, so
                // the whole root is skipped.
                if (isFound)
                {
                    Disable = true;
                    return;
                }

                //Пропуск строк с ассертами
                if (node.ParentSkippingParenthesized() is ArgumentSyntax argument &&
                    argument.Parent?.Parent is InvocationExpressionSyntax invocationExpression)
                {
                    // This matches when any name among the call's expressions contains "assert",
                    // ignoring case. For example, a == b passed to Debug.Assert skips the whole
                    // root.
                    var isAssert = invocationExpression.GetAllExpressions(WrappingExpressions.None,
                                                                          AllExpressionsOptions.ReturnFirstElement)
                                                       .Any(expression =>
                                                       {
                                                           string? method = expression.GetTokenName();
                                                           if (method is null)
                                                               return false;

                                                           return method.ToString()
                                                               .ToLower()
                                                               .Contains("assert");
                                                       });

                    if (isAssert)
                    {
                        Disable = true;
                        return;
                    }
                }

                //Пропуск во избежание фолс позитивов. 
                if (node.DescendantNodes().OfType<BinaryExpressionSyntax>().Count() > 20)
                {
                    Disable = true;
                    return;
                }
            }
        }

        public void VisitIdentifierName(
            SemanticModelAdapter model,
            VisitInfo visitInfo,
            IdentifierNameSyntax node,
            AnalysisResults results)
        {
            // Identifiers are evaluated only inside an open session; a standalone identifier never
            // starts one.
            var evaluatedNodesContainer = visitInfo.ParentContainer
                                                   .GetLastTag<List<Tuple<SyntaxNode, bool>>>(this);

            if (evaluatedNodesContainer != null)
            {
                ApplyRule(node, model, evaluatedNodesContainer, visitInfo.ParentContainer,
                          visitInfo, doNotDescend: false);
            }
        }

        public void VisitMemberAccessExpression(
            SemanticModelAdapter model,
            VisitInfo visitInfo,
            MemberAccessExpressionSyntax node,
            AnalysisResults results)
        {
            var evaluatedNodesContainer = visitInfo.ParentContainer
                                                   .GetLastTag<List<Tuple<SyntaxNode, bool>>>(this);

            if (evaluatedNodesContainer != null)
            {
                // With doNotDescend set, ApplyRule sets Disable until this node's visit ends. The
                // parts of a member access such as obj.Flag are therefore not evaluated again on
                // their own.
                ApplyRule(node, model, evaluatedNodesContainer, visitInfo.ParentContainer,
                          visitInfo, doNotDescend: true);
            }
        }

        /// <summary>
        /// Subscribed by ApplyRule for member access nodes; it only clears Disable once that node's
        /// visit ends.
        /// </summary>
        private void EnableRule(
            object sender,
            AfterBlockVisitEventArgs e)
        {
            Disable = false;
        }

        public void VisitPrefixUnaryExpression(
           SemanticModelAdapter model,
           VisitInfo visitInfo,
           PrefixUnaryExpressionSyntax node,
           AnalysisResults results)
        {
            var evaluatedNodesContainer = visitInfo.ParentContainer
                                                   .GetLastTag<List<Tuple<SyntaxNode, bool>>>(this);

            if (evaluatedNodesContainer != null)
            {
                ApplyRule(node, model, evaluatedNodesContainer, visitInfo.ParentContainer,
                          visitInfo, doNotDescend: false);
            }
        }

        public void VisitInvocationExpression(
            SemanticModelAdapter model,
            VisitInfo visitInfo,
            InvocationExpressionSyntax node,
            AnalysisResults results)
        {
            var evaluatedNodesContainer = visitInfo.ParentContainer
                                                   .GetLastTag<List<Tuple<SyntaxNode, bool>>>(this);

            if (evaluatedNodesContainer != null)
            {
                ApplyRule(node, model, evaluatedNodesContainer, visitInfo.ParentContainer,
                          visitInfo, doNotDescend: false);
            }
        }

        public void VisitArgumentList(
            SemanticModelAdapter model,
            VisitInfo visitInfo,
            ArgumentListSyntax node,
            AnalysisResults results)
        {
            var evaluatedNodesContainer = visitInfo.ParentContainer
                                                   .GetLastTag<List<Tuple<SyntaxNode, bool>>>(this);

            if (evaluatedNodesContainer != null)
            {
                // Stores null as this rule's tag on the argument list, while the visitors above
                // act only when the list they look up is non-null.
                visitInfo.Tag.Set(this, null);
            }
        }

        private void ApplyRule(
            ExpressionSyntax node,
            SemanticModelAdapter model,
            List<Tuple<SyntaxNode, bool>> evaluatedNodesContainer,
            VisitInfoContainer infoContainer,
            VisitInfo visitInfo,
            bool doNotDescend = false)
        {
            // Each gate below can only turn the flag off. Evaluation and recording happen only if
            // the node passes all of them.
            bool isAlwaysCorrect = true;

            var type = model.GetTypeSymbol(node);
            // Only expressions whose type is bool are candidates. Nullable bool and untyped nodes
            // stop here.
            if (type is null || type.SpecialType != SpecialType.System_Boolean)
            {
                isAlwaysCorrect = false;
            }

            if (isAlwaysCorrect)
            {
                if (node.IsInsideAssertArguments(model))
                    isAlwaysCorrect = false;
            }

            if (isAlwaysCorrect)
            {
                // Member access shares CheckIdentifier with plain identifiers. The fallback arms
                // keep any other kind as a candidate, but the five visitors only ever pass the
                // listed kinds.
                isAlwaysCorrect = node switch
                {
                    BinaryExpressionSyntax or IdentifierNameSyntax or
                    MemberAccessExpressionSyntax or PrefixUnaryExpressionSyntax or
                    InvocationExpressionSyntax
                        => node switch
                        {
                            BinaryExpressionSyntax binExpr =>
                            CheckBinaryExpression(binExpr, model, infoContainer),

                            IdentifierNameSyntax idendNameSyntax
                            => CheckIdentifier(idendNameSyntax, model),

                            MemberAccessExpressionSyntax accessSyntax
                            => CheckIdentifier(accessSyntax, model),

                            PrefixUnaryExpressionSyntax preSyntax
                            => CheckUnaryExpression(preSyntax, model),

                            InvocationExpressionSyntax invocationSyntax
                            => CheckInvocation(invocationSyntax, model),

                            _ => true
                        },
                    _ => true
                };
            }

            if (isAlwaysCorrect)
            {
                // For !x the operand x is not recorded. The enclosing ! expression is evaluated
                // instead, through its own PrefixUnaryExpression visit.
                if (IsChildOfNotExpression(node))
                {
                    isAlwaysCorrect = false;
                }
            }

            if (isAlwaysCorrect)
            {
                var virtualValuesContainer = VirtualValuesFinder
                                                   .Create(model, infoContainer, node,
                                                           visitInfo.ParentContainer.Walker
                                                           .TimeoutAndGlobalCancellationToken)
                                                   .GetVirtualValuesContainer(node);

                var evaluator =
                    new BooleanVirtualValuesEvaluator(model, node, virtualValuesContainer);

                bool? result = evaluator.Evaluate();

                // A null result means the evaluator could not decide. Decided results are still
                // dropped when the shared V3022/V3063 exception check matches.
                if (!ConditionalRuleUtils.CheckExceptionForV3022And3063(result, node,
                                                 virtualValuesContainer, model) && result is not null)
                {
                    evaluatedNodesContainer.Add(new Tuple<SyntaxNode, bool>(node, result.Value));
                }
            }

            // This runs whether or not the node was recorded, so a member access always pauses the
            // rule for its subtree.
            if (doNotDescend)
            {
                Disable = true;
                visitInfo.AfterNodeVisit += EnableRule;
            }
        }

        /// <summary>
        /// Returns false to exclude the call. Only the method name is compared, not the containing
        /// type, so a call like string.IsNullOrEmpty(Prefix) is excluded when Prefix is a const
        /// field or local. Any other call stays a candidate.
        /// </summary>
        private bool CheckInvocation(InvocationExpressionSyntax invocation, SemanticModelAdapter model)
        {
            string? metodName = invocation.GetTokenName()?.ToString();
            if (metodName != null)
            {
                if (metodName is "IsNullOrEmpty" or "IsNullOrWhiteSpace")
                {
                    var expr = invocation?.ArgumentList.Arguments.FirstOrDefault()?.Expression.SkipParenthesize();

                    if (expr != null)
                    {
                        ISymbol? symbol = model.GetSymbol(expr);

                        if (symbol != null)
                        {
                            if (symbol is IFieldSymbol { IsConst: true } or ILocalSymbol { IsConst: true })
                            {
                                return false;
                            }
                        }
                    }
                }
            }
            return true;
        }

        private bool UsesConstVariable(SemanticModelAdapter model,
            VisitInfoContainer container, ExpressionSyntax expression)
        {
            return ConditionalRuleUtils.IsConstVarUsedInBinaryExpression(expression, model,
                                                                         isStatic: false, container);
        }

        /// <summary>
        /// Returns false when the binary expression should not be evaluated, and true when it stays
        /// a candidate.
        /// </summary>
        bool CheckBinaryExpression(BinaryExpressionSyntax binaryExpression, SemanticModelAdapter model, VisitInfoContainer visitInfoContainer)
        {
            IEnumerable<SyntaxNode> descendants = binaryExpression.DescendantNodesAndSelf();
            // A bool literal anywhere inside excludes the expression, for example flag && true,
            // because the constant value is written out.
            var isHasLiteral = descendants.OfType<LiteralExpressionSyntax>()
                                          .Any(literal => literal.Kind() == SyntaxKind.TrueLiteralExpression
                                                      || literal.Kind() == SyntaxKind.FalseLiteralExpression);
            if (isHasLiteral)
                return false;

            if (UsesConstVariable(model, visitInfoContainer, binaryExpression))
                return false;

            // Any token name containing "debug", ignoring case, marks the expression as debug-only
            // logic.
            var isHasDebug = descendants.Any(desc =>
                                                desc is ExpressionSyntax expression && expression.GetTokenName()
                                                            .ToString().ToLower()
                                                            .Contains("debug"));
            if (isHasDebug)
            {
                return false;
            }

            // Return if this is a comparison of two numeric or character literals
            if (binaryExpression.Kind() == SyntaxKind.EqualsExpression ||
                binaryExpression.Kind() == SyntaxKind.NotEqualsExpression)
            {
                // Only == and != are covered. 1 == 2 and 'a' != 'b' are excluded, but 1 < 2 is not
                // handled here.
                if (binaryExpression.Left.SkipParenthesize().Kind() == SyntaxKind.CharacterLiteralExpression ||
                    binaryExpression.Left.SkipParenthesize().Kind() == SyntaxKind.NumericLiteralExpression)
                {
                    if (binaryExpression.Right.SkipParenthesize().Kind() == SyntaxKind.CharacterLiteralExpression ||
                        binaryExpression.Right.SkipParenthesize().Kind() == SyntaxKind.NumericLiteralExpression)
                    {
                        return false;
                    }
                }
            }

            // A null comparison is excluded when the compared side's reference value carries a
            // ReferenceRelatedToVarAnnotation. The null literal is tested on each side separately.
            if (binaryExpression.Left.IsKind(SyntaxKind.NullLiteralExpression) &&
                HasReferenceRelatedToVar(binaryExpression.Right, visitInfoContainer, model))
            {
                return false;
            }

            if (binaryExpression.Right.IsKind(SyntaxKind.NullLiteralExpression) &&
                HasReferenceRelatedToVar(binaryExpression.Left, visitInfoContainer, model))
            {
                return false;
            }

            return true;
        }

        private static bool HasReferenceRelatedToVar(
            ExpressionSyntax expression,
            VisitInfoContainer container,
            SemanticModelAdapter model)
        {
            var symbol = model.GetSymbol(expression);

            // Only plain identifiers, fields and properties that TypeUtils treats as trivial are
            // looked up. GetValueOrDefault turns an undecided answer into false.
            bool needToCheck =
                expression is IdentifierNameSyntax ||
                symbol is not null && symbol.Kind == SymbolKind.Field ||
                symbol is IPropertySymbol propertySymbol
                && TypeUtils.IsTrivialProperty(model, propertySymbol, false).GetValueOrDefault();

            if (needToCheck)
            {
                // The annotation check reads the reference virtual value of the expression at this
                // point, using the container of the current visit.
                var virtualValues = VirtualValuesUtils.GetReferenceVirtualValue(model, container, expression, true);
                return virtualValues.Annotations.OfType<ReferenceRelatedToVarAnnotation>().Any();
            }
            return false;
        }

        private bool CheckIdentifier(ExpressionSyntax node, SemanticModelAdapter model)
        {
            var symbol = model.GetSymbol(node);
            // Readonly fields are excluded like const ones, so a static readonly bool flag is
            // never reported even when its value is known.
            if (symbol is IFieldSymbol { IsConst: true } or IFieldSymbol { IsReadOnly: true })
                return false;
            if (symbol as ILocalSymbol is { IsConst: true })
                return false;

            return true;
        }

        private bool CheckUnaryExpression(
            PrefixUnaryExpressionSyntax prefixExpression,
            SemanticModelAdapter model)
        {
            // Parentheses are skipped first, so !(true) counts as a literal operand and is
            // excluded.
            var node = prefixExpression.Operand.SkipParenthesize();

            if (node is LiteralExpressionSyntax)
                return false;

            // Identifier, member access and invocation operands reuse the same exclusions as when
            // those nodes are checked directly.
            if (node is IdentifierNameSyntax)
                return CheckIdentifier(node as IdentifierNameSyntax, model);

            if (node is MemberAccessExpressionSyntax)
            {
                return CheckIdentifier(node as MemberAccessExpressionSyntax, model);
            }

            if (node is InvocationExpressionSyntax)
            {
                return CheckInvocation(node as InvocationExpressionSyntax, model);
            }

            return true;
        }

        private bool IsChildOfNotExpression(ExpressionSyntax node)
        {
            // Only the nearest non-parenthesized parent is examined. Both !x and !(x) make x a
            // child, but a deeper parent such as !(x && y) does not affect x.
            var parent = node.ParentSkippingParenthesized();

            if (parent is PrefixUnaryExpressionSyntax parentExpr &&
                parentExpr.OperatorToken.IsKind(SyntaxKind.ExclamationToken))
            {
                return true;
            }

            return false;
        }

        private void AfterInitialBinaryExpression(object? sender, AfterBlockVisitEventArgs e)
        {
            // Cleared first, so a root skipped in VisitBinaryExpression does not leave the rule
            // disabled for later code.
            Disable = false;

            var evaluatedNodesContainer = e.VisitInfo.Tag.Get<List<Tuple<SyntaxNode, bool>>>(this);
            if (evaluatedNodesContainer == null)
                return;

            // Keeps only entries that contain no other recorded node. If both a and a && b were
            // recorded, a && b is dropped and only a is reported. Each entry is compared with all
            // others.
            var filteredExpressions = evaluatedNodesContainer.Where(
                expression => !evaluatedNodesContainer.Any(otherExpression =>
                    expression.Item1 != otherExpression.Item1 &&
                    expression.Item1.Contains(otherExpression.Item1)));

            foreach (var (node, result) in filteredExpressions)
            {
                var level = Level;
                // Defensive null checks are lowered from level 2 to level 3.
                if (IsDefensiveNullCheck(node, result))
                {
                    level = 3;
                }

                // The result is lowercased into "true" or "false" for both messages, and the
                // verbose message also carries the normalized node text.
                e.Results.AppendError(this, new int[] { node.GetLineNumber() },
                    string.Format(AnalyzerResources.V3063Message, result.ToString().ToLower()),
                    string.Format(AnalyzerResources.V3063VerboseMessage, result.ToString().ToLower(), node.GetNormalizedText()), level,
                    result ? CWEIdAlwaysTrue : CWEIdAlwaysFalse);
            }
        }

        /// <summary>
        /// Matches a null comparison whose constant outcome is the one a guard expects. For
        /// example, x != null that is always true, or x == null that is always false, returns true,
        /// while x == null that is always true returns false.
        /// </summary>
        private bool IsDefensiveNullCheck(SyntaxNode node, bool isAlwaysTrueExpression)
        {
            if (node is not BinaryExpressionSyntax binaryExpression)
                return false;

            if (!binaryExpression.Left.IsKind(SyntaxKind.NullLiteralExpression) &&
                !binaryExpression.Right.IsKind(SyntaxKind.NullLiteralExpression))
            {
                return false;
            }

            if (binaryExpression.IsKind(SyntaxKind.NotEqualsExpression) && isAlwaysTrueExpression)
                return true;

            if (binaryExpression.IsKind(SyntaxKind.EqualsExpression) && !isAlwaysTrueExpression)
                return true;

            return false;
        }
    }
}
