/*
 * Reports catch clauses through VisitCatchClause. Clauses accepted by the SwallowedExtensions
 * filters are skipped. Each report carries the catch line and, when present, the line of the first
 * throw inside the block. The message names the caught variable when it has text. The level starts
 * from _level, and DecreaseIfLogged passes it by ref to DecreaseWarningLevel when non-throwing
 * statements read the caught variable.
 */
using System.Linq;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using EvbenorReportsLibrary.AnalyzerReport.Enums;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.Analyzer.Core;
using Microsoft.CodeAnalysis;
using BelraVex.ObmeRix.Analyzer.Core.Utils;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
    public sealed class V3052CSharpRule : IRule, IAliasedRule, IVisitCatchClauseRule
    {
        /// <summary>
        /// Both aliases carry CWE 390 and level 2, and only the first also carries an OWASP id. The
        /// whole set is handed to AppendError with each report.
        /// </summary>
        public RuleAliases RuleAliases { get; } = new(
            (1, new RuleAlias("V5603", AnalyzerType.OWASP, 2, 390,  AnalysisResults.GetOWASPId(11, 1, 8))),
            (2, new RuleAlias("V3052", AnalyzerType.CSharp, 2, 390)));

        public AnalyzerType AnalyzerType => AnalyzerType.CSharp;
        public uint CWEId => 390;

        private uint _level = 2;

        public void VisitCatchClause(SemanticModelAdapter model, VisitInfo visitInfo, CatchClauseSyntax node, AnalysisResults results)
        {
            if (SwallowedExtensions.SuppressionFilter(node, model))
            {
                return;
            }

            var catchDeclaration = node.Declaration;
            // A local copy, so the ref adjustment below affects only this report and never the
            // field.
            var level = _level;

            // SyntaxToken is a struct, so this matches whenever a declaration exists, even for
            // catch (Exception) with an empty identifier. A catch with no declaration skips the
            // filters and the level adjustment.
            if (catchDeclaration?.Identifier is {} declarationIdentifier)
            {
                if (SwallowedExtensions.LegalThrowPredicate(node, model, declarationIdentifier) ||
                    SwallowedExtensions.AggrFalsePositive(node, model, declarationIdentifier, catchDeclaration))
                {
                    return;
                }

                DecreaseIfLogged(model,
                                 node,
                                 declarationIdentifier,
                                 ref level);
            }

            var firstLine = node.GetLocation().GetLineSpan().StartLinePosition.Line + 1;
            // Zero means no throw was found, since real lines are 1-based.
            var secondLine = GetSecondaryLine(node);
            int[] lineNumbers =
                secondLine != 0
                    ? [firstLine, secondLine]
                    : [firstLine];
            // catch (IOException e) gives the formatted message with "e". A bare catch or an
            // unnamed declaration gives the plain message.
            var message =
                !string.IsNullOrWhiteSpace(catchDeclaration?.Identifier.Text)
                    ? string.Format(AnalyzerResources.V3052FormatMessage, catchDeclaration?.Identifier.Text)
                    : AnalyzerResources.V3052Message;

            results.AppendError(RuleAliases, lineNumbers, message, string.Empty, level);
        }

        private static int GetSecondaryLine(CatchClauseSyntax node)
        {
            return
            node.Block.DescendantNodesAndSelf()
                .OfType<ThrowStatementSyntax>()
                .Select(syntax => syntax.SkipParenthesize())
                .Select(syntaxNode => syntaxNode.GetLocation().GetLineSpan().StartLinePosition.Line + 1)
                .FirstOrDefault();
        }

        private void DecreaseIfLogged(SemanticModelAdapter model, CatchClauseSyntax node, SyntaxToken errorObjectToken, ref uint level)
        {
            var catchStatementNodes = node.Block?.Statements;
            if (!catchStatementNodes.HasValue)
            {
                return;
            }
            // Only top-level statements with no throw anywhere inside them are kept.
            var notEmptyStatements = catchStatementNodes
                                     .Value
                                     .Cast<StatementSyntax>()
                                     .Where(catchTopStatement => !catchTopStatement
                                                                  .DescendantNodesAndSelf()
                                                                  .OfType<ThrowStatementSyntax>()
                                                                  .Any())
                                     .ToList();
            if (notEmptyStatements.Count is 0)
            {
                return;
            }
            // The range runs from the first kept statement to the last one, so it also spans any
            // throwing statements between them.
            var flowInsideCatch = model.AnalyzeDataFlow(notEmptyStatements.First(),
                                                        notEmptyStatements.Last());
            // Symbols are matched by name rather than by identity, and a null analysis counts as
            // not read.
            var errorIsInside = flowInsideCatch?.ReadInside.Any(readInSymbol => readInSymbol.Name ==
                                                                 errorObjectToken.Text) ?? false;
            if (errorIsInside)
            {
                SyntaxNodeUtils.DecreaseWarningLevel(ref level);
            }
        }
    }
}
