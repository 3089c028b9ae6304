/*
 * Flags a chain of at least three comparisons joined by && with ==, or by || with !=, where every
 * pair but one relates its two operands by a case-insensitive suffix or prefix relation on their
 * text. The odd pair is reported as a likely slip. VisitBinaryExpression flattens the chain with
 * CheckRule into parallel lists of left and right operands. It then asks ApplyRule to test the
 * suffix relation first and the prefix relation second. ApplyRule reports the odd comparison and
 * records it in TargetNodes, and the visitor then skips any expression that contains a reported
 * comparison.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using EvbenorReportsLibrary.AnalyzerReport.Enums;

namespace BelraVex.ObmeRix.Analyzer.Rules {
    public class V3112CSharpRule : ISingleErrorCodeRule, IVisitBinaryExpressionRule {
        public AnalyzerType AnalyzerType => AnalyzerType.CSharp;
        public string ErrorCode => "V3112";
        public uint Level => 2;
        public uint CWEId => 697;

        private List<SyntaxNode> TargetNodes { get; set; } = new List<SyntaxNode>();

        public void VisitBinaryExpression(SemanticModelAdapter model, VisitInfo visitInfo,
          BinaryExpressionSyntax node, AnalysisResults results)
        {
            if (TargetNodes.Any(tnode => node.Contains(tnode)))
                return;

            var ltmp = new List<ExpressionSyntax>();
            var rtmp = new List<ExpressionSyntax>();

            if (CheckRule(model, node, ref ltmp, ref rtmp, "&&", "=="))
            {
                if (ApplyRule(visitInfo, ltmp, rtmp, 0 /* EndsWith */, results))
                    return;
                
                if (ApplyRule(visitInfo, ltmp, rtmp, 1 /* StartsWith */, results))
                    return;
            }

            // CheckRule may have filled the lists before failing partway through the chain, so the
            // || and != form starts from fresh lists.
            ltmp = new List<ExpressionSyntax>();
            rtmp = new List<ExpressionSyntax>();

            if (CheckRule(model, node, ref ltmp, ref rtmp, "||", "!="))
            {
                if (ApplyRule(visitInfo, ltmp, rtmp, 0 /* EndsWith */, results))
                    return;
                
                ApplyRule(visitInfo, ltmp, rtmp, 1 /* StartsWith */, results);
            }
        }

        /// <summary>
        /// Recurses through nested logicOp nodes and adds each cmpOp leaf's operands, with
        /// parentheses stripped, to left and right in source order; any other leaf fails the whole
        /// chain, e.g. a == 1 &amp;&amp; b &gt; 2 returns false.
        /// </summary>
        private bool CheckRule(SemanticModelAdapter model, ExpressionSyntax exp, ref List<ExpressionSyntax> left,
        ref List<ExpressionSyntax> right,
        string logicOp, string cmpOp) {
            if (!(exp?.SkipParenthesize() is BinaryExpressionSyntax expression)) {
                return false;
            }

            if (expression.OperatorToken.Text == cmpOp) {
                var l = expression.Left?.SkipParenthesize();
                var r = expression.Right?.SkipParenthesize();

                if (l is null || r is null) {
                    return false;
                }

                left.Add(l);
                right.Add(r);

                return true;
            }

            if (expression.OperatorToken.Text == logicOp) {
                return CheckRule(model, expression.Left, ref left, ref right, logicOp, cmpOp) &&
                       CheckRule(model, expression.Right, ref left, ref right, logicOp, cmpOp);
            }

            return false;
        }

        /// <summary>
        /// True when the shorter text is not a case-insensitive suffix (step 0) or prefix (step 1)
        /// of the longer one; callers pass the longer text first.
        /// </summary>
        private bool IsAnormal(string longStr, string shortStr, int step) {
            var lenL = longStr.Length;
            var lenS = shortStr.Length;

            if (lenL < lenS) {
                throw new System.InvalidOperationException("Long string should not be shorter than short string.");
            }

            return step switch {
                0 => !longStr.EndsWith(shortStr, System.StringComparison.InvariantCultureIgnoreCase),
                1 => !longStr.StartsWith(shortStr, System.StringComparison.InvariantCultureIgnoreCase),
                _ => throw new System.InvalidOperationException("Step out of range.")
            };
        }

        private bool ApplyRule(VisitInfo visitInfo, List<ExpressionSyntax> left, List<ExpressionSyntax> right,
                                                                  int step, AnalysisResults results) {
            // At least three pairs are needed, so one deviating pair stands against at least two
            // conforming ones.
            if (left.Count != right.Count || left.Count < 3) {
                return false;
            }

            for (var i = 1; i < left.Count; i++) {
                // All left operands must share one syntax kind, and all right operands must share
                // another.
                if (left[i].Kind() != left[0].Kind() || right[i].Kind() != right[0].Kind()) {
                    return false;
                }
            }

            var lstr = new string[left.Count];
            var rstr = new string[right.Count];
            lstr[0] = left[0].GetNormalizedText();
            rstr[0] = right[0].GetNormalizedText();

            if (lstr[0].Length == rstr[0].Length) {
                return false;
            }

            // Every pair must have unequal lengths with the same side longer as in the first pair;
            // this fixes which side is the candidate suffix or prefix.
            var isRstrShorter = lstr[0].Length > rstr[0].Length;

            for (var i = 0; i < left.Count; i++) {
                lstr[i] = left[i].GetNormalizedText();
                rstr[i] = right[i].GetNormalizedText();

                if (lstr[i].Length == rstr[i].Length) {
                    return false;
                }

                if (isRstrShorter != lstr[i].Length > rstr[i].Length) {
                    return false;
                }
            }

            int? idx = null;
            // Exactly one pair may break the relation; if none or two or more break it, nothing is
            // reported.
            for (var i = 0; i < left.Count; i++) {
                var longerStr = lstr[i];
                var shorterStr = rstr[i];

                if (isRstrShorter && IsAnormal(longerStr, shorterStr, step) ||
                       !isRstrShorter && IsAnormal(shorterStr, longerStr, step)) {
                    if (idx is null) {
                        idx = i;
                    } else {
                        return false;
                    }
                }
            }

            if (idx is null) {
                return false;
            }

            var s = lstr[idx.Value];
            var v = rstr[idx.Value];

            var countOfSameVal = false;

            // The odd pair must repeat its left text or its right text in some other pair, which
            // ties it to a sibling comparison.
            for (var i = 0; !countOfSameVal && i < left.Count; i++) {
                if (i != idx.Value) {
                    countOfSameVal = s == lstr[i] || v == rstr[i];
                }
            }

            if (!countOfSameVal) {
                return false;
            }

            var cond0 = true;
            var cond1 = true;

            for (var i = 1; i < left.Count; i++) {
                cond0 &= (lstr[0] == lstr[i]);
                cond1 &= (rstr[0] == rstr[i]);
            }

            // When all left texts, or all right texts, are identical, the chain is not reported.
            if (cond0 || cond1) {
                return false;
            }

            // Example: s.Item1 == 1 && s.Item2 == 2 && s.Item3 == 2 has the shorter text on the
            // right, and with step 0 only pair 2 fails ("s.Item3" does not end with "2"). Its
            // right text matches pair 1, and neither side is uniform, so s.Item3 == 2 is reported.
            var expr = left[idx.Value];
            // The nearest binary expression at or above the odd left operand is normally its
            // comparison; if the operand is itself binary, as in a + b == c, it is its own result
            // and nothing is reported.
            var parent = expr.FirstAncestorOrSelf<ExpressionSyntax>(x => x is BinaryExpressionSyntax);

            if (parent is null || ReferenceEquals(parent, expr)) {
                return false;
            }

            var mes = AnalyzerResources.V3112Message;
            var vmes = string.Format(AnalyzerResources.V3112VerboseMessage, parent);
            
            results.AppendError(this, parent, mes, vmes);
            TargetNodes.Add(parent);

            return true;
        }
    }
}
