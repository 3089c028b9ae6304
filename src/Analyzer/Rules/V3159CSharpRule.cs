/*
 * Flags ++ and -- applied to a local, or to a parameter accepted by IsParameterWithoutKeyword,
 * when the usage analysis in SyntaxNodeUtils returns true for the enclosing return expression or
 * body. The unary visitors record every increment and decrement, then send each one to a
 * return-statement check or to a whole-body check. Candidates that pass are buffered in instance
 * lists, along with the areas that contain goto. Each member declaration and the compilation unit
 * subscribe AfterBlockVisit to run after their subtree. That handler reports return findings
 * directly, drops other candidates through the goto and repetition filters, reports the rest and
 * clears every list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using EvbenorReportsLibrary.AnalyzerReport.Enums;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
    /// <summary>
    /// One instance keeps the lists below across the visits inside a member, so AfterBlockVisit
    /// must fire before the next member's visits start adding to them.
    /// </summary>
    public class V3159CSharpRule : ISingleErrorCodeRule, IVisitPostfixUnaryExpressionRule, IVisitPrefixUnaryExpressionRule,
        IVisitMethodDeclarationRule, IVisitPropertyDeclarationRule, IVisitGotoStatementRule,
        IVisitConstructorDeclarationRule, IVisitOperatorDeclarationRule, IVisitConversionOperatorDeclarationRule,
        IVisitCompilationUnitRule
    {
        /// <summary>
        /// When more than 2 entries for the same variable are counted in an area of kind
        /// ArgumentList or ElementAccessExpression, ExcludeCopyPastePattern drops the candidate.
        /// </summary>
        private const uint LimitCopyPasteExcludeMethod = 2;
        /// <summary>
        /// Limit for an area of any kind: the 11th matching entry suppresses the candidate, while
        /// the 10th does not.
        /// </summary>
        private const uint LimitCopyPasteExcludeVariable = 10;

        public string ErrorCode => "V3159";

        public uint Level => 2;

        public uint CWEId => CWE.CWE563;

        public AnalyzerType AnalyzerType => AnalyzerType.CSharp;

        /// <summary>
        /// Candidates from return statements; AfterBlockVisit reports them without the goto and
        /// repetition filters, and their area is left null.
        /// </summary>
        private readonly List<ExpressionSyntaxV3159> _warningReturnExpressions = new List<ExpressionSyntaxV3159>();
        /// <summary>
        /// Every prefix and postfix ++/-- seen in the current member, whether it warns or not,
        /// forming the population that the repetition filter counts against.
        /// </summary>
        private readonly List<ExpressionSyntax> _allPostfixPrefixExpression = new List<ExpressionSyntax>();
        /// <summary>
        /// Candidates from whole-body analysis, each carrying its area so the goto filter can match
        /// it.
        /// </summary>
        private readonly List<ExpressionSyntaxV3159> _warningExpressions = new List<ExpressionSyntaxV3159>();
        /// <summary>
        /// Areas containing a goto; the same area can appear more than once when it holds several
        /// goto statements, which only repeats the comparison.
        /// </summary>
        private readonly List<SyntaxNode> _allMethodsWithGOTO = new List<SyntaxNode>();

        private struct WarningMessage
        {
            public string Message;
            public string VerboseMessage;

            public WarningMessage(string message, string verboseMessage)
            {
                Message = message;
                VerboseMessage = verboseMessage;
            }
        }

        /// <summary>
        /// A pending finding: IsWarning starts true and the filters only ever set it to false, so
        /// an entry is reported unless some filter rejects it.
        /// </summary>
        private class ExpressionSyntaxV3159
        {
            public readonly SyntaxNode Node;
            public readonly SyntaxNode MethodInWhichIsLocated;
            public readonly WarningMessage WarningMessages;
            public bool IsWarning;
            public uint WarningLevel;

            public ExpressionSyntaxV3159(SyntaxNode expression, bool isWarning, WarningMessage warningMessages, uint warningLevel, SyntaxNode methodInWhichIsLocated)
            {
                Node = expression;
                IsWarning = isWarning;
                WarningMessages = warningMessages;
                WarningLevel = warningLevel;
                MethodInWhichIsLocated = methodInWhichIsLocated;
            }
        }

        /// <summary>
        /// Subscribing to AfterNodeVisit defers the flush until this declaration's subtree has been
        /// visited, so the unary and goto visits inside it have already filled the lists; the
        /// property, constructor and operator visitors below do the same.
        /// </summary>
        public void VisitMethodDeclaration(SemanticModelAdapter model, VisitInfo visitInfo, MethodDeclarationSyntax node, AnalysisResults results)
        {
            visitInfo.AfterNodeVisit += (s, e) =>
            {
                AfterBlockVisit(model, results);
            };
        }

        public void VisitPropertyDeclaration(SemanticModelAdapter model, VisitInfo visitInfo, PropertyDeclarationSyntax node, AnalysisResults results)
        {
            visitInfo.AfterNodeVisit += (s, e) =>
            {
                AfterBlockVisit(model, results);
            };
        }

        public void VisitConstructorDeclaration(SemanticModelAdapter model, VisitInfo visitInfo, ConstructorDeclarationSyntax node, AnalysisResults results)
        {
            visitInfo.AfterNodeVisit += (s, e) =>
            {
                AfterBlockVisit(model, results);
            };
        }

        public void VisitOperatorDeclaration(SemanticModelAdapter model, VisitInfo visitInfo, OperatorDeclarationSyntax node, AnalysisResults results)
        {
            visitInfo.AfterNodeVisit += (s, e) =>
            {
                AfterBlockVisit(model, results);
            };
        }

        public void VisitConversionOperatorDeclaration(SemanticModelAdapter model, VisitInfo visitInfo, ConversionOperatorDeclarationSyntax node, AnalysisResults results)
        {
            visitInfo.AfterNodeVisit += (s, e) =>
            {
                AfterBlockVisit(model, results);
            };
        }

        // Findings outside those members (an indexer, a top-level local function, a lambda in a
        // field initializer) are reported at the end of the file unless a later member did so.
        public void VisitCompilationUnit(SemanticModelAdapter model, VisitInfo visitInfo, CompilationUnitSyntax node, AnalysisResults results)
        {
            visitInfo.AfterNodeVisit += (s, e) =>
            {
                AfterBlockVisit(model, results);
            };
        }

        /// <summary>
        /// The recorded area is the scope found by GetAreaInWhichNodeIsLocated, which can be a
        /// lambda or an argument list rather than the method; a null area records nothing.
        /// </summary>
        public void VisitGotoStatement(SemanticModelAdapter model, VisitInfo visitInfo, GotoStatementSyntax node, AnalysisResults results)
        {
            var area = GetAreaInWhichNodeIsLocated(node);
            if (area != null)
                _allMethodsWithGOTO.Add(area);
        }

        /// <summary>
        /// Only increments and decrements are kept, and each is added to the population before any
        /// check, so even operations that never warn count for the repetition filter.
        /// </summary>
        public void VisitPostfixUnaryExpression(SemanticModelAdapter model, VisitInfo visitInfo, PostfixUnaryExpressionSyntax node, AnalysisResults results)
        {
            if (node.IsKind(SyntaxKind.PostIncrementExpression) || node.IsKind(SyntaxKind.PostDecrementExpression))
            {
                _allPostfixPrefixExpression.Add(node);

                // When UpToKind yields a return statement rather than a lambda, as in return i++,
                // the return case applies; otherwise the whole-body check does, including postfix
                // inside larger expressions such as a[i++] = 0.
                if (node.UpToKind(SyntaxKind.ReturnStatement, SyntaxKind.ParenthesizedLambdaExpression, SyntaxKind.SimpleLambdaExpression)
                    is ReturnStatementSyntax returnStatement)
                {
                    ApplyRuleV3159ReturnCase(model, node, returnStatement);
                }
                else
                {
                    ApplyRuleV3159DontUseCase(model, node, node.Operand);
                }
            }
        }

        public void VisitPrefixUnaryExpression(SemanticModelAdapter model, VisitInfo visitInfo, PrefixUnaryExpressionSyntax node, AnalysisResults results)
        {
            if (node.IsKind(SyntaxKind.PreIncrementExpression) || node.IsKind(SyntaxKind.PreDecrementExpression))
            {
                _allPostfixPrefixExpression.Add(node);

                // A prefix operation is checked only as a standalone statement such as ++i; in x =
                // ++i the new value is read at once, so it only joins the population.
                if (node.Parent is ExpressionStatementSyntax)
                {
                    ApplyRuleV3159DontUseCase(model, node, node.Operand);
                }
            }
        }

        /// <summary>
        /// Usage is analysed only within the return expression, and passing true marks the finding
        /// for immediate reporting.
        /// </summary>
        private void ApplyRuleV3159ReturnCase(SemanticModelAdapter model, PostfixUnaryExpressionSyntax node, ReturnStatementSyntax returnStatement)
        {
            if (SyntaxNodeUtils.AnalyzeUsageInBlockAfterValue(model, node.Operand, returnStatement.Expression,
                    SyntaxNodeUtils.UsageAnalysisOptions.ReadWriteValue) == true)
            {
                ApplyRuleV3159(model, node, node.Operand, true);
            }
        }

        private void ApplyRuleV3159DontUseCase(SemanticModelAdapter model, ExpressionSyntax unaryExpr, ExpressionSyntax operand)
        {
            // Inside a loop the stored value can be read by a later iteration, so such operations
            // are skipped here.
            if (unaryExpr.IsInsideLoop())
                return;

            // If a class or struct is reached first, as for code in a field initializer or an
            // operator body, none of the branches below matches, body stays null and nothing is
            // reported.
            var method = unaryExpr.UpToKind(SyntaxKind.MethodDeclaration, SyntaxKind.PropertyDeclaration,
                SyntaxKind.ConstructorDeclaration, SyntaxKind.ClassDeclaration, SyntaxKind.StructDeclaration,
                SyntaxKind.LocalFunctionStatement);
            SyntaxNode? body = null;

            if (method is BaseMethodDeclarationSyntax methodDecl)
            {
                // A method or constructor is analysed over its block, or over its expression body
                // when it has no block.
                body = methodDecl.Body ?? (SyntaxNode?)methodDecl.ExpressionBody;
            }
            else if (method is BasePropertyDeclarationSyntax)
            {
                // A property has no single body, so the whole declaration, with all its accessors,
                // is analysed.
                body = method;
            }
            else if (method is LocalFunctionStatementSyntax localFunc)
            {
                body = localFunc.Body ?? (SyntaxNode?)localFunc.ExpressionBody;
            }

            if (body != null)
            {
                if (SyntaxNodeUtils.AnalyzeUsageInBlockAfterValue(model, operand, body,
                        SyntaxNodeUtils.UsageAnalysisOptions.ReadWriteValue) == true)
                {
                    ApplyRuleV3159(model, unaryExpr, operand, false);
                }
            }
        }

        private void ApplyRuleV3159(SemanticModelAdapter model, ExpressionSyntax unaryExpr, ExpressionSyntax operand, bool addWarningImmediately)
        {
            // The exceptions are checked before the symbol test, and any one of them ends
            // processing without a finding.
            if (CheckDiagnosticExceptions(model, unaryExpr, operand))
                return;

            // Fields, properties and parameters that fail IsParameterWithoutKeyword are never
            // flagged.
            if (operand.IsLocal(model) || operand.IsParameterWithoutKeyword(model))
            {
                var format = unaryExpr.Kind() switch
                {
                    SyntaxKind.PostIncrementExpression => "postfix increment",
                    SyntaxKind.PostDecrementExpression => "postfix decrement",
                    SyntaxKind.PreIncrementExpression => "prefix increment",
                    SyntaxKind.PreDecrementExpression => "prefix decrement",
                    _ => null
                };

                // The fallback arm yields null for any other kind, and that exits without a
                // finding.
                if (format is null)
                    return;

                var message = CreateMessages(operand, format);

                // Return-case entries skip the area lookup; other entries keep their area for
                // ExcludeGOTOPattern.
                if (addWarningImmediately)
                {
                    _warningReturnExpressions.Add(new ExpressionSyntaxV3159(unaryExpr, true, message,
                        Level, null));
                }
                else
                {
                    var area = GetAreaInWhichNodeIsLocated(unaryExpr);
                    _warningExpressions.Add(new ExpressionSyntaxV3159(unaryExpr, true, message,
                        Level, area));
                }
            }
        }

        /// <summary>
        /// Runs after each method, property, constructor or operator, and at the end of the file, so
        /// every list holds only that member's findings; all four lists must be cleared on both
        /// exits, or findings would carry over into the next member.
        /// </summary>
        private void AfterBlockVisit(SemanticModelAdapter model, AnalysisResults results)
        {
            // Return findings are reported first because they bypass the filters and must go out
            // even when the early exit below is taken.
            foreach (var warningExpr in _warningReturnExpressions)
            {
                AppendError(results, warningExpr);
            }

            if (_warningExpressions.Count == 0)
            {
                _allPostfixPrefixExpression.Clear();
                _allMethodsWithGOTO.Clear();
                _warningReturnExpressions.Clear();
                return;
            }

            // Both filters only clear IsWarning and never remove entries, so running them in
            // either order gives the same result.
            ExcludeGOTOPattern(model, _warningExpressions, _allMethodsWithGOTO);

            var allExpressionsByKind = CreateDictionaryByAreaKind(_allPostfixPrefixExpression);

            ExcludeCopyPastePattern(model, allExpressionsByKind, _warningExpressions);

            foreach (var warningExpr in _warningExpressions.Where(e => e.IsWarning))
            {
                AppendError(results, warningExpr);
            }

            _allPostfixPrefixExpression.Clear();
            _warningExpressions.Clear();
            _allMethodsWithGOTO.Clear();
            _warningReturnExpressions.Clear();
        }

        private static bool CheckDiagnosticExceptions(SemanticModelAdapter model, ExpressionSyntax unaryExpr, ExpressionSyntax operand)
        {
            // An increment that resolves to a user-defined operator can act beyond the variable
            // itself, so it is exempt.
            if (model.GetSymbol(unaryExpr) is IMethodSymbol { MethodKind: MethodKind.UserDefinedOperator })
            {
                return true;
            }

            if (model.GetSymbol(operand) is { } symbol)
            {
                var dataFlow = model.AnalyzeDataFlow(unaryExpr);

                // The test against false also holds when data-flow analysis returns null, so an
                // operation whose flow cannot be analysed is exempt, just like one whose operand
                // appears in Captured.
                if (dataFlow?.Captured.Contains(symbol, SymbolEqualityComparer.Default) != false)
                {
                    return true;
                }
            }

            if (unaryExpr.IsInsideUnitTestMarked(model))
            {
                return true;
            }

            // A ref local aliases other storage, so the written value can still be read through
            // that storage.
            if (model.GetSymbol(operand) is ILocalSymbol localSym && localSym.IsRef)
            {
                return true;
            }

            return false;
        }

        private void AppendError(AnalysisResults results, ExpressionSyntaxV3159 warningExpr)
        {
            results.AppendError(this, warningExpr.Node, warningExpr.WarningMessages.Message,
                warningExpr.WarningMessages.VerboseMessage, warningExpr.WarningLevel);
        }

        /// <summary>
        /// A candidate is dropped when its area is the same node as a goto area, or when
        /// AreNodesTheSameVariable matches the two by value. For example, a goto directly in method
        /// M suppresses candidates whose area is M, but not those whose area is a lambda inside M,
        /// unless that comparison matches.
        /// </summary>
        private static void ExcludeGOTOPattern(SemanticModelAdapter model, List<ExpressionSyntaxV3159> warningExpressions, List<SyntaxNode> allMethodsWithGOTO)
        {
            foreach (var warningExpr in warningExpressions)
            {
                foreach (var methodWithGOTO in allMethodsWithGOTO)
                {
                    if (methodWithGOTO == warningExpr.MethodInWhichIsLocated ||
                        SyntaxNodeUtils.AreNodesTheSameVariable(model, warningExpr.MethodInWhichIsLocated,
                        methodWithGOTO, SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways, null, null, true))
                    {
                        warningExpr.IsWarning = false;
                    }
                }
            }
        }

        private static WarningMessage CreateMessages(SyntaxNode expr, string typeExpression)
        {
            // The short message takes the operation kind as argument 0, while the verbose one
            // takes the operand's normalized text as 0 and the kind as 1.
            var message = string.Format(AnalyzerResources.V3159Message, typeExpression);
            var verboseMessage = string.Format(AnalyzerResources.V3159MessageVerbose,
                expr.GetNormalizedText(), typeExpression);
            return new WarningMessage(message, verboseMessage);
        }

        /// <summary>
        /// Buckets are keyed by the kind of the area, not by the area node, so within one flush all
        /// operations whose area is any lambda share one list; operations with no area are left
        /// out.
        /// </summary>
        private static Dictionary<SyntaxKind, List<ExpressionSyntax>> CreateDictionaryByAreaKind(List<ExpressionSyntax> list)
        {
            var result = new Dictionary<SyntaxKind, List<ExpressionSyntax>>();

            foreach (var expr in list)
            {
                var area = GetAreaInWhichNodeIsLocated(expr);
                var areaKind = area?.Kind();

                if (areaKind != null)
                {
                    if (result.TryGetValue(areaKind.Value, out var lst))
                    {
                        lst.Add(expr);
                    }
                    else
                    {
                        result.Add(areaKind.Value, new List<ExpressionSyntax> { expr });
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// For each candidate, the bucket for its area kind is scanned, and each entry that
        /// AreNodesTheSameVariable matches to it, ignoring prefix or postfix form, is counted; the
        /// bucket also holds the candidate itself.
        /// </summary>
        private static void ExcludeCopyPastePattern(SemanticModelAdapter model,
            Dictionary<SyntaxKind, List<ExpressionSyntax>> allExpressionsByKind, List<ExpressionSyntaxV3159> warningExpressions)
        {
            foreach (var warningExpr in warningExpressions)
            {
                var area = GetAreaInWhichNodeIsLocated(warningExpr.Node);
                var areaKind = area?.Kind();

                if (areaKind != null && allExpressionsByKind.TryGetValue(areaKind.Value, out var listOfNodes))
                {
                    uint countExprInArea = 0;

                    foreach (var otherExpr in listOfNodes)
                    {
                        if (SyntaxNodeUtils.AreNodesTheSameVariable(model,
                            warningExpr.Node, otherExpr, SyntaxNodeUtils.NodesComparrisonOptions.IgnorePrefix | 
                            SyntaxNodeUtils.NodesComparrisonOptions.IgnorePostfix, null, null, true))
                        {
                            countExprInArea++;
                        }

                        // Both limits are tested after every entry, so scanning stops as soon as
                        // one is passed. For example, in Foo(i++, i++, i++) three matches give 3 >
                        // 2 and the candidate is dropped, whereas in a method body it would take
                        // 11.
                        if (countExprInArea > LimitCopyPasteExcludeMethod)
                        {
                            if (areaKind is SyntaxKind.ElementAccessExpression or SyntaxKind.ArgumentList)
                            {
                                warningExpr.IsWarning = false;
                                break;
                            }
                        }

                        if (countExprInArea > LimitCopyPasteExcludeVariable)
                        {
                            warningExpr.IsWarning = false;
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Argument lists and element accesses count as areas of their own, so operations written
        /// inside Foo(...) or a[...] are grouped apart from the surrounding method.
        /// </summary>
        private static SyntaxNode GetAreaInWhichNodeIsLocated(SyntaxNode node)
        {
            return node.UpToKind(SyntaxKind.MethodDeclaration, SyntaxKind.PropertyDeclaration,
                SyntaxKind.ConstructorDeclaration, SyntaxKind.AnonymousMethodExpression, SyntaxKind.LocalFunctionStatement,
                SyntaxKind.SimpleLambdaExpression, SyntaxKind.ParenthesizedLambdaExpression, SyntaxKind.StructDeclaration,
                SyntaxKind.ClassDeclaration, SyntaxKind.ArgumentList, SyntaxKind.ElementAccessExpression);
        }
    }
}
