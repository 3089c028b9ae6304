/*
 * Compares two C# pattern syntax trees for structural equivalence and inspects switch statements
 * over enums. ComparePatterns handles list and recursive patterns. It recurses through nested
 * patterns and hands subpattern lists to ComparePatternSubpatterns, which calls back into
 * ComparePatterns for each inner pattern. Types go through AreNodesTheSameVariable, designations
 * through AreVariableDesignationEqual and subpattern names through CompareExpressions, with the
 * same model and options passed down every level. IsEnum resolves the switch expression's type,
 * and HandleCoveredEnum builds on it to report whether a case label names a given enum member.
 */
using System.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Text;

namespace BelraVex.ObmeRix.Analyzer.Core.Utils
{
    public static partial class SyntaxNodeUtils
    {
        /// <summary>
        /// Returns true only when both patterns are list patterns or both are recursive patterns
        /// and every part matches. Each optional part (designation, type, clauses) must be present
        /// on both sides or absent on both, otherwise the result is false.
        /// </summary>
        public static bool ComparePatterns(
            SemanticModelAdapter model,
            PatternSyntax pattern1,
            PatternSyntax pattern2,
            SyntaxNodeUtils.NodesComparrisonOptions options
        )
        {
            switch (pattern1)
            {
                case ListPatternSyntax listPattern1
                    when pattern2 is ListPatternSyntax listPattern2:

                    if (listPattern1.Patterns.Count != listPattern2.Patterns.Count)
                        return false;

                    // Designations are compared only when both exist. When exactly one side has
                    // one the patterns differ, and when neither has one this check passes.
                    if (  listPattern1.Designation is object
                        && listPattern2.Designation is object )
                    {
                        if (!AreVariableDesignationEqual( listPattern1.Designation
                                                        , listPattern2.Designation ))
                        {
                            return false;
                        }
                    }
                    else if (listPattern1.Designation is object != listPattern2.Designation is object)
                    { return false; }

                    // Counts were already checked equal, so Zip pairs every element; each pair is
                    // compared recursively and the first mismatch ends the comparison.
                    foreach (var (invPattern, comPattern) in // invocationPattern and comparedPattern
                        listPattern1.Patterns.Zip(listPattern2.Patterns, (x, y) => (x, y))
                    )
                    {
                        if (!SyntaxNodeUtils.ComparePatterns(model, invPattern, comPattern, options))
                            return false;
                    }

                    return true;

                case RecursivePatternSyntax recursivePattern1
                    when pattern2 is RecursivePatternSyntax recursivePattern2:

                    if (!pattern1.IsKind(pattern2.Kind()))
                        return false;

                    // A type missing on both sides passes through reference equality of two nulls,
                    // while a type on only one side fails.
                    if (  recursivePattern1.Type is object
                        && recursivePattern2.Type is object )
                    {
                        if (!AreNodesTheSameVariable( model
                                                    , recursivePattern1.Type
                                                    , recursivePattern2.Type
                                                    , options ))
                        {
                            return false;
                        }
                    }
                    else if (recursivePattern1.Type != recursivePattern2.Type)
                    { return false; }

                    if (  recursivePattern1.Designation is object
                        && recursivePattern2.Designation is object )
                    {
                        if (!AreVariableDesignationEqual( recursivePattern1.Designation
                                                        , recursivePattern2.Designation ))
                        {
                            return false;
                        }
                    }
                    else if (recursivePattern1.Designation is object != recursivePattern2.Designation is object)
                    { return false; }

                    // Positional subpatterns such as (1, 2) are compared in order, since their
                    // meaning depends on position.
                    if (  recursivePattern1.PositionalPatternClause is object
                       && recursivePattern2.PositionalPatternClause is object )
                    {
                        if (!ComparePatternSubpatterns( model
                                                      , recursivePattern1.PositionalPatternClause.Subpatterns
                                                      , recursivePattern2.PositionalPatternClause.Subpatterns
                                                      , options
                                                      , true ))
                        {
                            return false;
                        }
                    }
                    else if (recursivePattern1.PositionalPatternClause != recursivePattern2.PositionalPatternClause)
                    { return false; }

                    // Property subpatterns are matched regardless of order, so { X: 1, Y: 2 }
                    // counts as equal to { Y: 2, X: 1 }.
                    if (  recursivePattern1.PropertyPatternClause is object
                       && recursivePattern2.PropertyPatternClause is object )
                    {
                        if (!ComparePatternSubpatterns( model
                                                      , recursivePattern1.PropertyPatternClause.Subpatterns
                                                      , recursivePattern2.PropertyPatternClause.Subpatterns
                                                      , options
                                                      , false ))
                        {
                            return false;
                        }
                    }
                    else if (recursivePattern1.PropertyPatternClause != recursivePattern2.PropertyPatternClause)
                    { return false; }

                    return true;

                // Any other pattern kind, or two patterns of different kinds, compares as unequal.
                default:
                    return false;
            }
        }

        /// <summary>
        /// Checks that two subpattern lists have the same length and that each element of the first
        /// has a matching element in the second. Matching is position by position, or in any
        /// arrangement when orderIsImportant is false.
        /// </summary>
        private static bool ComparePatternSubpatterns( SemanticModelAdapter model
                                                     , SeparatedSyntaxList<SubpatternSyntax> subpatterns1
                                                     , SeparatedSyntaxList<SubpatternSyntax> subpatterns2
                                                     , SyntaxNodeUtils.NodesComparrisonOptions options
                                                     , bool orderIsImportant )
        {
            if (subpatterns1.Count != subpatterns2.Count)
                return false;

            if (orderIsImportant)
            {
                foreach ( var (subpattern1, subpattern2)
                         in subpatterns1.Zip(subpatterns2, (x, y) => (x, y)) )
                {
                    if (!CompareSubpatterns(subpattern1, subpattern2))
                        return false;
                }
            }
            else
            {
                // The stack is filled in list order, so the last subpattern of the first list is
                // tried first. Each match removes one element from the copied second list, which
                // keeps one element of the second list from matching two of the first.
                var currentSubpatterns1 = new Stack<SubpatternSyntax>(subpatterns1);
                var currentSubpatterns2 = subpatterns2.ToList();

                while (currentSubpatterns1.Count > 0)
                {
                    var subpattern1 = currentSubpatterns1.Peek();
                    var subpattern2 =
                        currentSubpatterns2.FirstOrDefault(sp =>
                            CompareSubpatterns(sp, subpattern1));
                    // A subpattern with no remaining partner leaves the stack non-empty, so the
                    // result is false. For {A:1, B:2} against {B:2, A:1}, B:2 is matched and
                    // popped, then A:1, leaving the stack empty and returning true.
                    if (subpattern2 == null)
                        break;

                    currentSubpatterns2.Remove(subpattern2);
                    currentSubpatterns1.Pop();
                }

                return currentSubpatterns1.Count == 0;
            }

            return true;

            // Local helper that captures model and options. Name-colon parts must be present on
            // both subpatterns or on neither, and the nested patterns are then compared with
            // ComparePatterns.
            bool CompareSubpatterns(SubpatternSyntax subpattern1, SubpatternSyntax subpattern2)
            {
                if (  subpattern1.NameColon is object
                   && subpattern2.NameColon is object )
                {
                    if (!CompareExpressions(model, subpattern1.NameColon.Expression, subpattern2.NameColon.Expression, options))
                        return false;

                    if (!CompareExpressions(model, subpattern1.NameColon.Name, subpattern2.NameColon.Name, options))
                        return false;
                }
                else if (subpattern1.NameColon != subpattern2.NameColon)
                {
                    return false;
                }

                if (!ComparePatterns(model, subpattern1.Pattern, subpattern2.Pattern, options))
                    return false;

                return true;
            }
        }

        /// <returns>
        /// Returns true if the type described by the declaration is an enum
        /// type in C#, false otherwise (or if the type declaration is invalid).
        /// </returns>
        public static bool IsEnum(this SwitchStatementSyntax @switch, SemanticModelAdapter model)
        {
            var typeSymbol = model.GetTypeSymbol(@switch.Expression);

            // An unresolved type symbol makes the null-conditional comparison yield false rather
            // than throw.
            return typeSymbol?.TypeKind == TypeKind.Enum;
        }

        /// <summary>
        /// Returns true when some case label of an enum switch has the switch's type and ends in a
        /// name equal to enumMember.Name. Non-enum switches and a null member give false.
        /// </summary>
        public static bool HandleCoveredEnum( this SwitchStatementSyntax switchStatement
                                            , SemanticModelAdapter model
                                            , ISymbol enumMember
                                            )
        {
            if (!switchStatement.IsEnum(model))
                return false;

            var typeSymbol = model.GetTypeSymbol(switchStatement.Expression);

            if (enumMember == null)
                return false;

            return switchStatement.Sections.Any(section =>
                section.Labels.Any(label =>
                {
                    // Default labels and pattern labels are skipped; only constant case labels are
                    // considered.
                    if (!(label is CaseSwitchLabelSyntax caseLabel))
                        return false;

                    var caseType = model.GetTypeSymbol(caseLabel.Value);
                    if (!caseType.EqualsSymbol(typeSymbol))
                        return false;

                    // The member name is taken from the last child node of the label value: for
                    // case Color.Red the children are Color and Red, so Red is compared. A bare
                    // identifier has no child nodes, yields null and so never matches.
                    var enumName = caseLabel.Value.ChildNodes().LastOrDefault()?.GetNormalizedText();

                    return enumName == enumMember.Name;
                })
            );
        }
    }
}
