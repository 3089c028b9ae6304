/*
 * Reports parameters that a method, parenthesized lambda or anonymous method never references,
 * when a sibling parameter with a near-identical name and the same type is referenced more than
 * once. That pattern suggests one parameter was written in place of the other. Each visitor passes
 * its parameter list and body to ApplyRuleV3065, which runs ApplyRuleV3065_Impl and appends one
 * error per returned parameter. The implementation resolves every identifier in the body to a
 * symbol, splits the parameters into used and unused, and asks IsInterestingCombination about each
 * unused one. That check tries two pairings: names equal except for a trailing digit, and names
 * that differ only by words from one group of InterestedNames.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using EvbenorReportsLibrary.AnalyzerReport.Enums;

namespace BelraVex.ObmeRix.Analyzer.Rules {
    public class V3065CSharpRule : ISingleErrorCodeRule, IRule, IRuleInfo, IVisitMethodDeclarationRule, IVisitParenthesizedLambdaExpressionRule, IVisitAnonymousMethodExpressionRule {
      /// <summary>
      /// Diagnostic error code
      /// </summary>
      public const string errorCode = "V3065";

      /// <summary>
      /// Default reporting level; per the Level summary, 2 means info.
      /// </summary>
      private const uint defaultLevel = 2;

      /// <summary>
      /// Analyzer type: C#, C, CPP, JS, etc.
      /// </summary>
      public AnalyzerType AnalyzerType => AnalyzerType.CSharp;

      /// <summary>
      /// Error code (null value means one error for all rules).
      /// </summary>
      public string ErrorCode => V3065CSharpRule.errorCode;

      /// <summary>
      /// Error level (0 - error, 1 - warning, 2 - info).
      /// </summary>
      public uint Level => this.level;

      /// <summary>
      /// Common Weakness Enumeration id (0 == no CWE categorisation).
      /// </summary>
      public uint CWEId => 0;


      uint level = V3065CSharpRule.defaultLevel;

      /// <summary>
      /// Number of trailing characters two names may differ in for AreStrsEqExceptSmb; with 1, 'p1'
      /// and 'p2' can pair up.
      /// </summary>
      readonly ushort ExceptedSymbolsCount = 1;


      public void VisitMethodDeclaration(SemanticModelAdapter model, VisitInfo visitInfo, MethodDeclarationSyntax node, AnalysisResults results) {
        ApplyRuleV3065(model,
                       node.ParameterList.Parameters.ToList(),
                       node.Body,
                       results);
      }

      public void VisitParenthesizedLambdaExpression(SemanticModelAdapter model, VisitInfo visitInfo, ParenthesizedLambdaExpressionSyntax node, AnalysisResults results) {
        ApplyRuleV3065(model,
                       node.ParameterList.Parameters.ToList(),
                       node.Body,
                       results);
      }

      /// <summary>
      /// ParameterList is null for an anonymous method written as delegate { } with no parentheses,
      /// and the null list makes the implementation return early.
      /// </summary>
      public void VisitAnonymousMethodExpression(SemanticModelAdapter model, VisitInfo visitInfo, AnonymousMethodExpressionSyntax node, AnalysisResults results) {
        ApplyRuleV3065(model,
                       node.ParameterList?.Parameters.ToList(),
                       node.Body,
                       results);
      }


      /*
        V3065. Parameter 'ExceedX' is not used inside constructor body. Consider replacing it with 'ExceedY'.

        Example:

              public abstract class ADjustment
              {
                public double ExceedX;
                public double ExceedY;

                protected ADjustment(double exceedX, double exceedY)
                {
                  ExceedX = exceedY;
                  ExceedY = exceedY; // <=
                }
              }
        */
      public void ApplyRuleV3065(SemanticModelAdapter model, List<ParameterSyntax> parameters, SyntaxNode body, AnalysisResults results) {
        // Each selected parameter gets its own error, located at that parameter, with its name in
        // the verbose message.
        if (ApplyRuleV3065_Impl(model, parameters, body, out var unusedParams)) {
          foreach (var unusedParam in unusedParams) {
            results.AppendError(this, unusedParam, AnalyzerResources.V3065Message,
                                string.Format(AnalyzerResources.V3065VerboseMessage, unusedParam.Identifier.ValueText));
          }
        }
      }

      /// <summary>
      /// Returns true when at least one parameter was selected; unusedParams is a new list in every
      /// case, and stays empty on the early exits.
      /// </summary>
      private bool ApplyRuleV3065_Impl(SemanticModelAdapter model, List<ParameterSyntax> parameters, SyntaxNode body, out List<ParameterSyntax> unusedParams) {
        unusedParams = new List<ParameterSyntax>();

        // parameters have to exist
        if (body == null || parameters == null || parameters.Count <= 1) {
          // A lone parameter has no sibling to be confused with, so lists of zero or one are
          // skipped, as are members without a body.
          return false;
        }

        // symbols of identifiers in a whole body of method
        var identifiersSymbols = body
          .DescendantNodesAndSelf()
          .OfType<IdentifierNameSyntax>()
          .Select(model.GetSymbol)
          .ToList();

        // tuple for any parameter: <name, type, symbol>
        var tuplesParams = parameters.Select(p => CreateStrTypeSmbTuple(model, p)).ToList();

        // tuple for unused params
        var unusedTuples = tuplesParams.Where(p => !identifiersSymbols.Contains(p.Item3)).ToList();

        // tuple for used params
        var usedTuples = tuplesParams.Except(unusedTuples).ToList();

        // identifiersSymbols keeps one entry per occurrence, so AreParamsUsedOnce can later count
        // how often a parameter is referenced.
        foreach (var unusedTuple in unusedTuples) {
          if (IsInterestingCombination(unusedTuple, usedTuples, identifiersSymbols)) {
            // Parameter names are unique within one list, so the lookup by name returns the node
            // this tuple was built from.
            unusedParams.Add(GetParamByStr(unusedTuple.Item1, parameters));
          }
        }

        return unusedParams.Count != 0;
      }

      private ParameterSyntax GetParamByStr(string paramName, List<ParameterSyntax> parameters) {
        return parameters.First(p => string.Equals(p.Identifier.ValueText, paramName));
      }


      /// <summary>
      /// Item1 is the name, Item2 the declared type and Item3 the parameter symbol, which is what
      /// body identifiers are compared against.
      /// </summary>
      private Tuple<string, ITypeSymbol, ISymbol> CreateStrTypeSmbTuple(SemanticModelAdapter model, ParameterSyntax param) {
        return Tuple.Create(param.Identifier.ValueText, model.GetTypeSymbol(param), model.GetSymbol(param));
      }

      private bool IsInterestingCombination(
        Tuple<string, ITypeSymbol, ISymbol> unusedTuple,
        List<Tuple<string, ITypeSymbol, ISymbol>> usedTuples,
        List<ISymbol> identifiersSymbols) {

        var appropriateTuples = new List<Tuple<string, ITypeSymbol, ISymbol>>(usedTuples.Count);

        // Pairs by trailing digit: for unused 'point1' and used 'point2', the lengths match, the
        // used name's last character is a digit, and the prefixes 'point' agree.
        var differByOneSymbolTuples = usedTuples.Where(p => AreStrsEqExceptSmb(p.Item1, unusedTuple.Item1, ExceptedSymbolsCount));

        appropriateTuples.AddRange(differByOneSymbolTuples);

        // Fires only if some paired parameter is referenced at least twice and every paired
        // parameter has the unused one's type: for (int x1, int x2) with body x2 + x2, x1 is
        // reported; with x2 written once it is not.
        if (appropriateTuples.Count != 0
            && !AreParamsUsedOnce(appropriateTuples, identifiersSymbols)
            && appropriateTuples.TrueForAll(p => unusedTuple.Item2.EqualsSymbol(p.Item2))) {
          return true;
        }

        foreach (var interestedName in InterestedNames) {
          appropriateTuples.Clear();

          // Picks the first word of the group that SearchSubWord finds in the unused name, e.g.
          // 'X' in 'exceedX' for the X/Y/Z group.
          var containsSubWord = interestedName.FirstOrDefault(
            (nc) => unusedTuple.Item1.SearchSubWord(nc, true));

          if (containsSubWord != null) {
            appropriateTuples.AddRange(CreateInterestedTuple(
              interestedName,
              containsSubWord,
              unusedTuple,
              usedTuples));

            // The list starts with the unused parameter, which has no references, so this passes
            // only when a matched used parameter appears two or more times; a group with no
            // matched parameter never passes.
            if (!AreParamsUsedOnce(appropriateTuples, identifiersSymbols)) {
              if (appropriateTuples.TrueForAll(p => p.Item2.EqualsSymbol(unusedTuple.Item2))) {
                return true;
              }
            }
          }
        }

        return false;
      }

      /// <summary>
      /// Names may differ only in their last exceptedSymbols characters, and only if that tail of
      /// str1 contains a digit; names no longer than exceptedSymbols never match.
      /// </summary>
      private static bool AreStrsEqExceptSmb(string str1, string str2, ushort exceptedSymbols) {
        if (str1.Length != str2.Length) {
          return false;
        }

        if (str1.Length <= exceptedSymbols) {
          return false;
        }

        var commonLength = str1.Length - exceptedSymbols;

        if (!str1.Substring(commonLength).Any(Char.IsDigit)) {
          return false;
        }

        return string.Equals(str1.Substring(0, commonLength), str2.Substring(0, commonLength));
      }

      private static bool AreParamsUsedOnce(List<Tuple<string, ITypeSymbol, ISymbol>> usedParamsTuples, List<ISymbol> identifiersSymbols) {
        return usedParamsTuples.TrueForAll(p => identifiersSymbols.Count(s => p.Item3.EqualsSymbol(s)) <= 1);
      }

      private List<Tuple<string, ITypeSymbol, ISymbol>> CreateInterestedTuple(
        string[] interestedNames,
        string unusedStr,
        Tuple<string, ITypeSymbol, ISymbol> unusedTuple,
        List<Tuple<string, ITypeSymbol, ISymbol>> usedTuples) {

        // Seeded with the unused tuple, so the caller's type and usage checks cover it along with
        // the matches.
        var appropriateTuples = new List<Tuple<string, ITypeSymbol, ISymbol>>(usedTuples.Count) { unusedTuple };

        // The other words of the group, uppercased; the word found in the unused name is excluded.
        var predefinedStrs = interestedNames
          .Where(p => !object.Equals(p, unusedStr))
          .Select(p => p.ToUpper())
          .ToList();

        var unusedStrWithoutKeyword = GetStrWithoutKeywordInUpCase(unusedTuple.Item1.ToUpper(), unusedStr.ToUpper());

        foreach (var usedTuple in usedTuples) {
          var usedStrUp = usedTuple.Item1.ToUpper();

          foreach (var predefinedStrUp in predefinedStrs) {
            // A used name matches when it is exactly another group word, or when it equals the
            // unused name once each has its own word removed: 'exceedX' without 'X' and 'exceedY'
            // without 'Y' both give 'EXCEED'. Uppercasing makes the comparison case-insensitive.
            if (string.Equals(predefinedStrUp, usedStrUp) || 
                string.Equals(unusedStrWithoutKeyword, GetStrWithoutKeywordInUpCase(usedStrUp, predefinedStrUp))) {
              appropriateTuples.Add(usedTuple);
              // One matching word is enough, so each used parameter is added at most once.
              break;
            }
          }
        }

        return appropriateTuples;
      }

      /// <summary>
      /// Removes only the first occurrence of the keyword, and returns null when it is absent.
      /// </summary>
      private string GetStrWithoutKeywordInUpCase(string srcStrUp, string keywordUp) {
        var index = srcStrUp.IndexOf(keywordUp);

        if (index == -1) {
          return null;
        }

        return srcStrUp.Remove(index, keywordUp.Length);
      }


      /// <summary>
      /// Groups of words that tend to name paired parameters; 'First' appears in two groups, so a
      /// name containing it is tried against both.
      /// </summary>
      private static readonly string[][] InterestedNames = new string[][] {
        new[] { "A", "B", "C" },
        new[] { "X", "Y", "Z" },
        new[] { "Row", "Column" },
        new[] { "Top", "Bottom" },
        new[] { "First", "Last" },
        new[] { "Start", "End" },
        new[] { "Left", "Right", "Up", "Down" },
        new[] { "Width", "Height", "Depth" },
        new[] { "Min", "Max" },
        new[] { "High", "Low" },
        new[] { "First", "Second", "Third" },
        new[] { "From", "To" },
        new[] { "Lower", "Upper" },
      };
    }
}
