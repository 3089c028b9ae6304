/*
 * Helper routines for a Roslyn-based analyzer: they inspect syntax (for-loop control variables,
 * receiver chains, operator chains), test invocations against expected types and methods, and
 * split or search identifier text by word boundaries. The binary-pattern and binary-expression
 * routines recurse down one operator and collect the operands into caller-owned lists.
 * SearchSubWord and SplitSubWord both rely on SplitSubWord_internal, which encodes the
 * word-boundary rules; SearchSubWord may first normalize the text with FixUppercaseParts.
 * GetMemberNodes runs GetMemberNodesWalker over a node and then filters its expressions by symbol
 * kind according to FindMemberOptions. FindVariableInCurrentViewArea resolves a dotted name
 * through the visible variables of a VisitInfo and then through public type members.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.CSharp;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using System.Collections.Immutable;
using System.Text;

namespace BelraVex.ObmeRix.Analyzer.Core.Utils;

/// <summary>
/// Utils class for syntax nodes
/// </summary>
public static partial class SyntaxNodeUtils
{
        #region Public methods
        /// <summary>
        /// Collects control variables from a for loop.
        /// </summary>
        public static List<SyntaxNode> CollectControlVariables(SemanticModelAdapter model,
            ForStatementSyntax node)
        {
            // The result mixes node kinds: whatever ChangedVariablesCollector returns for the
            // initializers, followed by the declarator nodes of the loop declaration.
            var nodeList = new List<SyntaxNode>();

            foreach (var childNode in node.Initializers)
            {
                // Each initializer expression, such as `i = 0` in `for (i = 0; ...)`, is passed to
                // ChangedVariablesCollector.Collect, and all of its results are appended in order.
                nodeList.AddRange(ChangedVariablesCollector.Collect(model, childNode, true, true));
            }

            // Declaration is null when the loop declares no variables. When it is present, the
            // VariableDeclaratorSyntax nodes themselves are added (for example `i = 0` of `int i =
            // 0`), not identifier tokens.
            if (node.Declaration != null)
            {
                foreach (var nodeDeclarator in node.Declaration.Variables)
                {
                    nodeList.Add(nodeDeclarator);
                }
            }

            return nodeList;
        }

        /// <summary>
        /// Swaps values of input references
        /// </summary>
        /// <typeparam name="T">Type to swap</typeparam>
        public static void Swap<T>(ref T lhs, ref T rhs)
        {
            var temp = lhs;
            lhs = rhs;
            rhs = temp;
        }

        /// <summary>
        /// Gets top owner
        /// </summary>
        public static SyntaxNode GetTopOwner(SyntaxNode node)
        {
            // Walks left through `?.` and `.` chains to the leftmost receiver. For `a?.b.c` it
            // returns `a`, and `x.y.z` descends to `x.y` and then to `x`. Any other node, such as
            // the invocation `f()` in `f().g`, stops the walk and is returned unchanged.
            if (node is ConditionalAccessExpressionSyntax ifNode)
                return GetTopOwner(ifNode.Expression);

            if (node is MemberAccessExpressionSyntax mNode)
                return GetTopOwner(mNode.Expression);

            return node;
        }

        /// <summary>
        /// Decreases warning level
        /// </summary>
        public static void DecreaseWarningLevel(ref uint lvl)
        {
            // Valid levels are 1 to 3, and decreasing the warning level raises the number: 1
            // becomes 2, 2 becomes 3, and 3 stays 3. A value of 0 or anything above 3 throws
            // NotSupportedException.
            switch (lvl)
            {
                case 1:
                case 2:
                    lvl++;
                    break;
                case 3:
                    break;
                default:
                    throw new NotSupportedException("Unknown warning level.");
            }
        }

        /// <summary>
        /// Increases warning level
        /// </summary>
        public static void IncreaseWarningLevel(ref uint lvl)
        {
            // The mirror of DecreaseWarningLevel: 3 becomes 2, 2 becomes 1, and 1 stays 1. Any
            // value outside 1 to 3 throws.
            switch (lvl)
            {
                case 1:
                    break;
                case 2:
                case 3:
                    lvl--;
                    break;
                default:
                    throw new NotSupportedException("Unknown warning level.");
            }
        }

        /// <summary>
        /// Gets index number as string.
        /// Zero throws error.
        /// Numbers 1..10 - returns like "first", "second", ..., "tenth".
        /// Other numbers - returns as string without changes.
        /// </summary>
        public static string? GetIndexNumberAsString(this int index)
        {
            // No arm yields null despite the nullable return type. Zero throws a plain Exception,
            // 1 to 10 map to words, and every other value, including negatives (-3 gives "-3") and
            // 11 (gives "11"), goes through ToString.
            return index switch
            {
                0 => throw new Exception("Index should be greater than 0."),
                1 => "first",
                2 => "second",
                3 => "third",
                4 => "fourth",
                5 => "fifth",
                6 => "sixth",
                7 => "seventh",
                8 => "eighth",
                9 => "ninth",
                10 => "tenth",
                _ => index.ToString(),
            };
        }

        /// <summary>
        /// Parses nested binary pattern expression.
        /// It's recursive method, searches of all subpatterns with same operatorToken and adds them to subPatternsList.
        /// If left or right subpattern isn't the same it will be added to subPatternsList and parse ends.
        /// </summary>
        public static void ParseBinaryPatternExpression(SemanticModelAdapter model, List<PatternSyntax> subPatternsList, BinaryPatternSyntax node, SyntaxToken operatorToken)
        {
            // A node whose operator does not match operatorToken, as judged by IsOperatorEqual, is
            // added whole. This is also how a nested subpattern with a different operator ends up
            // in the list as a single entry.
            if (!node.OperatorToken.IsOperatorEqual(operatorToken))
            {
                subPatternsList.Add(node);
                return;
            }

            // Parentheses are skipped before the type test. So `1 or (2 or 3)` with the `or` token
            // flattens to [1, 2, 3], while in `1 or (2 and 3)` the recursive call adds `2 and 3`
            // whole, giving [1, 2 and 3].
            var l = node.Left.SkipParenthesize();

            if (l is BinaryPatternSyntax)
            {
                ParseBinaryPatternExpression(model, subPatternsList, l as BinaryPatternSyntax, operatorToken);
            }
            else
            {
                subPatternsList.Add(l);
            }

            // The right side is handled after the left, so entries keep source order.
            var r = node.Right.SkipParenthesize();

            if (r is BinaryPatternSyntax)
            {
                ParseBinaryPatternExpression(model, subPatternsList, r as BinaryPatternSyntax, operatorToken);
            }
            else
            {
                subPatternsList.Add(r);
            }

        }

        /// <summary>
        /// Parses nested binary expression.
        /// It's recursive method, searches of all subexpressions with same operatorToken and adds them to subExprsList.
        /// If left or right subexpression isn't the same it will be added to subExprsList and parse ends.
        /// </summary>
        static void ParseBinaryExpression(SemanticModelAdapter model, List<ExpressionSyntax> subExprsList, List<ExpressionSyntax> changedVars, BinaryExpressionSyntax node, SyntaxToken operatorToken)
        {
            // Flattening happens only for the listed operator kinds (bitwise as IsBitwiseOperation
            // decides, &&, ||, ==, !=, + and *) and only while the node's own operator matches.
            // Otherwise the node goes into subExprsList whole and GetChangedVars(node) is appended
            // to changedVars. Non-binary operands added below contribute nothing to changedVars.
            if (!(operatorToken.IsBitwiseOperation() || operatorToken.IsKind(SyntaxKind.AmpersandAmpersandToken) ||
                operatorToken.IsKind(SyntaxKind.BarBarToken) || operatorToken.IsKind(SyntaxKind.EqualsEqualsToken) ||
                operatorToken.IsKind(SyntaxKind.ExclamationEqualsToken) || operatorToken.IsKind(SyntaxKind.PlusToken) ||
                operatorToken.IsKind(SyntaxKind.AsteriskToken)) || 
                    !node.OperatorToken.IsOperatorEqual(operatorToken))
            {
                subExprsList.Add(node);
                changedVars.AddRange(GetChangedVars(node));
                return;
            }

            // With && as the token, `a && (b && c)` gives [a, b, c] and no changed vars. `a && (b
            // || c)` gives [a, b || c] plus the changed vars of `b || c`. With `-` as the token,
            // the top node is a single entry.
            var l = node.Left.SkipParenthesize();

            if (l is BinaryExpressionSyntax)
            {
                ParseBinaryExpression(model, subExprsList, changedVars, l as BinaryExpressionSyntax, operatorToken);
            }
            else
            {
                subExprsList.Add(l);
            }

            var r = node.Right.SkipParenthesize();

            if (r is BinaryExpressionSyntax)
            {
                ParseBinaryExpression(model, subExprsList, changedVars, r as BinaryExpressionSyntax, operatorToken);
            }
            else
            {
                subExprsList.Add(r);
            }
        }

        #endregion

        /// <summary>
        /// Checks whether subText is placed in source text as a word part. Case sensitive.
        /// </summary>
        public static bool SearchSubWord(this string sourceText, string subText, bool fixUppercaseParts = true)
        {
            // Only the source text is normalized. With the default flag `MAX_VALUE` becomes
            // `max_value` before the search, while subText is passed on unchanged.
            if (fixUppercaseParts)
            {
                sourceText = FixUppercaseParts(sourceText);
            }

            // Any non-null split counts as a hit, including the empty array returned when subText
            // covers the whole text.
            return SplitSubWord_internal(sourceText, subText) != null;
        }

        /// <summary>
        /// Splits source text to pieces where subText was placed. Case sensitive.
        /// Empty and whitespace pieces are skipped.
        /// </summary>
        public static string[] SplitSubWord(this string sourceText, string subText)
        {
            var result = new List<string>();

            // A null first split means no match and produces an empty array. Whitespace pieces,
            // such as the empty prefix left by a match at the start, are dropped.
            var splittedStrings = SplitSubWord_internal(sourceText, subText)?.Where(s => !string.IsNullOrWhiteSpace(s));

            if (splittedStrings != null)
            {
                // A single piece is returned without any further splitting.
                if (splittedStrings.Count() == 1)
                {
                    return new string[] { splittedStrings.First() };
                }

                var splittedStringsList = new List<string>();
                splittedStringsList.AddRange(splittedStrings);

                for (var i = 0; i < splittedStringsList.Count; i++)
                {
                    // Only the last piece is split again by the sub text; any pieces
                    // it yields are appended, so the loop keeps walking until a split gives at
                    // most one piece.
                    if (splittedStringsList.Count - 1 == i)
                    {
                        var springs = SplitSubWord_internal(splittedStringsList[i], subText);
                        splittedStrings = springs?.Where(s => !string.IsNullOrWhiteSpace(s));

                        // Trace for `getValueAndValueCount` split by `Value`: the first split
                        // gives [get, AndValueCount]; `get` goes to result; `AndValueCount`
                        // re-splits into [And, Count], which are appended; `And` goes to result;
                        // `Count` has no further match, so it is added and the loop stops. The
                        // final result is [get, And, Count]. A re-split that yields an empty array
                        // adds nothing for that piece.
                        if (splittedStrings == null || splittedStrings!.Count() <= 1)
                        {
                            result.AddRange(splittedStrings ?? new[] { splittedStringsList[i] });
                            break;
                        }
                        splittedStringsList.AddRange(splittedStrings);
                    }
                    else
                    {
                        result.Add(splittedStringsList[i]);
                    }
                }
            }

            return result.ToArray();
        }

        /// <summary>
        /// Trims '_'-symbols at the ends and converts to lower case
        /// each '_'-separated part that has no lowercase letters.
        /// </summary>
        public static string FixUppercaseParts(string? sourceString)
        {
            // Null yields an empty string. Leading and trailing underscores are trimmed first, so
            // `__Foo_` becomes `Foo` and an all-underscore text becomes empty.
            if (sourceString == null)
            {
                return string.Empty;
            }

            sourceString = sourceString.Trim('_');

            if (sourceString.Length == 0)
            {
                return sourceString;
            }

            StringBuilder sb = new StringBuilder();
            StringBuilder buffer = new StringBuilder();

            // allUppercase turns true once the current '_'-delimited part contains any lowercase
            // letter. Such parts keep their case, and parts without lowercase letters are lowered.
            bool allUppercase = false;
            string bufferString;

            foreach (char c in sourceString)
            {
                buffer.Append(c);

                // The underscore stays in the buffer, so it is emitted with the part it closes.
                // For `MAX_Value_ID` this gives `max_`, then `Value_`, then after the loop `id`,
                // producing `max_Value_id`.
                if (c == '_')
                {
                    bufferString = buffer.ToString();

                    if (!allUppercase)
                    {
                        bufferString = bufferString.ToLower();
                    }

                    sb.Append(bufferString);
                    buffer.Clear();

                    allUppercase = false;
                }
                else
                {
                    allUppercase |= Char.IsLower(c);
                }
            }

            // The last part has no trailing '_' because of the trim, so it is flushed here by the
            // same case rule.
            bufferString = buffer.ToString();

            if (!allUppercase)
            {
                bufferString = bufferString.ToLower();
            }

            sb.Append(bufferString);

            return sb.ToString();
        }

        /// <summary>
        /// Returns null when there is no match at a word boundary, and an empty array when subText
        /// matches the whole text. Otherwise it returns one piece (the rest after a leading
        /// lowercase match) or two pieces (the text before and after the match). Three search
        /// stages run in order.
        /// </summary>
        static string[]? SplitSubWord_internal(string sourceText, string subText)
        {
            if (string.IsNullOrEmpty(sourceText) || string.IsNullOrEmpty(subText))
            {
                return null;
            }

            var index = -1;

            // Stage one looks for the fully lowercased subText, and only acts if its first
            // occurrence is at the very start. For example, `getValue` with `Get` finds `get` at
            // 0.
            index = sourceText.IndexOf(subText.ToLower(), 0);

            if (index == 0)
            {
                var subTextIndex = subText.Length;

                if (sourceText.Length == subText.Length)
                {
                    return [];
                }

                // A start match counts only if the next char is uppercase, '_', or a digit after a
                // subText that does not end in a digit. So `getValue` with `get` gives [Value] and
                // `get2` gives [2], but `getter` returns null at once without looking for later
                // occurrences.
                if (subTextIndex < sourceText.Length &&
                    (char.IsUpper(sourceText[subTextIndex]) ||
                        sourceText[subTextIndex] == '_' ||
                        (!char.IsDigit(subText.Last()) && char.IsDigit(sourceText[subTextIndex]))))
                {
                    return new string[] { sourceText[subTextIndex..] };
                }

                return null;
            }

            index = -1;

            // Stage two searches for subText with a capitalized first letter, so `value` becomes
            // `Value`. Each pass resumes one char after the previous hit, and the first pass
            // starts at 0 because index begins at -1.
            if (char.IsLower(subText[0]))
            {
                subText = char.ToUpper(subText[0]) + subText[1..];
            }

            while (true)
            {
                index++;
                index = sourceText.IndexOf(subText, index);

                if (index == -1)
                {
                    // index == -1 and sourceText.Length == subText.Length
                    // it means, that subText is whole sourceText
                    if (sourceText.Length != subText.Length)
                    {
                        break;
                    }

                    // Equal lengths with no exact hit fall back to a case-insensitive whole-text
                    // comparison, so `VALUE` against `Value` yields the empty array.
                    if (sourceText.ToLower() != subText.ToLower())
                    {
                        return null;
                    }
                    return [];
                }

                // A hit not at the start is rejected when it follows an uppercase letter (as
                // `Value` inside `XValue`), continues a digit run, or follows punctuation other
                // than '_'.
                if (index > 0)
                {
                    if (char.IsUpper(sourceText[index - 1]))
                    {
                        continue;
                    }

                    if (char.IsDigit(sourceText[index]) && char.IsDigit(sourceText[index - 1]))
                    {
                        continue;
                    }

                    if (char.IsPunctuation(sourceText[index - 1]))
                    {
                        if (sourceText[index - 1] != '_')
                        {
                            continue;
                        }
                    }
                }

                // End-boundary rules: reaching the end of the text accepts the hit. A lowercase
                // next char (as in `Values`) rejects it and the loop goes on. A digit right after
                // a trailing digit also rejects it. Any other char accepts, unless it is
                // punctuation other than '_'.
                var nextSTWIndex = index + subText.Length;

                if (nextSTWIndex >= sourceText.Length)
                {
                    break;
                }

                if (!char.IsLower(sourceText[nextSTWIndex]))
                {
                    if (char.IsDigit(sourceText[nextSTWIndex - 1]) && char.IsDigit(sourceText[nextSTWIndex]))
                    {
                        continue;
                    }

                    if (!char.IsPunctuation(sourceText[nextSTWIndex]) || sourceText[nextSTWIndex] == '_')
                    {
                        break;
                    }
                }
            }

            if (index != -1)
            {
                // Trace: `getValueCount` with `Value` hits at 3, preceded by lowercase `t` and
                // followed by `C`, which gives [get, Count].
                return new string[] { sourceText[..index], sourceText[(index + subText.Length)..] };
            }

            // searching subText with lowercase first letter
            if (!char.IsUpper(subText[0]))
            {
                // Stage three runs only when subText now starts with an uppercase letter. A first
                // char with no case, such as a digit or '_', ends the search with null.
                return null;
            }

            subText = char.ToLower(subText[0]) + subText[1..];
            index = -1;

            while (true)
            {
                index++;
                index = sourceText.IndexOf(subText, index);

                if (index == -1)
                {
                    return null;
                }

                // In this stage a hit counts at the start of the text or after a digit or '_', but
                // not inside a digit run. For `item_value` with `Value`, the hit at 5 follows '_'
                // and reaches the end of the text, giving [item_, ""].
                if (index > 0 &&
                    ((char.IsDigit(sourceText[index]) && char.IsDigit(sourceText[index - 1])) ||
                        (!char.IsDigit(sourceText[index - 1]) && sourceText[index - 1] != '_')))
                {
                    continue;
                }

                // The end boundary follows the same rules as stage two.
                var nextSTWIndex = index + subText.Length;

                if (nextSTWIndex >= sourceText.Length)
                {
                    break;
                }

                if (!char.IsLower(sourceText[nextSTWIndex]))
                {
                    if (char.IsDigit(sourceText[nextSTWIndex - 1]) && char.IsDigit(sourceText[nextSTWIndex]))
                    {
                        continue;
                    }

                    if (!char.IsPunctuation(sourceText[nextSTWIndex]) || sourceText[nextSTWIndex] == '_')
                    {
                        break;
                    }
                }
            }

            return new string[] { sourceText[..index], sourceText[(index + subText.Length)..] };
        }

        #region DiagnosticUtils methods
        /// <summary>
        /// Validates Callee type of the method
        /// </summary>
        public static bool? IsCallerTypeAnyOf(InvocationExpressionSyntax node, SemanticModelAdapter model, Type[]? typesToCheck)
        {
            // Null means the adapter resolved no symbol for the call or no type for the invoked
            // expression. A null typesToCheck gives false; otherwise the result is true when any
            // entry matches that type by TypeUtils.AreTypesEqual.
            var methodSymbol = model.GetSymbol(node);
            var methodTypeSymbol = model.GetTypeSymbol(node?.Expression);

            if (methodSymbol == null || methodTypeSymbol == null)
                return null;

            var result = typesToCheck?.Any(type => TypeUtils.AreTypesEqual(methodTypeSymbol, type)) ?? false;

            return result;
        }

        /// <summary>
        /// Validates Callee method of the type
        /// </summary>
        public static bool? IsCalleeMethodAnyOf(this InvocationExpressionSyntax node, SemanticModelAdapter model, (Type, string)[]? methodsToCheck)
        {
            // Gives the same three-way result. A pair matches only when its type equals the
            // invoked expression's type and its name equals the method symbol's name, compared
            // ordinally and case-sensitively.
            var methodSymbol = model.GetSymbol(node);
            var methodTypeSymbol = model.GetTypeSymbol(node?.Expression);

            if (methodSymbol == null || methodTypeSymbol == null)
                return null;

            var result = methodsToCheck?.Any(metodInfo =>
                    TypeUtils.AreTypesEqual(methodTypeSymbol, metodInfo.Item1) &&
                    string.Equals(methodSymbol.Name, metodInfo.Item2)
            ) ?? false;

            return result;
        }

        /// <summary>
        /// Find member nodes in the expression. Return ImmutableArray of expression nodes.
        /// </summary>
        public static ImmutableArray<ExpressionSyntax> GetMemberNodes(
            SemanticModelAdapter model,
            SyntaxNode node,
            FindMemberOptions findMemberOptions = FindMemberOptions.AllMembers,
            Func<SyntaxNode, bool>? descendIntoChildren = null
            )
        {
            // When the options hold none of the AllMembers bits, AllMembers is OR-ed in. So a call
            // with only Self set behaves as Self plus AllMembers.
            findMemberOptions |= (findMemberOptions & FindMemberOptions.AllMembers) == 0
                ? FindMemberOptions.AllMembers
                : 0;

            // With Self set, the walker receives null instead of node as its second argument, but
            // the walk itself still starts at node.
            var walker = new GetMemberNodesWalker(
                        model,
                        findMemberOptions.AreEqual(FindMemberOptions.Self) ? null : node,
                        findMemberOptions,
                        descendIntoChildren
                    );

            walker.Visit(node);

            return walker.Expressions
                        .Where(e =>
                            {
                                // AreEqual requires every AllMembers bit, so the full set keeps
                                // all expressions. A partial set keeps only expressions whose
                                // symbol, taken through GetUpperDescendantByAccess, has a kind
                                // whose flag is set; for example, Field alone keeps field
                                // accesses. Unresolved symbols and other kinds, such as events,
                                // are dropped.
                                if (findMemberOptions.AreEqual(FindMemberOptions.AllMembers))
                                    return true;

                                var symbol = model.GetSymbol(e.GetUpperDescendantByAccess());

                                if (symbol == null)
                                    return false;

                                return symbol.Kind switch
                                {
                                    SymbolKind.Field => findMemberOptions.AreEqual(FindMemberOptions.Field),
                                    SymbolKind.Property => findMemberOptions.AreEqual(FindMemberOptions.Property),
                                    SymbolKind.Method => findMemberOptions.AreEqual(FindMemberOptions.Method),
                                    SymbolKind.Parameter => findMemberOptions.AreEqual(FindMemberOptions.Parameter),
                                    SymbolKind.Local => findMemberOptions.AreEqual(FindMemberOptions.Local),
                                    _ => false
                                };
                            })
                        .ToImmutableArray();
        }

        /// <summary>
        /// Splits an identifier into letter runs, breaking between lowercase and uppercase and
        /// before the last capital of an acronym. Digits become parts only when ignoreNumbers is
        /// false; otherwise they and other non-letters are dropped, but they still end the current
        /// part.
        /// </summary>
        public static List<string> GetNameParts(this string name, bool ignoreNumbers = true)
        {
            var list = new List<string>();

            StringBuilder sb = new StringBuilder();

            bool prevIsNumber = false;
            bool prevIsLetter = false;
            int index = 0;

            foreach (var c in name)
            {
                bool isNumber = char.IsNumber(c);
                bool isLetter = char.IsLetter(c);

                if (sb.Length > 0)
                {
                    // Trace: `parseXMLValue2x` gives [parse, XML, Value, x]. `V` is followed by
                    // lowercase, so it splits off `XML`, and the digit ends `Value`. With
                    // ignoreNumbers false the result is [parse, XML, Value, 2, x].
                    if ((!ignoreNumbers && prevIsNumber != isNumber) ||
                        prevIsLetter != isLetter ||
                        (isLetter &&
                            char.IsUpper(c) &&
                            (char.IsLower(sb[sb.Length - 1]) || (index < name.Length - 1 && char.IsLower(name[index + 1])))
                        ))
                    {
                        list.Add(sb.ToString());
                        sb.Clear();
                    }
                }

                // `&` binds tighter than `||`, so a char is kept when it is a letter, or when it
                // is a number and numbers are not ignored. Underscores and other symbols are never
                // appended.
                if (!ignoreNumbers & isNumber || isLetter)
                {
                    sb.Append(c);
                }

                prevIsNumber = isNumber;
                prevIsLetter = isLetter;

                ++index;
            }

            if (sb.Length > 0)
            {
                list.Add(sb.ToString());
            }

            return list;
        }

        /// <summary>
        /// True when every bit of husk is set in source, so a combined husk needs all of its bits.
        /// </summary>
        private static bool AreEqual(this FindMemberOptions source, FindMemberOptions husk)
            => (source & husk) == husk;

        /// <summary>
        /// Split string to pieces and choose in which format we want to get the result
        /// </summary>
        /// <param name="name">String to split</param>
        /// <param name="options">Symbol options to ignore or to split or both</param>
        /// <returns>Words as result</returns>
        public static IEnumerable<string> SplitStringByStyle(string? name, SplitStringByStyleOptions options = SplitStringByStyleOptions.OnlyWords)
        {
            // This is an iterator, so nothing runs until the result is enumerated. A null or
            // whitespace name yields no pieces.
            if (string.IsNullOrWhiteSpace(name))
                yield break;

            var splitted = string.Empty;

            foreach (var c in name)
            {
                switch (c)
                {
                    case var ch when char.IsNumber(c):
                    {
                        // A digit is glued onto the current piece when AppendIgnoredNumbers is set
                        // without OnlyNumbers. Otherwise a piece not ending in a digit is flushed,
                        // and the digit is kept only under OnlyNumbers, so consecutive digits form
                        // one piece.
                        if (!options.HasFlag(SplitStringByStyleOptions.OnlyNumbers) &&
                            options.HasFlag(SplitStringByStyleOptions.AppendIgnoredNumbers))
                        {
                            splitted += ch;
                        }
                        else
                        {
                            if (!string.IsNullOrEmpty(splitted) && !char.IsNumber(splitted.Last()))
                            {
                                yield return splitted;
                                splitted = string.Empty;
                            }

                            if (options.HasFlag(SplitStringByStyleOptions.OnlyNumbers))
                                splitted += ch;
                        }

                        continue;
                    }

                    case var ch when char.IsLetter(c):
                    {
                        // Letters follow the same append rule. Otherwise an uppercase letter
                        // starts a new piece unless the piece already ends in uppercase. With
                        // OnlyLetters, `fooBarBAZ` yields foo, Bar, BAZ, while `XMLParser` stays
                        // one piece because the capital run XMLP absorbs the following lowercase
                        // letters.
                        if (!options.HasFlag(SplitStringByStyleOptions.OnlyLetters) &&
                            options.HasFlag(SplitStringByStyleOptions.AppendIgnoredLetters))
                        {
                            splitted += ch;
                        }
                        else
                        {
                            if (!string.IsNullOrEmpty(splitted) && !char.IsLetter(splitted.Last()))
                            {
                                yield return splitted;
                                splitted = string.Empty;
                            }

                            if (char.IsLower(c))
                            {
                                if (options.HasFlag(SplitStringByStyleOptions.OnlyLetters))
                                    splitted += ch;
                            }
                            else
                            {
                                if (!string.IsNullOrEmpty(splitted) && !char.IsUpper(splitted.Last()))
                                {
                                    yield return splitted;
                                    splitted = string.Empty;
                                }

                                if (char.IsUpper(c) &&
                                    options.HasFlag(SplitStringByStyleOptions.OnlyLetters))
                                    splitted += ch;
                            }

                        }

                        continue;
                    }

                    default:
                    {
                        // Any other char flushes the current piece unless AppendIgnoredSpecSymbols
                        // applies. Under OnlySpecSymbols each such char becomes its own one-char
                        // piece, because the next symbol flushes it.
                        if (!options.HasFlag(SplitStringByStyleOptions.OnlySpecSymbols) &&
                            options.HasFlag(SplitStringByStyleOptions.AppendIgnoredSpecSymbols))
                        {
                            splitted += c;
                        }
                        else
                        {
                            if (!string.IsNullOrEmpty(splitted))
                                yield return splitted;

                            splitted = string.Empty;

                            if (options.HasFlag(SplitStringByStyleOptions.OnlySpecSymbols))
                                splitted += c;
                        }

                        continue;
                    }
                }
            }

            // Flushes the piece still pending when the input ends.
            if (!string.IsNullOrEmpty(splitted))
                yield return splitted;
        }

        /// <summary>
        /// Find variables that declared in current view area
        /// </summary>
        /// <param name="model">Semantic model</param>
        /// <param name="visitInfo">Contains visible variables in current node</param>
        /// <param name="name">Variable to find</param>
        /// <returns>Symbol of the variable. Null if there are no symbols</returns>
        public static ISymbol? FindVariableInCurrentViewArea(SemanticModelAdapter model, VisitInfo visitInfo, string name)
        {
            ISymbol? symbol = null;

            // `a?.b.c` splits into a, b and c. An empty name, or one made only of separators,
            // gives no parts and returns null.
            var memberAccessArray = name.Split(new[] { '.', '?' }, StringSplitOptions.RemoveEmptyEntries);

            if (!memberAccessArray.Any())
                return null;

            for (int i = 0; i < memberAccessArray.Length; i++)
            {
                var member = memberAccessArray[i];

                if (i == 0)
                {
                    // The first part is matched by exact invariant-culture name against the
                    // symbols of the visible variables. A local or parameter (per IsKindEqual) is
                    // preferred over other kinds, such as a field with the same name.
                    var symbols = visitInfo.VisibleVariables
                        .Select(x => model.GetSymbol(x))
                        .Where(x => x != null && x.Name.Equals(member, StringComparison.InvariantCulture));

                    if (!symbols.Any())
                        return null;

                    symbol = symbols.FirstOrDefault(x => x.IsKindEqual(SymbolKind.Local, SymbolKind.Parameter)) ?? symbols.First();
                }
                else
                {
                    // Each later part is looked up among the public members of the previous
                    // symbol's type, as TypeUtils.GetTypeSymbol reports it. The first member with
                    // that name wins, so among overloads only one is taken.
                    symbol = TypeUtils.GetTypeSymbol(symbol)
                        .GetMembers()
                        .Where(x => x.DeclaredAccessibility == Accessibility.Public)
                        .FirstOrDefault(x => x.Name.Equals(member, StringComparison.InvariantCulture));
                }

                // A missing part at any depth ends the lookup with null.
                if (symbol is null)
                    return null;
            }

            return symbol;
        }

        #endregion
};
