/*
 * Flags a for loop nested in another for loop when the two counters have similar names and the
 * inner body uses only one of them. VisitForStatement finds the enclosing loop with GetParentLoop
 * and collects each loop's counters with GetLoopCounters. MergeCounterNames then requires one
 * alike-named counter per loop, and NumberOfUsesCounters counts how often each counter appears in
 * the inner body. A report carrying both loops' line numbers is appended only when one counter
 * appears there at least twice and the other not at all.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using EvbenorReportsLibrary.AnalyzerReport.Enums;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
    public class V3081CSharpRule : ISingleErrorCodeRule, IVisitForStatementRule
    {
        public AnalyzerType AnalyzerType { get; } = AnalyzerType.CSharp;

        public string ErrorCode { get; } = "V3081";

        public uint Level { get; } = 2;

        public uint CWEId {
            get {
                return 0;
            }
        }

        /// <summary>
        /// Any early return means no report: there is no enclosing for, the counters are not a
        /// single similar pair, neither counter is used in the inner body, or the inner header
        /// already mentions the outer counter.
        /// </summary>
        public void VisitForStatement(SemanticModelAdapter model, VisitInfo visitInfo, ForStatementSyntax node, AnalysisResults results) {
            List<SyntaxNode> parentCounters = null;

            // Get parent loop
            GetParentLoop(node, out var nodeP, out var groupedLoop);
            
            if (nodeP == null) {
                return;
            }

            // Get current counters
            var currentCounters = GetLoopCounters(model, node);
            parentCounters = GetLoopCounters(model, nodeP);

            // Merge counters
            if (MergeCounterNames(currentCounters, parentCounters, out string counter1, out string counter2) == false) {
                return;
            }

            // Get number of counters use
            int currLoopCounterUsageCount = NumberOfUsesCounters(model, node, currentCounters);
            // Both counts scan the inner loop's body only, so this is how often the outer counter
            // appears inside the inner loop.
            int parLoopCounterUsageCount = NumberOfUsesCounters(model, node, parentCounters);

            // Do not warn if no usages of both loop counters
            if (currLoopCounterUsageCount == 0 && parLoopCounterUsageCount == 0) {
                return;
            }

            // Returns true if any identifier in the subtree is the same variable as an outer
            // counter. A missing header part arrives as null and yields false.
            bool invoke(IEnumerable<SyntaxNode> descendants) {
                if (descendants == null) {
                    return false;
                }

                return descendants.OfType<IdentifierNameSyntax>().Any(desc => parentCounters.Any(counter =>
                    SyntaxNodeUtils.AreNodesTheSameVariable(model, counter, desc)));
            }

            // A header such as for (int j = i; j < n; j++) shows that the outer counter is
            // involved on purpose, so the loop is left alone.
            if (invoke(node.Condition?.DescendantNodesAndSelf(_ => true))) {
                return;
            }

            if (invoke(node.Declaration?.DescendantNodesAndSelf(_ => true))) {
                return;
            }

            bool sub(ExpressionSyntax incrementor) {
                return invoke(incrementor.DescendantNodesAndSelf(_ => true));
            }

            if (node.Incrementors.Any(sub)) {
                return;
            }

            // Check grouped by loops
            if (groupedLoop) {
                // When the inner loop is the sole statement of the outer body, both directions are
                // reported, and the second passes the names to the message in swapped order.
                if (currLoopCounterUsageCount == 0 && parLoopCounterUsageCount >= 2) {
                    results.AppendError(
                    this,
                    new int[]{node.GetLineNumber(), nodeP.GetLineNumber()},
                    string.Format(AnalyzerResources.V3081Message, counter1, counter2)
                    );
                    return;
                }
                if (parLoopCounterUsageCount == 0 && currLoopCounterUsageCount >= 2) {
                    results.AppendError(
                    this,
                    new int[]{node.GetLineNumber(), nodeP.GetLineNumber()},
                    string.Format(AnalyzerResources.V3081Message, counter2, counter1)
                    );
                    return;
                }
            } else if (currLoopCounterUsageCount == 0 && parLoopCounterUsageCount >= 2) {
                // When other statements sit beside the inner loop, a report is made only if the
                // inner counter is unused and the outer counter is used at least twice.
                results.AppendError(
                    this,
                    new int[]{node.GetLineNumber(), nodeP.GetLineNumber()},
                    string.Format(AnalyzerResources.V3081Message, counter1, counter2)
                    );
            }
        }

        /// <summary>
        /// Succeeds only when each list has exactly one counter and the names look alike. Both may
        /// be one character long (i and j), or equal ignoring case once trailing digits are trimmed
        /// (i1 and I2 give i and I), or equal once the last character is dropped (idx and idy give
        /// id). For index and count, all three tests fail.
        /// </summary>
        private bool MergeCounterNames(List<SyntaxNode> currentCounters, List<SyntaxNode> parrentCounters, out string counter1, out string counter2) {
            counter1 = counter2 = string.Empty;
            if (currentCounters.Count != 1 || parrentCounters.Count != 1) {
                return false;
            }
            counter1 = currentCounters[0] is VariableDeclaratorSyntax ? (currentCounters[0] as VariableDeclaratorSyntax).Identifier.ToString() : currentCounters[0].GetNormalizedText();
            counter2 = parrentCounters[0] is VariableDeclaratorSyntax ? (parrentCounters[0] as VariableDeclaratorSyntax).Identifier.ToString() : parrentCounters[0].GetNormalizedText();

            if (counter1.Length == 1 && counter2.Length == 1) {
                return true;
            }

            char[] cToTrim = new char[] { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9' };
            string trimmedC1 = counter1.TrimEnd(cToTrim);
            string trimmedC2 = counter2.TrimEnd(cToTrim);

            return string.Equals(trimmedC1, trimmedC2, StringComparison.InvariantCultureIgnoreCase) || 
                   string.Equals(counter1.Substring(0, counter1.Length - 1), counter2.Substring(0, counter2.Length - 1), StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Skips enclosing blocks to reach the nearest for; any other enclosing statement, such as
        /// an if, leaves parent null. neighbors is true only when the parent body leads to a for
        /// through single-statement blocks, and that for can only be node itself.
        /// </summary>
        private void GetParentLoop(ForStatementSyntax node, out ForStatementSyntax parent, out bool neighbors) {
            parent = null;
            neighbors = false;

            // Ищем родителя - ближайший for
            SyntaxNode _node = node.Parent;
            while (_node != null && _node is BlockSyntax) {
                _node = _node.Parent;
            }

            if (_node == null || !(_node is ForStatementSyntax)) {
                return;
            }

            // Есть какие то циклы внутри
            parent = _node as ForStatementSyntax;
            SyntaxNode inner = parent.Statement;
            if (inner is ForStatementSyntax) {
                neighbors = true;
                return;
            }

            // Обработка случаев с блоками
            if (inner is BlockSyntax) {
                // Goes down one block level per pass. A block with zero or several statements, or
                // a lone statement that is neither a for nor a block, ends the search with
                // neighbors false.
                while (true) {
                    BlockSyntax temp = inner as BlockSyntax;
                    if (temp.Statements.Count != 1) {
                        break;
                    } else {
                        inner = temp.Statements[0];
                        if(inner is ForStatementSyntax) {
                            neighbors = true;
                            return;
                        }
                    }
                    if (inner == null) {
                        break;
                    }
                    if (!(inner is BlockSyntax)) {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Takes declared counters, or, if there is no declaration, the identifiers assigned by
        /// leading initializers up to the first initializer that is not an assignment. Incrementor
        /// operands of ++, -- or assignments such as j += 2 are then added unless the comparer
        /// matches one already held. This decides whether i in for (int i = 0; ...; i++) counts
        /// once, which MergeCounterNames needs.
        /// </summary>
        private List<SyntaxNode> GetLoopCounters(SemanticModelAdapter model, ForStatementSyntax node) {
            EqualityNodeComparer nodeComparer = new EqualityNodeComparer(model);
            List<SyntaxNode> loopCounters = new List<SyntaxNode>();

            // За счёт declaration (i = 0)
            if (node.Declaration != null) {
                foreach (VariableDeclaratorSyntax variable in node.Declaration.Variables) {
                    loopCounters.Add(variable);
                }
            }
            // Или он есть в списке инициализаторов
            else if (node.Initializers.Count > 0) {
                for (int i = 0; i < node.Initializers.Count; i++) {
                    if (!(node.Initializers[i] is AssignmentExpressionSyntax)) {
                        break;
                    }
                    AssignmentExpressionSyntax expression = node.Initializers[i] as AssignmentExpressionSyntax;
                    if (expression.Left is IdentifierNameSyntax) {
                        loopCounters.Add(expression.Left);
                    }
                }
            }

            // За счёт indexModifier
            foreach (var incrementor in node.Incrementors) {
                // Двухуровневый, в т.ч. j-- или j++
                ExpressionSyntax operand = null;
                if (incrementor is PostfixUnaryExpressionSyntax) {
                    operand = (incrementor as PostfixUnaryExpressionSyntax).Operand;
                }
                else if (incrementor is PrefixUnaryExpressionSyntax) {
                    operand = (incrementor as PrefixUnaryExpressionSyntax).Operand;
                }
                else if (incrementor is AssignmentExpressionSyntax) {
                    operand = (incrementor as AssignmentExpressionSyntax).Left;
                }
                // Only a bare identifier counts; an operand such as a[k] or obj.n adds nothing.
                if (operand != null && operand is IdentifierNameSyntax) {
                    IdentifierNameSyntax _i = operand as IdentifierNameSyntax;
                    if (!loopCounters.Contains(_i, nodeComparer)) {
                        loopCounters.Add(_i);
                    }
                }
            }

            return loopCounters;
        }

        /// <summary>
        /// Counts identifiers in the body, not the header, that are the same variable as any listed
        /// counter. Each identifier counts once even if several counters match, and an empty list
        /// gives 0.
        /// </summary>
        int NumberOfUsesCounters(SemanticModelAdapter model, ForStatementSyntax node, List<SyntaxNode> counterList) {
            return node.Statement.DescendantNodesAndSelf(_ => true).OfType<IdentifierNameSyntax>().Count(id => {
                for (int i = 0; i < counterList.Count; i++) {
                    if (SyntaxNodeUtils.AreNodesTheSameVariable(model, id, counterList[i])) {
                        return true;
                    }
                }
                return false;
            });
        }
    }
}
