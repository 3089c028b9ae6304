/*
 * Reports is-pattern expressions where a not sits directly beside an or, as in not A or B, in
 * which the negation covers only A. VisitIsPatternExpression asks FindNotOrPattern to scan the
 * expression's or-patterns, and the first qualifying pair is reported with the normalized text of
 * the negated operand and the operand joined to it. IsRelatedTypeTest suppresses the report when
 * the negated constant's type is related by inheritance to a type tested on the right, at every
 * level of an enclosing chain of or-patterns.
 */
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using EvbenorReportsLibrary.AnalyzerReport.Enums;

namespace BelraVex.ObmeRix.Analyzer.Rules;

/// <summary>
/// Holds no fields, so each visit depends only on its arguments.
/// </summary>
public class V3207CSharpRule : ISingleErrorCodeRule, IVisitIsPatternExpressionRule {
    /// <inheritdoc />
    public AnalyzerType AnalyzerType => AnalyzerType.CSharp;

    /// <inheritdoc />
    public string ErrorCode => "V3207";

    /// <inheritdoc />
    public uint Level => 1;

    /// <inheritdoc />
    public uint CWEId => 670;

    /// <inheritdoc />
    public void VisitIsPatternExpression(
        SemanticModelAdapter model,
        VisitInfo visitInfo,
        IsPatternExpressionSyntax node,
        AnalysisResults results) {
        // The out values are set whenever FindNotOrPattern returns true, so both can be normalized
        // here.
        if (FindNotOrPattern(node, out SyntaxNode? left, out SyntaxNode? right, model)) {
            results.AppendError(this, node,
                AnalyzerResources.V3207Message,
                string.Format(AnalyzerResources.V3207MessageVerbose, left.GetNormalizedText(), right.GetNormalizedText()),
                verbMsgFormatString: AnalyzerResources.V3207MessageVerbose);
        }
    }
    
    /// <summary>
    /// Returns on the first match, so at most one warning is raised per is-pattern expression; left
    /// receives the negated pattern and right the pattern it is or-ed with.
    /// </summary>
    private bool FindNotOrPattern(IsPatternExpressionSyntax node, out SyntaxNode? left, out SyntaxNode? right, SemanticModelAdapter model) {
        left = null;
        right = null;
        
        // Because not binds tighter than or, and or groups to the left, a or not b or c parses as
        // ((a or not b) or c); the two branches below handle a not on the left of an or and a not
        // on the right of an inner or.
        foreach (var orPattern in node.DescendantNodes().OfType<BinaryPatternSyntax>().Where(n => n.IsKind(SyntaxKind.OrPattern))) {
            var leftIsNot = orPattern.Left.IsKind(SyntaxKind.NotPattern);
            var rightIsNot = orPattern.Right.IsKind(SyntaxKind.NotPattern);
            
            if (leftIsNot && !IsParenthesesNot(orPattern.Left)) {
                // A report is made only when the other operand contains no not at any depth, so
                // not A or not B is left alone.
                var isCascadePatternOnNotSide = orPattern.Right.DescendantNodesAndSelf().Any(x => x.IsKind(SyntaxKind.NotPattern));
                if (!isCascadePatternOnNotSide) {
                    if (IsRelatedTypeTest(orPattern.Left, orPattern, model)) {
                        // A related type test ends the whole search with false; later or-patterns
                        // in the expression are not examined.
                        return false;
                    }
                    
                    left = orPattern.Left;
                    right = orPattern.Right;
                    return true;
                }
            }
            
            // Here the not closes an inner or: in a or not b or c, the inner or is a or not b and
            // its parent supplies c; a lone a or not b has no parent or and reports nothing.
            if (rightIsNot && !IsParenthesesNot(orPattern.Right) && IsParentOrPattern(orPattern, out var parentOrPattern)) {
                var isCascadePatternOnNotSide = parentOrPattern!.Right.DescendantNodesAndSelf().Any(x => x.IsKind(SyntaxKind.NotPattern));
                
                if (!isCascadePatternOnNotSide) {
                    if (IsRelatedTypeTest(orPattern.Right, parentOrPattern, model)) {
                        return false;
                    }
                    
                    // For the example above, the reported pair is not b and c.
                    left = orPattern.Right;
                    right = parentOrPattern.Right;
                    return true;
                }
            }
        }
        
        return false;
    }
    
    /// <summary>
    /// True only if HasRelatedTypeOnRight holds for the given or-pattern and for each or-pattern
    /// above it in an unbroken chain of or parents; one failing level makes the result false.
    /// </summary>
    private bool IsRelatedTypeTest(PatternSyntax targetNotPattern, BinaryPatternSyntax currentBinaryPattern, SemanticModelAdapter model) {
        var isNotException = true;

        // The do-while tests the starting or-pattern before climbing, and IsParentOrPattern moves
        // currentBinaryPattern to its parent until a non-or parent ends the loop.
        do {
            if (!HasRelatedTypeOnRight(targetNotPattern, model, currentBinaryPattern)) {
                isNotException = false;
                break;
            }
        } while (IsParentOrPattern(currentBinaryPattern, out currentBinaryPattern!));
        
        return isNotException;

        static bool HasRelatedTypeOnRight(PatternSyntax targetNotPattern, SemanticModelAdapter model, BinaryPatternSyntax currentBinaryPattern) {
            // Only not applied to a constant pattern can qualify; any other negated form returns
            // false.
            if (targetNotPattern is not UnaryPatternSyntax { Pattern: ConstantPatternSyntax constantPattern }) {
                return false;
            }
            
            // The constant's expression must resolve to a class or interface other than object;
            // unresolved, object, struct and other kinds return false.
            var constTypeSymbol = model.GetTypeSymbol(constantPattern.Expression);
            if (constTypeSymbol is null) {
                return false;
            }
            
            if (constTypeSymbol.SpecialType is SpecialType.System_Object) {
                return false;
            }
            
            if (constTypeSymbol.TypeKind is not TypeKind.Class and not TypeKind.Interface) {
                return false;
            }
            
            // Because the predicate lets the walk descend only through pattern nodes, this yields
            // every node reachable from the right side through nested patterns, not just the
            // patterns themselves, and each one is resolved to a type.
            var patterns = currentBinaryPattern.Right.DescendantNodes(n => n is PatternSyntax);
            
            foreach (var patternSyntax in patterns) {
                var patternTypeSymbol = model.GetTypeSymbol(patternSyntax);
                
                if (patternTypeSymbol is null) {
                    continue;
                }
                if (patternTypeSymbol.SpecialType is SpecialType.System_Object) {
                    continue;
                }
                if (patternTypeSymbol.TypeKind is not TypeKind.Class and not TypeKind.Interface) {
                    continue;
                }
                
                // Interface relations count in both directions: either the tested type implements
                // the negated interface, or the negated type implements a tested interface.
                if (constTypeSymbol.TypeKind == TypeKind.Interface &&
                    patternTypeSymbol.AllInterfaces.Contains(constTypeSymbol)) {
                    return true;
                }
                
                if (patternTypeSymbol.TypeKind == TypeKind.Interface &&
                    constTypeSymbol.AllInterfaces.Contains(patternTypeSymbol)) {
                    return true;
                }
                
                // The same type on both sides is not treated as related, and the loop moves on to
                // the next node.
                if (constTypeSymbol.EqualsSymbol(patternTypeSymbol)) {
                    continue;
                }
                
                // A base or derived relation counts as related; for example, with not Animal on
                // the left and Dog deriving from Animal on the right, this returns true, and the
                // warning is suppressed if every outer level also passes.
                if (constTypeSymbol.IsEqualOrBaseType(patternTypeSymbol) ||
                    patternTypeSymbol.IsEqualOrBaseType(constTypeSymbol)) {
                    return true;
                }
            }

            return false;
        }
    }
    
    private bool IsParentOrPattern(BinaryPatternSyntax orPattern, out BinaryPatternSyntax? parentOrPattern) {
        parentOrPattern = null;
        
        // An and-pattern parent does not count, and the out value stays null when the result is
        // false.
        if (orPattern.Parent is BinaryPatternSyntax { RawKind: (int)SyntaxKind.OrPattern } parent) {
            parentOrPattern = parent;
            return true;
        }
        
        return false;
    }
    
    /// <summary>
    /// True for not (...), whose operand is a parenthesized pattern; both branches of
    /// FindNotOrPattern skip such negations.
    /// </summary>
    private bool IsParenthesesNot(PatternSyntax notPattern) {
        return notPattern is UnaryPatternSyntax { Pattern: not null } unaryPattern && unaryPattern.Pattern.IsKind(SyntaxKind.ParenthesizedPattern);
    }
}
