/*
 * Scans a whole compilation unit for Unicode bidirectional control characters and zero-width
 * spaces hidden in comments, preprocessor directives and string literals. VisitCompilationUnit
 * collects the descendant trivia and nodes and passes them to three scanners, which look up each
 * found character in _dangerousSymbols to build a readable list for the verbose message. The
 * scanners share the mutable Level property and reassign it just before each report: comments get
 * 1 or 3, directives 3 and literals 1, so after a visit it holds whatever the last report set.
 * Comments and directives are reported by line number, literals by their syntax node.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using EvbenorReportsLibrary.AnalyzerReport.Enums;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
    public class V5629CSharpRule
      : ISingleErrorCodeRule,
        IRule,
        IRuleInfo,
        IVisitCompilationUnitRule,
        ISASTRuleInfo
    {
        public string ErrorCode => "V5629";

        public uint Level { get; private set; } = 1;

        public uint CWEId => 507;

        public AnalyzerType AnalyzerType => AnalyzerType.CSharp;

        /// <summary>
        /// Each key is a hidden formatting character and each value the bracketed tag printed in
        /// its place; only these keys are searched for, so a character added here is reported by
        /// all three scanners.
        /// </summary>
        private Dictionary<char, string> _dangerousSymbols = new()
        {
            { '\u061C', "[ALM]" },
            { '\u200E', "[LRM]" },
            { '\u200F', "[RLM]" },
            { '\u202A', "[LRE]" },
            { '\u202B', "[RLE]" },
            { '\u202C', "[PDF]" },
            { '\u202D', "[LRO]" },
            { '\u202E', "[RLO]" },
            { '\u2066', "[LRI]" },
            { '\u2067', "[RLI]" },
            { '\u2068', "[FSI]" },
            { '\u2069', "[PDI]" },
            { '\u200B', "[ZWSP]" } //zero width space
        };

        /// <summary>
        /// A single SAST identifier, produced by AnalysisResults.GetOWASPId.
        /// </summary>
        public IEnumerable<string> SASTIds { get; } = new string[] { AnalysisResults.GetOWASPId(10, 2, 3) };

        public void VisitCompilationUnit(SemanticModelAdapter model, VisitInfo visitInfo, CompilationUnitSyntax node, AnalysisResults results)
        {
            // Both sequences are handed on as IEnumerable and enumerated separately by each
            // scanner, and the trivia sequence is walked twice: once for comments and once for
            // directives.
            IEnumerable<SyntaxTrivia> syntaxTrivias = node.DescendantTrivia();
            IEnumerable<SyntaxNode> syntaxNodes = node.DescendantNodes();

            // The three scans are independent; their order only decides which of them leaves the
            // final value in Level.
            ProcessSyntaxTrivias(syntaxTrivias, results);
            ProcessDirectiveTrivias(syntaxTrivias, results);
            ProcessStringLiteralExpression(syntaxNodes, results);
        }

        private void ProcessSyntaxTrivias(IEnumerable<SyntaxTrivia> syntaxTrivias, AnalysisResults results)
        {
            foreach (var syntaxTrivia in syntaxTrivias)
            {
                // XML documentation comments are separate trivia kinds and are not matched here.
                if (syntaxTrivia.Kind() is SyntaxKind.SingleLineCommentTrivia or SyntaxKind.MultiLineCommentTrivia)
                {
                    // exist keeps every occurrence in order, duplicates included, and is
                    // enumerated again by Any, Count and Select below.
                    IEnumerable<char> exist = syntaxTrivia.ToString().Where(_dangerousSymbols.Keys.Contains);
                    if (exist.Any())
                    {
                        // A comment whose only hidden characters are zero-width spaces is reported at
                        // level 3; any other hidden character at level 1.
                        Level = exist.Any(static x => x != '\u200B') ? 1u : 3u; //zero width space, inside comments is OK

                        int lineNumber = syntaxTrivia.GetLineNumber();
                        // A line number of -1 is replaced by 0 before reporting.
                        if (lineNumber == -1) lineNumber = 0;
                        // The count is of occurrences, not of distinct characters: a comment
                        // holding two RLO characters takes the plural branch with suffix "s" and
                        // lists "[RLO], [RLO]", while a lone LRM gets the empty suffix and lists
                        // "[LRM]".
                        if (exist.Count() == 1)
                            results.AppendError(this, [lineNumber],
                                                string.Format(AnalyzerResources.V5629Message), string.Format(
                                                    AnalyzerResources.V5629MessageVerbose, "",
                                                    string.Join(", ", exist.Select(x => _dangerousSymbols[x]))),
                                                verbMsgFormatString: AnalyzerResources.V5629MessageVerbose,
                                                cweId: CWEId
                            );
                        else
                            results.AppendError(this, [lineNumber],
                                                string.Format(AnalyzerResources.V5629Message), string.Format(
                                                    AnalyzerResources.V5629MessageVerbose, "s",
                                                    string.Join(", ", exist.Select(x => _dangerousSymbols[x]))),
                                                verbMsgFormatString: AnalyzerResources.V5629MessageVerbose,
                                                cweId: CWEId
                            );
                    }
                }
            }
        }

        private void ProcessStringLiteralExpression(IEnumerable<SyntaxNode> syntaxNodes, AnalysisResults results)
        {
            foreach (var syntaxNode in syntaxNodes)
            {
                // Interpolated strings are a different node kind and are not matched here.
                if (syntaxNode.IsKind(SyntaxKind.StringLiteralExpression))
                {
                    // GetText gives the node's source text, quotes included, rather than the
                    // literal's value, so an escape written as backslash-u text is plain ASCII and
                    // is not matched.
                    string text = syntaxNode.GetText().ToString();
                    IEnumerable<char> exist = text.Where(_dangerousSymbols.Keys.Contains);
                    if (exist.Any())
                    {
                        // A literal with no zero-width space that also contains a character in
                        // U+0591 to U+097F is skipped: an RLM next to such a character goes
                        // unreported, but adding a zero-width space to the same literal gets it
                        // reported.
                        if (!exist.Any(static x => x == '\u200B') && Regex.IsMatch(text, @"[\u0591-\u097F]"))
                            continue;

                        // A literal is always reported at level 1, whatever an earlier finding set.
                        Level = 1;
                        // The singular or plural suffix follows the same occurrence count as for
                        // comments.
                        if (exist.Count() == 1)
                            results.AppendError(this, syntaxNode,
                                                string.Format(AnalyzerResources.V5629Message), string.Format(
                                                    AnalyzerResources.V5629MessageVerbose, "",
                                                    string.Join(", ", exist.Select(x => _dangerousSymbols[x]))),
                                                verbMsgFormatString: AnalyzerResources.V5629MessageVerbose,
                                                cweId: CWEId
                            );
                        else
                            results.AppendError(this, syntaxNode,
                                                string.Format(AnalyzerResources.V5629Message), string.Format(
                                                    AnalyzerResources.V5629MessageVerbose, "s",
                                                    string.Join(", ", exist.Select(x => _dangerousSymbols[x]))),
                                                verbMsgFormatString: AnalyzerResources.V5629MessageVerbose,
                                                cweId: CWEId
                            );
                    }
                }
            }
        }

        private void ProcessDirectiveTrivias(IEnumerable<SyntaxTrivia> syntaxTrivias, AnalysisResults results)
        {
            foreach (var syntaxTrivia in syntaxTrivias)
            {
                // Directive kinds not listed here, such as #else, #endif and #endregion, are not
                // scanned.
                if (syntaxTrivia.IsKind(SyntaxKind.ErrorDirectiveTrivia)
                    || syntaxTrivia.IsKind(SyntaxKind.DefineDirectiveTrivia)
                    || syntaxTrivia.IsKind(SyntaxKind.WarningDirectiveTrivia)
                    || syntaxTrivia.IsKind(SyntaxKind.RegionDirectiveTrivia)
                    || syntaxTrivia.IsKind(SyntaxKind.LineDirectiveTrivia)
                    || syntaxTrivia.IsKind(SyntaxKind.LineSpanDirectiveTrivia)
                    || syntaxTrivia.IsKind(SyntaxKind.BadDirectiveTrivia)
                    || syntaxTrivia.IsKind(SyntaxKind.UsingDirective)
                    || syntaxTrivia.IsKind(SyntaxKind.UndefDirectiveTrivia)
                    || syntaxTrivia.IsKind(SyntaxKind.IfDirectiveTrivia)
                    || syntaxTrivia.IsKind(SyntaxKind.ExternAliasDirective)
                    || syntaxTrivia.IsKind(SyntaxKind.PragmaWarningDirectiveTrivia)
                    || syntaxTrivia.IsKind(SyntaxKind.ElifDirectiveTrivia)
                    || syntaxTrivia.IsKind(SyntaxKind.ReferenceDirectiveTrivia)
                    || syntaxTrivia.IsKind(SyntaxKind.PragmaChecksumDirectiveTrivia)
                    || syntaxTrivia.IsKind(SyntaxKind.LoadDirectiveTrivia)
                    || syntaxTrivia.IsKind(SyntaxKind.NullableDirectiveTrivia))
                {
                    // The trivia's text covers the whole directive line, including the message of
                    // #error or #warning and the name after #region.
                    IEnumerable<char> exist = syntaxTrivia.ToString().Where(_dangerousSymbols.Keys.Contains);
                    if (exist.Any())
                    {
                        // Directive findings always use level 3, whereas a comment with any
                        // non-zero-width hidden character is raised to level 1.
                        Level = 3;
                        if (exist.Count() == 1)
                            results.AppendError(this, [syntaxTrivia.GetLineNumber()],
                                                string.Format(AnalyzerResources.V5629Message), string.Format(
                                                    AnalyzerResources.V5629MessageVerbose, "",
                                                    string.Join(", ", exist.Select(x => _dangerousSymbols[x]))),
                                                verbMsgFormatString: AnalyzerResources.V5629MessageVerbose,
                                                cweId: CWEId
                            );
                        else
                            results.AppendError(this, [syntaxTrivia.GetLineNumber()],
                                                string.Format(AnalyzerResources.V5629Message), string.Format(
                                                    AnalyzerResources.V5629MessageVerbose, "s",
                                                    string.Join(", ", exist.Select(x => _dangerousSymbols[x]))),
                                                verbMsgFormatString: AnalyzerResources.V5629MessageVerbose,
                                                cweId: CWEId
                            );
                    }
                }
            }
        }
    }
}
