/*
 * Reports switch statements and switch expressions over an enum that handle most of its constants
 * but not all of them. For each switch, ApplyRuleV3002 reads the switched type and gathers the
 * names the labels mention through an extractor for that switch kind. It then filters out special
 * cases through a callback for that kind and uses the number of missing constants to decide
 * whether to flag the switch. Findings are not reported at once: they collect in _errosInfo, which
 * VisitCompilationUnit clears, and the handler it registers on AfterNodeVisit emits them. That
 * handler drops any list of missing constants shared by three or more switches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using EvbenorReportsLibrary.AnalyzerReport.Enums;
using System.Collections.Immutable;
using BelraVex.ObmeRix.Analyzer.Core.Utils;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
    public class V3002CSharpRule : ISingleErrorCodeRule, IVisitSwitchStatementRule, IVisitSwitchExpressionRule, IVisitCompilationUnitRule
    {
        public AnalyzerType AnalyzerType => AnalyzerType.Common;

        public const string errorCode = "V3002";

        public string ErrorCode => errorCode;

        private const uint defaultLevel = 3;

        /// <summary>
        /// Holds the level for the switch being checked. ApplyRuleV3002 resets it to defaultLevel
        /// and may raise it, and each finding copies it at once because the next switch overwrites
        /// it.
        /// </summary>
        private uint level = defaultLevel;
        public uint Level => level;

        public uint CWEId => 0;

        public void VisitCompilationUnit(SemanticModelAdapter model, VisitInfo visitInfo, CompilationUnitSyntax node, AnalysisResults results)
        {
            // Findings left from an earlier compilation unit are discarded, so each unit's
            // grouping starts empty.
            _errosInfo.Clear();

            visitInfo.AfterNodeVisit += (_, _) =>
            {
                // Findings are grouped by the joined missing-constant text alone, so switches over
                // different enums that miss identically named constants in the same order fall
                // into one group.
                foreach (var grouping in _errosInfo.GroupBy(item => item.Item3))
                {
                    // A list of missing constants repeated in three or more switches is suppressed
                    // entirely. If two switches both miss "Blue", both are reported; if three do,
                    // none are.
                    if (grouping.Count() < 3)
                    {
                        foreach ((SyntaxNode, string, string, uint) item in grouping)
                        {
                            // The short message names the enum and the verbose one adds the
                            // missing constants, and the level recorded when the finding was
                            // collected is used.
                            results.AppendError(
                                this,
                                item.Item1,
                                String.Format(AnalyzerResources.V3002Message, item.Item2),
                                String.Format(AnalyzerResources.V3002VerboseMessage, item.Item2, item.Item3),
                                item.Item4
                            );
                        }
                    }
                }
            };
        }

        /// <summary>
        /// A switch expression is flagged using the enum member names from its arm patterns plus
        /// any discard, and a discard arm or a commented-out arm exempts it.
        /// </summary>
        public void VisitSwitchExpression(SemanticModelAdapter model, VisitInfo visitInfo, SwitchExpressionSyntax node, AnalysisResults results)
        {
            string enumName, enumConsts;

            if (ApplyRuleV3002(model, node.GoverningExpression,
                (string enumName) =>
                {
                    var swicthPatterns = node.Arms.Select(p => p.Pattern);
                    List<string> result = new();
                    foreach (var pattern in swicthPatterns)
                    {
                        // Every node of each arm pattern is scanned, so members inside or, and,
                        // not or nested patterns all count as handled.
                        foreach (var patternNode in pattern.DescendantNodesAndSelf())
                        {
                            // A discard arm is recorded as its text "_" so that the exception
                            // callback below can detect the catch-all.
                            if (patternNode is DiscardPatternSyntax underscor)
                            {
                                result.Add(underscor.UnderscoreToken.Text);
                                continue;
                            }
                            // Only the outermost member access of a dotted name is taken, because
                            // the inner parts have an expression as parent. For Color.Red the name
                            // Red is added.
                            if (patternNode is MemberAccessExpressionSyntax memberAccess
                                && memberAccess.Parent is not ExpressionSyntax)
                            {
                                ITypeSymbol? typeSymbol = model.GetTypeSymbol(memberAccess.Expression);
                                // A member counts only when its receiver is an enum type whose
                                // simple name equals the switched enum's name.
                                if (typeSymbol is not null
                                    && typeSymbol.Kind == SymbolKind.NamedType
                                    && typeSymbol.TypeKind == TypeKind.Enum
                                    && typeSymbol.Name == enumName)
                                {
                                    result.Add(memberAccess.Name.Identifier.Text);
                                }
                            }
                        }
                    }
                    return result;
                },
                (info) =>
                {
                    if (SwitchContainsDisabledSections(node, info.EnumName))
                    {
                        return true;
                    }

                    // _
                    if (info.LabelsAreInSwitch.Any(lbl => string.Equals(lbl.Replace(" ", ""), "_")))
                    {
                        return true;
                    }

                    return false;
                },
                out enumName,
                out enumConsts))
            {
                // The current level is captured here because the next ApplyRuleV3002 call resets
                // the field.
                _errosInfo.Add((node, enumName, enumConsts, level));
            }
        }

        /// <summary>
        /// Pending findings, each holding the node, the enum name, the comma-joined missing
        /// constants and the level. The visit methods fill the list, and the handler registered in
        /// VisitCompilationUnit emits it.
        /// </summary>
        private List<(SyntaxNode, string, string, uint)> _errosInfo = new();

        public void VisitSwitchStatement(SemanticModelAdapter model, VisitInfo visitInfo, SwitchStatementSyntax node, AnalysisResults results)
        {
            string enumName, enumConsts;

            if (ApplyRuleV3002(
                model,
                node.Expression,
                (enumName) =>
                {
                    var caseStmts = node.Sections.Select(p => p.Labels);

                    List<string> result = new();
                    foreach (var caseStmt in caseStmts)
                    {
                        // A section with several labels, such as case A: case B:, adds names from
                        // each label, and a single label is read the same way. Unlike the
                        // expression path, the names are not filtered by enum type here.
                        if (caseStmt.Count == 1)
                        {
                            result.AddRange(GetLabelCases(caseStmt.Single()));
                        }
                        else
                        {
                            result.AddRange(caseStmt.SelectMany(GetLabelCases));
                        }
                    }

                    return result;
                },
                (info) =>
                {
                    if (SwitchContainsDisabledSections(node, info.EnumName))
                    {
                        return true;
                    }

                    // default:
                    if (info.LabelsAreInSwitch.Any(lbl => string.Equals(lbl.Replace(" ", ""), "default:")))
                    {
                        return true;
                    }

                    // braces
                    if (info.LabelsAreNotInSwitch.Count() == 1
                        && node.Parent!.IsKind(SyntaxKind.Block))
                    {
                        var block = (BlockSyntax)node.Parent;
                        int statementIndex = block.Statements.IndexOf(node);
                        // The bound check keeps ElementAt in range when the switch is the last
                        // statement in its block.
                        if (statementIndex < block.Statements.Count - 1
                            && block.Statements.ElementAt(statementIndex + 1).IsKind(SyntaxKind.BreakStatement))
                        {
                            if (node.Sections.All(p => p.Statements.Count == 1 && p.Statements.Single().IsKind(SyntaxKind.BreakStatement)))
                            {
                                return true;
                            }
                        }
                    }

                    return false;
                },
                out enumName,
                out enumConsts))
            {
                _errosInfo.Add((node, enumName, enumConsts, level));
            }
        }

        /// <summary>
        /// Decides whether a switch is flagged. When it is, the enum name and the comma-joined
        /// missing constants come back through the out parameters; an early false return leaves
        /// them as empty strings.
        /// </summary>
        private bool ApplyRuleV3002(SemanticModelAdapter model,
            ExpressionSyntax switchExpr,
            Func<string, IEnumerable<string>> getLabels,
            Func<InfoForCheckSpecificException, bool> checkSpecificExceptions,
            out string enumName,
            out string enumConsts)
        {
            // The level is reset so that a level raised for an earlier switch does not carry over
            // to this one.
            level = defaultLevel;
            enumConsts = string.Empty;
            enumName = string.Empty;

            var memberTypeSymbol = model.GetTypeSymbol(switchExpr);
            // A switched expression with no type, or whose type has no base type, is skipped.
            if (memberTypeSymbol?.BaseType == null)
                return false;

            // Only types whose base type is named Enum continue.
            if (memberTypeSymbol.BaseType.Name != typeof(Enum).Name)
                return false;

            enumName = memberTypeSymbol.Name;

            // The enum's constants are read as its field members. The First, Last and
            // second-to-last checks below take the order of this sequence as the enum's order.
            IEnumerable<ISymbol> allMembers = memberTypeSymbol.GetMembers().Where(member => member.Kind == SymbolKind.Field);

            // Enums with fewer than three constants are never reported.
            if (allMembers.Count() < 3)
                return false;

            // for example:
            // public enum E {
            //   Red = 0,
            //   Blue = 0
            // }
            if (ContainsDuplicateConstants(allMembers))
                return false;

            // The extractor may return text that is no constant name, such as "_" or "default:".
            // Such entries match no member but still count toward the number of labels below.
            var labelsMembers = getLabels.Invoke(enumName);

            var enumMembers = allMembers.Select(p => p.Name).ToList();

            // Members absent from the labels, matched case-sensitively by exact name. This
            // sequence is lazy, so it is evaluated again on each Count, First, Last or Single.
            var membersNotDefinedClasses = enumMembers.Where(eMember => !labelsMembers.Any(lbl => string.Equals(eMember, lbl)));

            var input = new InfoForCheckSpecificException
            {
                EnumName = enumName,
                LabelsAreInSwitch = labelsMembers,
                LabelsAreNotInSwitch = membersNotDefinedClasses,
            };

            if (checkSpecificExceptions(input))
            {
                return false;
            }

            int count = membersNotDefinedClasses.Count();
            // The switch must name more labels than it misses. With five constants and two labels,
            // three are missing and nothing is reported; with three labels and two missing, the
            // check goes on.
            if (labelsMembers.Count() <= count)
                return false;

            // The number of missing constants picks the branch, and when five or more constants
            // are missing nothing is reported.
            switch (count)
            {
                case 0:
                    return false;
                case 1:
                    var absentEnum = membersNotDefinedClasses.Single();

                    // A single missing placeholder constant, such as None or Unknown, does not
                    // cause a report.
                    if (IsConstantNone(absentEnum))
                    {
                        return false;
                    }
                    // A single missing end marker, such as Count or Max, is exempt only when it is
                    // the enum's last constant.
                    if (IsConstantEnd(absentEnum) && string.Equals(absentEnum, enumMembers.Last()))
                    {
                        return false;
                    }

                    // For enums with more than three constants, the level is passed to
                    // SyntaxNodeUtils.IncreaseWarningLevel, so a single omission in a larger enum
                    // carries the adjusted level.
                    if (allMembers.Count() > 3)
                    {
                        SyntaxNodeUtils.IncreaseWarningLevel(ref level);
                    }
                    enumConsts = GetAbsentEnumConstsForMessage(membersNotDefinedClasses);
                    return true;
                case 2:
                    // With two constants missing, First and Last are the two names in enum order.
                    var absentEnum1 = membersNotDefinedClasses.First();
                    var absentEnum2 = membersNotDefinedClasses.Last();

                    // The pair is exempt when one name is placeholder-like and is the first
                    // constant and the other is end-like and is the last, e.g. enum {None, A, B,
                    // C, Count} with A, B and C handled. Because && binds tighter than ||, each
                    // group of four conditions is one alternative.
                    if (IsConstantNone(absentEnum1) && IsConstantEnd(absentEnum2)
                        && string.Equals(absentEnum1, enumMembers.First())
                        && string.Equals(absentEnum2, enumMembers.Last()) ||
                        IsConstantNone(absentEnum2) && IsConstantEnd(absentEnum1)
                        && string.Equals(absentEnum2, enumMembers.First())
                        && string.Equals(absentEnum1, enumMembers.Last()))
                    {
                        return false;
                    }
                    // The pair is also exempt when the end-like constant is second to last and the
                    // placeholder-like one is last. For enum {A, B, C, Count, None}, the missing
                    // pair is Count then None, which matches the second alternative.
                    if (IsConstantNone(absentEnum1)
                        && IsConstantEnd(absentEnum2)
                        && string.Equals(enumMembers.ElementAt(enumMembers.Count - 2), absentEnum2)
                        && string.Equals(enumMembers.Last(), absentEnum1)
                        || IsConstantNone(absentEnum2)
                        && IsConstantEnd(absentEnum1)
                        && string.Equals(enumMembers.ElementAt(enumMembers.Count - 2), absentEnum1)
                        && string.Equals(enumMembers.Last(), absentEnum2))
                    {
                        return false;
                    }

                    enumConsts = GetAbsentEnumConstsForMessage(membersNotDefinedClasses);
                    return true;
                // Three or four missing constants are reported without any name-based exemption.
                case 3:
                case 4:
                    enumConsts = GetAbsentEnumConstsForMessage(membersNotDefinedClasses);
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Recognises placeholder names by case-insensitive substring, so NotSet, UnknownValue or
        /// DefaultMode all match; only "na" must be the whole name.
        /// </summary>
        private bool IsConstantNone(string name)
        {
            var str = name.ToLower();
            return str.Contains("none")
                || str.Contains("unknown")
                || str.Contains("notavailable")
                || str.Contains("any")
                || str.Contains("invalid")
                || str.Contains("never")
                || str.Contains("undetermined")
                || str.Contains("default")
                || str.Contains("empty")
                || str.Contains("notset")
                || str.Contains("noset")
                || str.Equals("na");
        }

        /// <summary>
        /// Recognises trailing-marker names by substring, e.g. End, NumItems, Count, MaxValue or
        /// All. ApplyRuleV3002 uses it only together with a position check.
        /// </summary>
        private bool IsConstantEnd(string name)
        {
            var str = name.ToLower();
            return str.Contains("end")
                || str.Contains("num")
                || str.Contains("count")
                || str.Contains("silent")
                || str.Contains("all")
                || str.Contains("max");
        }

        #region disabled sections

        /// <summary>
        /// Collects the trivia before each section and before the closing brace, which is where a
        /// commented-out case line sits.
        /// </summary>
        private bool SwitchContainsDisabledSections(SwitchStatementSyntax node, string enumName)
        {
            // When the stack is nearly exhausted, this throws InsufficientExecutionStackException
            // rather than letting the stack overflow.
            RuntimeHelpers.EnsureSufficientExecutionStack();
            List<SyntaxTriviaList> trivias = new();
            trivias.AddRange(node.Sections.Select(s => s.GetLeadingTrivia()));
            trivias.Add(node.CloseBraceToken.LeadingTrivia);

            return SwitchContainsDisabledSections(enumName, trivias);
        }

        private bool SwitchContainsDisabledSections(SwitchExpressionSyntax node, string enumName)
        {
            RuntimeHelpers.EnsureSufficientExecutionStack();
            List<SyntaxTriviaList> trivias = new();
            trivias.AddRange(node.Arms.Select(s => s.GetLeadingTrivia()));
            trivias.Add(node.CloseBraceToken.LeadingTrivia);

            return SwitchContainsDisabledSections(enumName, trivias);
        }

        /// <summary>
        /// Returns true when any single-line comment in the trivia contains case or =&gt; followed
        /// by whitespace and the enum name. For enum Color, "// case Color.Red:" matches, and the
        /// switch is then treated as having a disabled branch.
        /// </summary>
        private bool SwitchContainsDisabledSections(string enumName, List<SyntaxTriviaList> trivias)
        {
            if (trivias.Any(trivia =>
            {
                // The enum name is placed into the pattern as it is, and nothing after the name is
                // checked, so the match is a prefix search.
                Regex pattern = new Regex($@"(case|=>)\s+?{enumName}");
                // Only // comments are examined; block comments are not.
                var comments = trivia.Where(p => p.IsKind(SyntaxKind.SingleLineCommentTrivia));
                return comments.Count() != 0
                    && comments.Any(p =>
                    {
                        var str = p.ToString();
                        return pattern.IsMatch(str);
                    });
            }))
            {
                return true;
            }

            return false;
        }

        #endregion

        /// <summary>
        /// For example:  <code>
        /// public enum Souce
        /// {
        ///   Max = 0,
        ///   AudioInput = 0 // duplicate constant
        /// }</code>
        /// </summary>
        private bool ContainsDuplicateConstants(IEnumerable<ISymbol> symbols)
        {
            // Each field is cast to IFieldSymbol and only fields with a constant value are kept.
            // The query is lazy and is enumerated again for every item, so the check is quadratic
            // in the number of constants.
            var constants = from a in symbols select new { symbol = a, field = (IFieldSymbol)a } into a where a.field.HasConstantValue select a.field.ConstantValue;
            foreach (var item in constants)
            {
                // Boxed constant values compare by value, so Red = 0 and Blue = 0 give two equal
                // items and return true.
                if (constants.Count(p => item.Equals(p)) > 1)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Reduces a case label to the constant name it tests. For case Color.Red: the value is a
        /// member access whose last child is Red; for a bare identifier such as case Red:, the
        /// identifier itself is used.
        /// </summary>
        private string GetCases(SwitchLabelSyntax item)
        {
            // A label without child nodes (default:) is compared by its whole text.
            if (!item.ChildNodes().Any())
            {
                return item.ToString();
            }

            var childNode = item.ChildNodes().Last();
            string childString = string.Empty;

            if (!childNode.ChildNodes().Any())
                childString = childNode.ToString();
            else
                childString = childNode.ChildNodes().Last().ToString();

            // A leading @ is removed, so @Default matches the member name Default.
            return childString.TrimStart('@');
        }

        /// <summary>
        /// A pattern label such as case Color.Red or Color.Green: can name several constants. Every
        /// outermost member access and every identifier used as a constant pattern is collected,
        /// and other labels go through GetCases.
        /// </summary>
        private IEnumerable<string> GetLabelCases(SwitchLabelSyntax item)
        {
            if (item is not CasePatternSwitchLabelSyntax patternLabel)
                return new[] { GetCases(item) };

            List<string> names = new();
            foreach (var patternNode in patternLabel.Pattern.DescendantNodesAndSelf())
            {
                if (patternNode is MemberAccessExpressionSyntax memberAccess
                    && memberAccess.Parent is not ExpressionSyntax)
                    names.Add(memberAccess.Name.Identifier.Text.TrimStart('@'));
                else if (patternNode is IdentifierNameSyntax identifier
                    && identifier.Parent is ConstantPatternSyntax)
                    names.Add(identifier.Identifier.Text.TrimStart('@'));
            }
            return names;
        }

        /// <summary>
        /// Joins the missing names for the message, e.g. "Green, Blue".
        /// </summary>
        private string GetAbsentEnumConstsForMessage(IEnumerable<string> notInSwitch) =>
            string.Join(", ", notInSwitch);

        /// <summary>
        /// Input for the exception callbacks, holding the names taken from the labels and the enum
        /// members missing from them.
        /// </summary>
        private class InfoForCheckSpecificException
        {
            public string EnumName;
            public IEnumerable<string> LabelsAreInSwitch;
            public IEnumerable<string> LabelsAreNotInSwitch;
        }
    }
}
