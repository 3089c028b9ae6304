/*
 * Flags pairs of nearby assignments whose right-hand sides are the same constant string, when a
 * word of that string appears in one left-hand identifier but not in the other. Class, struct and
 * block visits each pass the node and its direct children to the inherited ParserIdentifiers. The
 * overrides work with that base: GetTokensToNode supplies the identifier tokens of an expression,
 * and SearchAntagonists compares the collected BoxIdentifiers entries pairwise. Hits are gathered
 * as BoxError items, duplicate words are pruned, and each remaining hit is reported on both
 * right-hand lines.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using EvbenorReportsLibrary.AnalyzerReport.Enums;
using System.Collections.Generic;

namespace BelraVex.ObmeRix.Analyzer.Rules;

public class V3091CSharpRule :
    BaseParserWord,
    Base.ISingleErrorCodeRule,
    Base.IVisitBlockRule,
    Base.IVisitClassDeclarationRule,
    Base.IVisitStructDeclarationRule
{
    public const string errorCode = "V3091";

    public AnalyzerType AnalyzerType { get; } = AnalyzerType.CSharp;

    public string ErrorCode { get; } = errorCode;

    public uint Level { get; } = 2;

    public uint CWEId { get; } = 0;

    public void VisitClassDeclaration(
        SemanticModelAdapter model,
        VisitInfo visitInfo,
        ClassDeclarationSyntax node,
        AnalysisResults results)
    {
        ApplyRuleV3091(model, node, node.ChildNodes(), results);
    }

    public void VisitStructDeclaration(
        SemanticModelAdapter model,
        VisitInfo visitInfo,
        StructDeclarationSyntax node,
        AnalysisResults results)
    {
        ApplyRuleV3091(model, node, node.ChildNodes(), results);
    }

    public void VisitBlock(
        SemanticModelAdapter model,
        VisitInfo visitInfo,
        BlockSyntax node,
        AnalysisResults results)
    {
        ApplyRuleV3091(model, node, node.ChildNodes(), results);
    }

    //проверка замен
    private void ApplyRuleV3091(SemanticModelAdapter model, SyntaxNode blockNode, IEnumerable<SyntaxNode> childNodes, AnalysisResults results)
    {
        ParserIdentifiers(model, blockNode, childNodes, results);
    }

    /// <summary>
    /// These single-letter words still count. Every other one-letter word is skipped, both as a
    /// word of the string and as a piece left after splitting an identifier.
    /// </summary>
    private static List<string> oneSymbolWords = ["x", "X", "y", "Y", "z", "Z"];

    //поиск дубликатов вызова
    protected override void SearchAntagonists(SemanticModelAdapter model, SyntaxNode blockNode, List<BoxIdentifiers> identifiers, AnalysisResults results)
    {
        // Hits are collected here first, so that entries sharing a word can be pruned before
        // anything is reported.
        var errors = new List<BoxError>();

        for (var i = 0; i < identifiers.Count - 1; i++)
        {
            for (var j = i + 1; j < identifiers.Count; j++)
            {
                // A pair is compared only when both entries have a left side and their Index
                // values differ by at most 5: Index 3 and 8 are compared, 3 and 9 are not. The
                // nested check then skips a pair whose second right side is the same variable that
                // the first one assigns.
                if (identifiers[i].LeftNode is not null && identifiers[j].LeftNode is not null && identifiers[j].Index - identifiers[i].Index <= 5)
                {
                    // сверяем не одинаковые ли переменные присваиваются
                    if (!SyntaxNodeUtils.AreNodesTheSameVariable(
                            model,
                            identifiers[i].LeftNode,
                            identifiers[j].RightNode,
                            SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways))
                    {
                        // Both right sides must be compile-time constants holding equal strings. A
                        // missing value, a null or a non-string constant ends the work on this
                        // pair.
                        var firstConstValue = model.GetConstantValue(identifiers[i].RightNode);
                        var secondConstValue = model.GetConstantValue(identifiers[j].RightNode);

                        //если обе правых части - одинаковые строки
                        if (firstConstValue.HasValue && secondConstValue.HasValue && firstConstValue.Value != null && secondConstValue.Value != null
                            && firstConstValue.Value is string && secondConstValue.Value is string
                            && firstConstValue.Value.Equals(secondConstValue.Value))
                        {
                            // получаем каждое слово строки
                            foreach (Match match in Regex.Matches(firstConstValue.Value as string, @"(?<=^|[^a-zA-Z]+)[a-zA-Z]+(?=[^a-zA-Z]+|$)"))
                            {
                                // The regex takes each maximal run of Latin letters as one word,
                                // so "item_count2" gives "item" and "count". Once found is set,
                                // the word loop ends, so a pair yields at most one error.
                                var found = false;

                                // ищем в левой части строки вхождение данного слова
                                var insideFirstWords = identifiers[i].Left.Where(l => l.Text.SearchSubWord(match.Value));
                                // First direction: the word sits in an identifier on i's left
                                // side. It counts only if no identifier on j's left side contains
                                // it and CheckIdentifiers accepts it, which records j's right side
                                // as FirstNode.
                                foreach (var firstWord in insideFirstWords)
                                {
                                    // такую замену не примем в рассчет в виду того, что в первой его нет
                                    if (match.Value.Length == 1 && !oneSymbolWords.Contains(match.Value))
                                        continue;

                                    if (!identifiers[j].Left.Any(l => l.Text.SearchSubWord(match.Value))
                                        && CheckIdentifiers(identifiers[j], identifiers[i], firstWord, match.Value, errors))
                                    {
                                        found = true;
                                        break;
                                    }
                                }

                                if (found)
                                    break;

                                // ищем в левой части строки вхождение данного слова
                                var insideSeconWords = identifiers[j].Left.Where(l => l.Text.SearchSubWord(match.Value));
                                // This mirrors the loop above with i and j swapped, so the word
                                // may sit on either side. Here FirstNode is i's right side.
                                foreach (var secondWord in insideSeconWords)
                                {
                                    // такую замену не примем в рассчет в виду того, что в первой его нет
                                    if (match.Value.Length == 1 && !oneSymbolWords.Contains(match.Value))
                                        continue;

                                    if (!identifiers[i].Left.Any(l => l.Text.SearchSubWord(match.Value))
                                            && CheckIdentifiers(identifiers[i], identifiers[j], secondWord, match.Value, errors))
                                    {
                                        found = true;
                                        break;
                                    }
                                }

                                if (found)
                                    break;
                            }
                        }
                    }
                }
            }
        }

        //обработка дубликатов ошибок
        for (var i = errors.Count - 1; i >= 0; i--)
        {
            // The loop walks backwards. A text is removed only when both of the first two entries
            // carry it. Every entry with that text is then dropped, and i moves back by the
            // removed count minus one before the loop's own decrement. For [A, A, B], i=2 keeps B,
            // and i=1 removes both A entries and ends the loop with [B].
            var incorrectText = errors[i].IncorrectText;
            if (errors.Take(2).Count(e => e.IncorrectText == incorrectText) > 1)
            {
                i -= errors.RemoveAll(e => e.IncorrectText == incorrectText) - 1;
            }
        }

        //загрузка результата
        foreach (var err in errors)
        {
            // The short message names the word; the verbose one also shows FirstNode's normalized
            // text.
            results.AppendError(
                this,
                [err.FirstNode.GetLineNumber(), err.SecondNode.GetLineNumber()],
                string.Format(AnalyzerResources.V3091Message, err.IncorrectText),
                string.Format(AnalyzerResources.V3091VerboseMessage, err.FirstNode.GetNormalizedText(), err.IncorrectText)
            );
        }
        return;
    }

    /// <summary>
    /// One finding: the word missing from one left side, plus the two right-hand expressions whose
    /// lines are reported.
    /// </summary>
    private class BoxError
    {
        public string IncorrectText { get; set; }

        public SyntaxNode FirstNode { get; set; }

        public SyntaxNode SecondNode { get; set; }
    }

    //поиск вхождений замен и записи ошибки
    private static bool CheckIdentifiers(BoxIdentifiers firstIdentifier, BoxIdentifiers secondIdentifier, TokensToNode token, string incorrectText, List<BoxError> errors)
    {
        // получаем слова, которые, скорее всего, описывают ошибку, а не ключевые слова, как например "Id", которые вырезаем из описания ошибки
        var splitNames = token.Text.SplitSubWord(incorrectText)
          .Select(str => Regex.Replace(str, @"\d", "")) //избавляемся от цифр для условий, когда там какая-то сущность в словах, вроде как "3D"
          .Where(str => !string.IsNullOrWhiteSpace(str) && (str.Length != 1 || oneSymbolWords.Contains(str))).ToArray();

        // если нашли имя отклонения или переменных, которые ему съотвествовали бы
        if (splitNames.Length == 0 || splitNames.Any(sw => firstIdentifier.Left.Any(l => l.Text.Contains(sw))))
        {
            // The error is recorded in either of two cases. The first is when splitting the
            // identifier around the word leaves no usable piece after digits are stripped and
            // blank or one-letter pieces (other than x, y, z) are dropped: a piece "3D" becomes
            // "D" and is dropped. The second is when a remaining piece occurs in an identifier on
            // firstIdentifier's left side, the side lacking the word.
            errors.Add(new BoxError
            {
                IncorrectText = incorrectText,
                FirstNode = firstIdentifier.RightNode,
                SecondNode = secondIdentifier.RightNode
            });

            // True makes the caller stop scanning further words for this pair.
            return true;
        }

        return false;
    }

    //поиск идентификаторов в левой и правых частей
    protected override IEnumerable<TokensToNode> GetTokensToNode(SemanticModelAdapter model, SyntaxNode expressionSyntax, bool isAddLiteralExpression)
    {
        // Nodes that are not expressions yield no tokens.
        if (expressionSyntax is not ExpressionSyntax expression)
            return [];

        // Member nodes of the expression are unwrapped through element access and parentheses to
        // elementary nodes. Only IdentifierNameSyntax results are kept, each paired with its first
        // token; anything else maps to null and is filtered out.
        return SyntaxNodeUtils.GetMemberNodes(model, expression, SyntaxNodeUtils.FindMemberOptions.Self)
            .SelectMany(member => member.GetAllExpressions(
                    WrappingExpressions.ElementAccess | WrappingExpressions.Parenthesize,
                    AllExpressionsOptions.ReturnFirstElement | AllExpressionsOptions.GetElementaryNode)
                .Select(e => (e is IdentifierNameSyntax identifier)
                    ? new TokensToNode
                    {
                        Node = e,
                        Token = identifier.DescendantTokens().FirstOrDefault()
                    }
                    : null).Where(ttn => ttn is not null))
            .ToArray();
    }
}
