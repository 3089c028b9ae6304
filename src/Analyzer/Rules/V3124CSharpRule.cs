/*
 * Reports an if statement whose condition checks one dictionary-typed variable for a key while the
 * guarded branch adds that key to a different variable with a similar name. VisitIfStatement hands
 * each if statement to ApplyRuleV3124. That method splits the condition's Contains, ContainsKey
 * and TryGetValue calls into negated and plain ones, then pairs negated checks with Add calls in
 * the then branch and plain checks with Add calls in the else branch. FindError sets aside Add
 * calls whose receiver is the checked variable itself. AppendError reports a leftover Add only
 * when its key matches an unused check's key and the two receiver names pass IsSimilarNames.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using EvbenorReportsLibrary.AnalyzerReport.Enums;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
    /// <summary>
    /// Holds no per-visit state: the lists used while matching are created inside FindError on each
    /// call.
    /// </summary>
    public class V3124CSharpRule : ISingleErrorCodeRule, IVisitIfStatementRule
    {
        public const string errorCode = "V3124";

        /// <summary>
        /// Passed unchanged as the level of every reported error; the private setter keeps it fixed
        /// from outside the class.
        /// </summary>
        public uint Level { get; private set; } = 2;

        private const string InvocationNameAdd = "Add";
        /// <summary>
        /// Method names that count as a key check in the condition, compared by exact,
        /// case-sensitive text against the called member name.
        /// </summary>
        private string[] _invocationNamesContains = { "ContainsKey", "Contains", "TryGetValue" };
        /// <summary>
        /// Compared against the simple type name of the receiver, so a generic
        /// Dictionary&lt;string, int&gt; matches through its Name "Dictionary" and type arguments
        /// are ignored.
        /// </summary>
        private string[] _dictionaryCollections = { "Dictionary", "SortedDictionary", "SortedList", "HybridDictionary", "ListDictionary", "OrderedDictionary", "StringDictionary" };

        public AnalyzerType AnalyzerType => AnalyzerType.CSharp;
        public string ErrorCode => errorCode;
        public uint CWEId => 0u;

        public void VisitIfStatement(
            SemanticModelAdapter model,
            VisitInfo visitInfo,
            IfStatementSyntax node,
            AnalysisResults results
        )
        {
            ApplyRuleV3124(model, visitInfo, node, results);
        }

        private void ApplyRuleV3124(
            SemanticModelAdapter model,
            VisitInfo visitInfo,
            IfStatementSyntax node,
            AnalysisResults results)
        {
            // DescendantNodesAndSelf finds checks nested anywhere in the condition, e.g. both
            // calls in a.ContainsKey(k) && !b.Contains(k); the query is lazy and is re-evaluated
            // each time it is enumerated below.
            var invocationsContains = node.Condition.DescendantNodesAndSelf().Where(expr => expr.IsKind(SyntaxKind.InvocationExpression) && IsSuitableInvocation(expr, model, false))
                .OfType<InvocationExpressionSyntax>();
            // Negation counts only when it applies directly to the call: !x.ContainsKey(k),
            // x.ContainsKey(k) == false or x.ContainsKey(k) != true.
            var invocationsContainsLogicalNot = invocationsContains.Where(invocation => IsLogicalNotInvocation(invocation));
            // Plain checks are the remainder, so every call found lands in one of the two groups.
            var invocationsContainsWithoutLogicalNot = invocationsContains.Except(invocationsContainsLogicalNot);
            // With no key check on a dictionary, neither branch is scanned.
            if (!invocationsContainsLogicalNot.Any() && !invocationsContainsWithoutLogicalNot.Any())
                return;

            // Add calls are gathered from the whole then branch, including nested blocks, loops
            // and lambdas.
            var invocationsAdd = node.Statement.DescendantNodesAndSelf().Where(expr => expr.IsKind(SyntaxKind.InvocationExpression) && IsSuitableInvocation(expr, model, true))
                .OfType<InvocationExpressionSyntax>();
            // Without an else clause the null-conditional yields null and an empty list takes its
            // place, so the else pairing below is skipped.
            var invocationsElseAdd = node.Else?.DescendantNodesAndSelf().Where(expr => expr.IsKind(SyntaxKind.InvocationExpression) && IsSuitableInvocation(expr, model, true))
                .OfType<InvocationExpressionSyntax>() ?? new List<InvocationExpressionSyntax>();

            // A negated check guards the then branch: in if (!d.ContainsKey(k)) d.Add(k, v); the
            // Add runs when the key is absent.
            if (invocationsAdd.Any() && invocationsContainsLogicalNot.Any())
                FindError(model, invocationsAdd, invocationsContainsLogicalNot, node.Statement, results);

            // With a plain check the else branch is the key-absent path; the else clause becomes
            // the root for the try test in AppendError.
            if (invocationsElseAdd.Any() && invocationsContainsWithoutLogicalNot.Any())
                FindError(model, invocationsElseAdd, invocationsContainsWithoutLogicalNot, node.Else, results);
        }

        /// <summary>
        /// Sorts Add calls into those whose receiver is the same variable as some check's receiver,
        /// marking that check as used, and those with no such check. The unmatched Add calls go to
        /// AppendError, along with the unused checks, only if at least one check stays unused.
        /// </summary>
        private void FindError(SemanticModelAdapter model, IEnumerable<InvocationExpressionSyntax> invocationsAdd, IEnumerable<InvocationExpressionSyntax> invocationsContains, SyntaxNode root, AnalysisResults results)
        {
            // Add calls whose receiver matched no check receiver; these are the candidates for a
            // report.
            var oldInvocationContains = new List<InvocationExpressionSyntax>();
            // Checks matched by at least one Add call; each check is stored at most once, which
            // keeps the count comparison below valid.
            var countInvocationConatins = new List<InvocationExpressionSyntax>();

            foreach (var item in invocationsAdd)
            {
                var identifierAdd = (item.Expression as MemberAccessExpressionSyntax)?.Expression as IdentifierNameSyntax;
                var isMatch = false;
                foreach (var emptyInvocationContains in invocationsContains)
                {
                    var addInvocationIdentifier = (emptyInvocationContains.Expression as MemberAccessExpressionSyntax)?.Expression as IdentifierNameSyntax;
                    // Only the first matching check is recorded for each Add call, hence the break
                    // on both paths.
                    if (SyntaxNodeUtils.AreNodesTheSameVariable(model, identifierAdd, addInvocationIdentifier, SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways, null, null, true))
                    {
                        isMatch = true;
                        if (countInvocationConatins.Contains(emptyInvocationContains))
                            break;

                        countInvocationConatins.Add(emptyInvocationContains);
                        break;
                    }
                }
                if (!isMatch)
                    oldInvocationContains.Add(item);
            }

            // Example: checks on dict1 and dict2 with a single Add on dict2 leave dict1's check
            // unused (1 of 2 matched), so unmatched Add calls are still examined; when every check
            // was matched nothing is reported.
            if (countInvocationConatins.Count != invocationsContains.Count())
            {
                var emptyInvocationsContains = invocationsContains.Except(countInvocationConatins);
                oldInvocationContains.ForEach(errorInvocation => AppendError(model, errorInvocation, emptyInvocationsContains, root, results));
            }
        }

        /// <summary>
        /// Reports one Add call that writes to a variable other than the checked one. It skips Add
        /// calls inside a try statement below the branch root, constant keys, keys that differ from
        /// every unused check's key, and receivers whose names resemble no unused check's receiver.
        /// </summary>
        private void AppendError(SemanticModelAdapter model, InvocationExpressionSyntax errorInvocation, IEnumerable<InvocationExpressionSyntax> emptyInvocationsContains, SyntaxNode root, AnalysisResults results)
        {
            if (!(errorInvocation.Expression is MemberAccessExpressionSyntax))
                return;

            var identifierAdd = (errorInvocation?.Expression as MemberAccessExpressionSyntax)?.Expression as IdentifierNameSyntax;
            // The first argument is the key; IsSuitableInvocation guarantees at least one
            // argument.
            var addKeyExpression = errorInvocation.ArgumentList.Arguments[0].Expression.SkipParenthesize();
            if (IsSubTryStatement(root, errorInvocation))
                return;

            // A constant key, such as d2.Add("x", 1), is skipped even when a check uses the same
            // constant.
            if (model.GetConstantValue(addKeyExpression).HasValue)
                return;

            // The key must equal the first argument of at least one unused check, compared after
            // removing parentheses.
            if (!emptyInvocationsContains.Any(emptyInvocationContains => SyntaxNodeUtils.CompareExpressions(model, emptyInvocationContains.ArgumentList.Arguments[0].Expression.SkipParenthesize(), addKeyExpression, SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways)))
                return;

            // Picks the unused checks whose receiver name resembles the Add receiver name; the
            // first one supplies the second line number and name in the message.
            var invocationContainsWithSimilarName = emptyInvocationsContains.Where(emptyInvocationContains =>
            {
                var identifierEmptyInvocationContains = (emptyInvocationContains.Expression as MemberAccessExpressionSyntax)?.Expression as IdentifierNameSyntax;
                return IsSimilarNames(identifierEmptyInvocationContains?.GetNormalizedText(), identifierAdd?.GetNormalizedText());
            });

            if (!invocationContainsWithSimilarName.Any())
                return;

            // The cast holds because every check passed IsSuitableInvocation, which requires a
            // member access.
            var errorMemberAccess = (MemberAccessExpressionSyntax)invocationContainsWithSimilarName.First().Expression;
            // Example: if (!dict1.ContainsKey(k)) dict2.Add(k, v); reports the lines of both
            // calls, with "dict2" and "dict1" filled into the verbose message.
            results.AppendError(this,
                new List<int>() { errorInvocation.GetLineNumber(), errorMemberAccess.GetLineNumber() },
                AnalyzerResources.V3124Message,
                string.Format(
                    AnalyzerResources.V3124VerboseMessage,
                    ((MemberAccessExpressionSyntax)errorInvocation.Expression).Expression.GetNormalizedText(),
                    errorMemberAccess.Expression.GetNormalizedText()),
                Level);
        }

        /// <summary>
        /// Decides whether a call is a key check (isFindAdd false) or an Add (isFindAdd true) on a
        /// simple identifier of a listed dictionary type. It returns false for calls with no
        /// arguments, with a receiver such as this.d or GetDict(), or with an unresolved type.
        /// </summary>
        private bool IsSuitableInvocation(SyntaxNode node, SemanticModelAdapter model, bool isFindAdd)
        {
            if (!(node is InvocationExpressionSyntax invocation))
                return false;

            if (!invocation.ArgumentList.Arguments.Any())
                return false;

            // Only a dot access counts; in d?.Add(k) the invoked expression has a different kind
            // and is rejected.
            if (invocation.Expression.Kind() != SyntaxKind.SimpleMemberAccessExpression)
                return false;

            if (!(invocation.Expression is MemberAccessExpressionSyntax memberAccess))
                return false;

            if (isFindAdd)
            {
                if (memberAccess.Name.Identifier.Text != InvocationNameAdd)
                    return false;
            }
            else
            {
                if (!_invocationNamesContains.Any(name => memberAccess.Name.Identifier.Text == name))
                    return false;
            }

            if (!(memberAccess.Expression is IdentifierNameSyntax expr))
                return false;

            var nodeType = model.GetTypeSymbol(expr);
            if (nodeType == null)
                return false;

            if (!_dictionaryCollections.Any(name => nodeType.Name == name))
                return false;

            return true;
        }

        /// <summary>
        /// Returns true when the call's immediate parent, ignoring parentheses, negates its value;
        /// any other parent, such as &amp;&amp; or a comparison with a variable, gives false.
        /// </summary>
        private bool IsLogicalNotInvocation(InvocationExpressionSyntax invocation)
        {
            var parent = invocation.ParentSkippingParenthesized();
            if (parent.IsKind(SyntaxKind.LogicalNotExpression))
                return true;

            if ((!parent.IsKind(SyntaxKind.EqualsExpression) &&
                !parent.IsKind(SyntaxKind.NotEqualsExpression)))
                return false;

            var left = (parent as BinaryExpressionSyntax).Left;
            var right = (parent as BinaryExpressionSyntax).Right;
            if (parent.IsKind(SyntaxKind.EqualsExpression))
            {
                // Reference comparison with the call node decides which side holds the call; the
                // other side must be the literal false.
                if ((left.SkipParenthesize() == invocation && right.SkipParenthesize().IsKind(SyntaxKind.FalseLiteralExpression))
                    || (right.SkipParenthesize() == invocation && left.SkipParenthesize().IsKind(SyntaxKind.FalseLiteralExpression)))
                    return true;
            }
            if (parent.IsKind(SyntaxKind.NotEqualsExpression))
            {
                if ((left.SkipParenthesize() == invocation && right.SkipParenthesize().IsKind(SyntaxKind.TrueLiteralExpression))
                    || (right.SkipParenthesize() == invocation && left.SkipParenthesize().IsKind(SyntaxKind.TrueLiteralExpression)))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Walks parents from node up to root, excluding root, and returns true at the first try
        /// statement; root itself is tested first. A call in a catch or finally block also counts,
        /// since those blocks are children of the try statement.
        /// </summary>
        private bool IsSubTryStatement(SyntaxNode root, SyntaxNode node)
        {
            if (root.IsKind(SyntaxKind.TryStatement)) return true;

            while (node != root)
            {
                if (node.IsKind(SyntaxKind.TryStatement)) return true;
                node = node.Parent;
            }

            return false;
        }

        /// <summary>
        /// Treats two receiver names as alike when they differ only slightly; names shorter than
        /// two characters never match. Examples: "map" and "Map", "aMap" and "bMap", "map1" and
        /// "map2", "_map" and "map", "map" and "maps", and "map_1" and "Map2", whose letters alone
        /// are "map" and "Map".
        /// </summary>
        private bool IsSimilarNames(string name1, string name2)
        {
            if (string.IsNullOrEmpty(name1) ||
                string.IsNullOrEmpty(name2) ||
                name1.Length == 1 ||
                name2.Length == 1)
                return false;

            if (name1.Equals(name2, StringComparison.InvariantCultureIgnoreCase))
                return true;

            // The tests that drop a first or last character compare case-sensitively, unlike the
            // full-name and letters-only tests.
            if (name1.Substring(1).Equals(name2.Substring(1), StringComparison.InvariantCulture))
                return true;

            if (name1.Substring(0, name1.Length - 1).Equals(name2.Substring(0, name2.Length - 1), StringComparison.InvariantCulture))
                return true;

            if (name1.Equals(name2.Substring(1), StringComparison.InvariantCulture))
                return true;

            if (name2.Equals(name1.Substring(1), StringComparison.InvariantCulture))
                return true;

            if (name1.Equals(name2.Substring(0, name2.Length - 1), StringComparison.InvariantCulture))
                return true;

            if (name2.Equals(name1.Substring(0, name1.Length - 1), StringComparison.InvariantCulture))
                return true;

            var letters1 = GetLetters(name1);
            var letters2 = GetLetters(name2);

            // A name with no letters gives an empty string here, and such a pair is not similar.
            if (string.IsNullOrEmpty(letters1) ||
                string.IsNullOrEmpty(letters2))
                return false;

            if (letters1.Equals(letters2, StringComparison.InvariantCultureIgnoreCase))
                return true;

            return false;
        }

        /// <summary>
        /// Keeps only characters for which char.IsLetter is true, in their original order, so
        /// digits, underscores and other symbols are dropped.
        /// </summary>
        private string GetLetters(string str)
        {
            var builder = new StringBuilder();
            foreach (var item in str.Where(c => char.IsLetter(c)))
            {
                builder.Append(item);
            }

            return builder.ToString();
        }
    }
}
