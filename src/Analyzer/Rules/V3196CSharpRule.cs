/*
 * Reports parameters that a method, constructor, destructor or parenthesized lambda never uses by
 * name, while its body uses a local, field or property whose name and type resemble that
 * parameter. Each visit method gathers the identifier names in the body (for constructors, also in
 * the initializer) and passes them to ApplyRule. ApplyRule sorts every identifier through
 * DetermineIdentifierWithParametersSimilarity. Any direct use of a parameter clears it from
 * suspicion, whichever order the uses appear in. AreLookLikeNames decides name resemblance by
 * comparing name parts against a percentage limit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using EvbenorReportsLibrary.AnalyzerReport.Enums;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
    /// <summary>
    /// Registers for four declaration kinds and reports under the single code V3196, with level 2
    /// and no CWE id.
    /// </summary>
    public class V3196CSharpRule :
        ISingleErrorCodeRule,
        IVisitMethodDeclarationRule,
        IVisitConstructorDeclarationRule,
        IVisitDestructorDeclarationRule,
        IVisitParenthesizedLambdaExpressionRule
    {
        public const string errorCode = "V3196";
        public string ErrorCode { get => errorCode; }
        public uint Level { get => 2; }
        public uint CWEId => 0;
        public AnalyzerType AnalyzerType => AnalyzerType.CSharp;

        public void VisitMethodDeclaration(SemanticModelAdapter model, VisitInfo visitInfo, MethodDeclarationSyntax node, AnalysisResults results)
        {
            IMethodSymbol methodSymbol;
            // Overrides are skipped, as are methods whose symbol cannot be resolved.
            if (!model.TryGetSymbol(node, out methodSymbol) || methodSymbol.IsOverride)
                return;

            // When Body is null, as for abstract or expression-bodied methods, null is passed and
            // ApplyRule reports nothing.
            ApplyRule(results, node.ParameterList, node.Body?.DescendantNodes().OfType<IdentifierNameSyntax>(), model);
        }

        public void VisitDestructorDeclaration(SemanticModelAdapter model, VisitInfo visitInfo, DestructorDeclarationSyntax node, AnalysisResults results)
        {
            ApplyRule(results, node.ParameterList, node.Body?.DescendantNodes().OfType<IdentifierNameSyntax>(), model);
        }

        public void VisitParenthesizedLambdaExpression(SemanticModelAdapter model, VisitInfo visitInfo, ParenthesizedLambdaExpressionSyntax node, AnalysisResults results)
        {
            ApplyRule(results, node.ParameterList, node.Body?.DescendantNodes().OfType<IdentifierNameSyntax>(), model);
        }

        public void VisitConstructorDeclaration(SemanticModelAdapter model, VisitInfo visitInfo, ConstructorDeclarationSyntax node, AnalysisResults results)
        {
            // Identifiers from the constructor initializer, such as the arguments of base(...) or
            // this(...), count as uses, so a parameter forwarded only there is still treated as
            // used.
            var identifiersInBody = new List<IdentifierNameSyntax>();
            if (node.Body != null)
                identifiersInBody.AddRange(node.Body?.DescendantNodes().OfType<IdentifierNameSyntax>());
            if (node.Initializer != null)
                identifiersInBody.AddRange(node.Initializer?.DescendantNodes().OfType<IdentifierNameSyntax>());
            ApplyRule(results, node.ParameterList, identifiersInBody, model);
        }

        private void ApplyRule(AnalysisResults results, ParameterListSyntax parameterList, IEnumerable<IdentifierNameSyntax> bodyIdentifiers, SemanticModelAdapter model)
        {
            // Nothing is reported without a parameter list or when the body yields no identifiers.
            if (parameterList == null || bodyIdentifiers == null || !bodyIdentifiers.Any()) return;
            // Maps each parameter to the look-alike identifiers found for it; a parameter removed
            // from this map can no longer be reported.
            var innerVariablesForParametersMap = new Dictionary<ParameterSyntax, List<IdentifierNameSyntax>>();
            var parameters = parameterList.Parameters;
            foreach (var parameter in parameters)
            {
                innerVariablesForParametersMap.Add(parameter, new List<IdentifierNameSyntax>());
            }
            foreach (var identifier in bodyIdentifiers)
            {
                var similarityKind = DetermineIdentifierWithParametersSimilarity(identifier, parameters, model, out ParameterSyntax similarParameter);
                if (similarityKind == SimilarityKind.Parameter)
                {
                    // A single real use of the parameter removes it for good, and this also
                    // discards any look-alikes already collected for it.
                    innerVariablesForParametersMap.Remove(similarParameter);
                }
                else if (similarityKind == SimilarityKind.ItLooksLikeParameter)
                {
                    // The key may already be gone because the parameter was used earlier, so later
                    // look-alikes must not re-add it.
                    if (innerVariablesForParametersMap.ContainsKey(similarParameter))
                    { 
                        innerVariablesForParametersMap[similarParameter].Add(identifier);
                    }
                }
            }
            foreach (var param in innerVariablesForParametersMap.Keys)
            {
                if (innerVariablesForParametersMap[param].Count > 0)
                {
                    // Look-alikes are sorted by source position, and the report carries the
                    // parameter plus the first three of them, so two, three or four nodes in all.
                    var items = innerVariablesForParametersMap[param].OrderBy(n => n.SpanStart);
                    var errorSens = new List<SyntaxNode> { param };
                    errorSens.AddRange(items.Take(3));
                    // One error is appended for each parameter that still has at least one
                    // look-alike.
                    results.AppendError(this, errorSens,
                        string.Format(AnalyzerResources.V3196Message),
                        string.Format(AnalyzerResources.V3196MessageVerbose, param.Identifier.Text),
                        verbMsgFormatString: AnalyzerResources.V3196MessageVerbose
                        );
                }
            }
        }

        /// <summary>
        /// The outcome for one identifier: unrelated, a real use of a parameter, or a resembling
        /// variable.
        /// </summary>
        enum SimilarityKind
        {
            NoSimilarity,
            Parameter,
            ItLooksLikeParameter
        }

        private SimilarityKind DetermineIdentifierWithParametersSimilarity(IdentifierNameSyntax identifier, IEnumerable<ParameterSyntax> parameters, SemanticModelAdapter model, out ParameterSyntax similarParameter)
        {
            // The out value is set only for the Parameter and ItLooksLikeParameter outcomes.
            similarParameter = null;
            var symbol = model.GetSymbol(identifier);
            if (symbol == null) return SimilarityKind.NoSimilarity;
            foreach (var parameter in parameters)
            {
                // A leading '@' is stripped from both names, so @class and class compare equal.
                var parameterName = parameter.Identifier.Text.TrimStart('@');
                var identifierIdentifierName = identifier.Identifier.Text;
                identifierIdentifierName = identifierIdentifierName.TrimStart('@');
                // A name match counts as a real use only when the identifier also binds to a
                // parameter symbol.
                if (parameterName == identifierIdentifierName && symbol.Kind == SymbolKind.Parameter)
                {
                    similarParameter = parameter;
                    return SimilarityKind.Parameter;
                }
            }
            // Only locals, fields and properties can stand in for a parameter; methods, types and
            // similar symbols are ignored.
            if (symbol.Kind != SymbolKind.Local && symbol.Kind != SymbolKind.Field && symbol.Kind != SymbolKind.Property)
            {
                return SimilarityKind.NoSimilarity;
            }
            // The name on the left of "Name =" inside an anonymous object or attribute argument
            // declares a member, so it is not treated as a look-alike.
            if ((identifier.Parent as NameEqualsSyntax) is NameEqualsSyntax nameEqualsSyntax && nameEqualsSyntax.Name == identifier)
            {
                return SimilarityKind.NoSimilarity;
            }
            // The right-hand name of a member access, as in other.count or this.count, is
            // excluded, so only bare names and the leftmost part of an access are candidates.
            if (identifier.Parent is MemberAccessExpressionSyntax memberAccess && memberAccess.Name == identifier)
            {
                return SimilarityKind.NoSimilarity;
            }
            var identifierType = model.GetTypeSymbol(identifier);
            if (identifierType == null)
            {
                return SimilarityKind.NoSimilarity;
            }
            // For x.Y the whole access is tested for being written, so x.Y = 1 counts as a write
            // involving x.
            var expressionToCheck = identifier.Parent is MemberAccessExpressionSyntax ? identifier.Parent : identifier;
            // A write is the left side of any assignment, including compound ones, or the operand
            // of a postfix or prefix unary expression.
            var isPartOfMemberWriteAccess = (expressionToCheck.Parent is AssignmentExpressionSyntax aes && aes.Left == expressionToCheck) 
                || (expressionToCheck.Parent is PostfixUnaryExpressionSyntax pues && pues.Operand == expressionToCheck) 
                || (expressionToCheck.Parent is PrefixUnaryExpressionSyntax spues && spues.Operand == expressionToCheck);

            foreach (var parameter in parameters)
            {
                // When the identifier is written, only ref parameters stay candidates; a parameter
                // whose symbol cannot be resolved is not skipped here.
                if (isPartOfMemberWriteAccess && model.TryGetSymbol(parameter, out IParameterSymbol param) && param.RefKind != RefKind.Ref)
                {
                    continue;
                }
                var parameterType = model.GetTypeSymbol(parameter);
                if (parameterType == null)
                {
                    continue;
                }
                // The parameter's type is compared with the identifier's type through
                // IsEqualOrBaseType, and parameters that fail this test cannot match.
                if (!parameterType.IsEqualOrBaseType(identifierType))
                {
                    continue;
                }
                // Parameters are tried in declaration order, and the first one whose name is
                // similar wins.
                if (AreLookLikeNames(identifier.Identifier.Text, parameter.Identifier.Text))
                {
                    similarParameter = parameter;
                    return SimilarityKind.ItLooksLikeParameter;
                }
            }
            return SimilarityKind.NoSimilarity;
        }

        /// <summary>Checks whether names are similar.</summary>
        /// <param name="name1">The name1.</param>
        /// <param name="name2">The name2.</param>
        /// <param name="acceptableDifferencePercentage">The acceptable difference percentage.</param>
        /// <param name="ignoreCase">if set to <c>true</c> [ignore case].</param>
        /// <param name="ignoreNamePartsOrder">if set to <c>true</c> [ignore name parts order].</param>
        /// <param name="ignoreNumbers">if set to <c>true</c> [ignore numbers].</param>
        /// <returns><c>true</c> if parameter1 name is similar to parameter2 names.</returns>
        private bool AreLookLikeNames(string name1, string name2, float acceptableDifferencePercentage = 20f, bool ignoreCase = true, bool ignoreNamePartsOrder = true, bool ignoreNumbers = true)
        {
            // Counts the difference in length plus the mismatched characters at matching
            // positions, lowercasing first when r is true. For example, count and cont give a
            // length difference of 1 and mismatches at index 2 (u/n) and index 3 (n/t), so the
            // result is 3.
            int GetCharDifferenceNumber(string str1, string str2, bool r)
            {
                if (r)
                {
                    str1 = str1.ToLower();
                    str2 = str2.ToLower();
                }
                var diff = Math.Abs(str1.Length - str2.Length);
                for (int charIndex = 0; charIndex < Math.Min(str1.Length, str2.Length); charIndex++)
                {
                    if (str1[charIndex] != str2[charIndex])
                    {
                        diff++;
                    }
                }
                return diff;
            }

            // A case-sensitive "m_" prefix is dropped from either name before comparison.
            if (name1.StartsWith("m_"))
            {
                name1 = name1.Substring(2);
            }
            if (name2.StartsWith("m_"))
            {
                name2 = name2.Substring(2);
            }
            // Both part lists come from SyntaxNodeUtils.GetNameParts, with ignoreNumbers passed
            // through.
            List<string> str1Parts = SyntaxNodeUtils.GetNameParts(name1, ignoreNumbers);
            List<string> str2Parts = SyntaxNodeUtils.GetNameParts(name2, ignoreNumbers);
            // When the part counts are equal, the parts of name1 are treated as the smaller list.
            List<string> littleStringParts = str1Parts.Count < str2Parts.Count ? str1Parts : str2Parts;
            List<string> bigStringParts = littleStringParts == str1Parts ? str2Parts : str1Parts;
            // The divisor is the longer of the joined part strings. If both are empty, the final
            // ratio is NaN or infinity and the comparison yields false.
            float maxStringLength = Math.Max(string.Join("", littleStringParts).Length, string.Join("", bigStringParts).Length);

            float linesDifferenceValue = 0;
            if (ignoreNamePartsOrder)
            {
                // Each tuple holds a part index in the smaller list, a part index in the larger
                // list and their character difference.
                var matches = new List<Tuple<int, int, int>>();
                bool pairFound = false;
                // The loop repeats while any pair changed. A pair replaces the existing matches of
                // both its parts only when its difference is strictly lower than each of theirs.
                do
                {
                    pairFound = false;
                    for (int i = 0; i < littleStringParts.Count; i++)
                    {
                        var str1Part = littleStringParts[i];
                        var bestMatch = matches.FirstOrDefault(x => x.Item1 == i);
                        for (int j = 0; j < bigStringParts.Count; j++)
                        {
                            var str2Part = bigStringParts[j];
                            var bestMatchForSecondLine = matches.FirstOrDefault(x => x.Item2 == j);
                            var diff = GetCharDifferenceNumber(str1Part, str2Part, ignoreCase);
                            if (bestMatchForSecondLine == null || diff < bestMatchForSecondLine.Item3)
                            {
                                if (bestMatch == null || diff < bestMatch.Item3)
                                {
                                    // Removing a null entry from the list does nothing, so a part
                                    // that has no match yet needs no separate branch.
                                    matches.Remove(bestMatch);
                                    matches.Remove(bestMatchForSecondLine);
                                    bestMatch = new Tuple<int, int, int>(i, j, diff);
                                    matches.Add(bestMatch);
                                    pairFound = true;
                                }
                            }
                        }
                    }
                }
                while (pairFound);
                // The total is the sum of matched differences plus the full length of every
                // unmatched part in the larger list; unmatched parts of the smaller list add
                // nothing.
                linesDifferenceValue += matches.Select(x => x.Item3).Sum();
                for (int j = 0; j < bigStringParts.Count; j++)
                {
                    if (!matches.Any(x => x.Item2 == j))
                        linesDifferenceValue += bigStringParts[j].Length;
                }
            }
            else
            {
                // Without reordering, parts are paired by index, and the extra parts of the larger
                // list add their lengths.
                for (int i = 0; i < littleStringParts.Count; i++)
                {
                    var str1Part = littleStringParts[i];
                    var str2Part = bigStringParts[i];
                    var diff = GetCharDifferenceNumber(str1Part, str2Part, ignoreCase);
                    linesDifferenceValue += diff;
                }
                for (int i = littleStringParts.Count; i < bigStringParts.Count; i++)
                {
                    linesDifferenceValue += bigStringParts[i].Length;
                }
            }

            //fast checking for singular / plural conflict
            if (linesDifferenceValue == 1 && (name1.EndsWith("s") != name2.EndsWith("s")))
            {
                return false;
            }

            // For example, items and itens, each forming one part, differ by 1 out of 5
            // characters, which is 20 percent and still passes the default 20f limit.
            return (linesDifferenceValue / maxStringLength) * 100 <= acceptableDifferencePercentage;
        }
    }
}
