/*
 * Flags simple local assignments whose right side is already known to hold the value the target
 * holds, for integer, string and boolean types. Entering a method, constructor, destructor or
 * property records in a shared field whether its text contains an #if directive, and a handler on
 * the walker's AfterNodeVisit event clears it. Each assignment passes a chain of syntactic and
 * symbol exclusions, then a type dispatcher that compares the computed virtual values of both
 * sides. Separate value-based exclusions follow: constant comparisons, literals assigned in every
 * branch of an if chain, and configured invocations. A surviving match is reported on both the
 * assignment and the expression where the value was set.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.Core.VirtualValues;
using EvbenorReportsLibrary.AnalyzerReport.Enums;

namespace BelraVex.ObmeRix.Analyzer.Rules;

/// <summary>
/// V3198 - The variable is assigned the same value that it already holds.
/// This class contains only rules which belongs to AssignmentExpressionSyntax nodes.
/// </summary>
public class V3198CSharpRule: ISingleErrorCodeRule, IVisitAssignmentExpressionRule, IVisitMethodDeclarationRule,
    IVisitConstructorDeclarationRule, IVisitDestructorDeclarationRule, IVisitPropertyDeclarationRule
{
    public string ErrorCode => "V3198";

    public uint Level => 3;

    public uint CWEId => 1164;

    public AnalyzerType AnalyzerType => AnalyzerType.UnusedValue;

    /// <summary>
    /// Shared between the declaration visits and the assignment visits: it is set when a member is
    /// entered and read for every assignment inside it, so the member visit must come before the
    /// assignment visits it contains.
    /// </summary>
    private bool _methodDeclarationContainsCompilationDirective;

    public void VisitAssignmentExpression(
        SemanticModelAdapter model,
        VisitInfo visitInfo,
        AssignmentExpressionSyntax node,
        AnalysisResults results
    )
    {
        // While the enclosing member contains an #if directive, this rule reports nothing for any
        // assignment in it.
        if (_methodDeclarationContainsCompilationDirective)
        {
            return;
        }
        
        // Exclude assignments inside object initializers

        if (node.Parent is InitializerExpressionSyntax initializer &&
            initializer.IsKind(SyntaxKind.ObjectInitializerExpression))
        {
            return;
        }
        
        // Only the plain "=" form is checked; compound forms such as "+=" and "??=" leave here.
        if (!node.IsKind(SyntaxKind.SimpleAssignmentExpression))
        {
            return;
        }
        
        var leftNode = node.Left;
        var rightNode = node.Right;

        // Exclude assignments of the type "property = value" because they may have side effect.
        var leftSymbol = model.GetSymbol(leftNode);

        if (leftSymbol is IPropertySymbol or IFieldSymbol)
        {
            return;
        }

        //Exclude assignments to the "out" parameters because they are used outside the current method
        if (leftSymbol is IParameterSymbol { RefKind: RefKind.Ref or RefKind.Out })
        {
            return;
        }

        // Exclude assignments of the constants
        var rightSymbol = model.GetSymbol(rightNode);

        // IsConst accepts only const fields and const locals, so a right side that is a literal is
        // not rejected here and is handled later per type.
        if (IsConst(rightSymbol))
        {
            return;
        }

        // Assignments inside code marked as a unit test are not reported.
        if (node.IsInsideUnitTestMarked(model))
        {
            return;
        }
        
        // Exclude assignments of the form "var = var"
        var options = SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways;
        if (SyntaxNodeUtils.AreNodesTheSameVariable(model, leftNode, rightNode, options))
        {
            return;
        }

        // We consider only assignments where left and right values are the same
        if (!IsAssignedSameValue(model, visitInfo, leftNode, rightNode, results.RulesTweaker, out var argument, out var contractExpr))
        {
            return;
        }
        
        // The report needs the contract expression as its second location, so a match without one
        // produces no report.
        if (contractExpr == null)
        {
            return;
        }

        // The verbose message is built from the normalized text of the left side and the repeated
        // value, for example "count" and "5".
        results.AppendError(
            currentRuleInfo: this,
            nodes: [node, contractExpr],
            message: AnalyzerResources.V3198Message,
            verboseMessage: string.Format(AnalyzerResources.V3198MessageVerbose,
                leftNode.GetNormalizedText(), argument),
            null,
            null,
            AnalyzerResources.V3198MessageVerbose
        );
    }

    public void VisitMethodDeclaration(
        SemanticModelAdapter model,
        VisitInfo visitInfo,
        MethodDeclarationSyntax node,
        AnalysisResults results
    )
    {
        // Only #if directive trivia is looked for anywhere in the member's descendants; the result
        // replaces the previous member's flag.
        _methodDeclarationContainsCompilationDirective = node
            .DescendantTrivia()
            .Any(trivia => trivia.IsKind(SyntaxKind.IfDirectiveTrivia));

        // The handler resets the flag once this node's visit ends, so the next member starts
        // clear.
        visitInfo.AfterNodeVisit += MarkExitFromMethodDeclaration;
    }

    public void VisitConstructorDeclaration(SemanticModelAdapter model,
        VisitInfo visitInfo,
        ConstructorDeclarationSyntax node,
        AnalysisResults results
    )
    {
        _methodDeclarationContainsCompilationDirective = node
            .DescendantTrivia()
            .Any(trivia => trivia.IsKind(SyntaxKind.IfDirectiveTrivia));

        visitInfo.AfterNodeVisit += MarkExitFromMethodDeclaration;
    }

    public void VisitDestructorDeclaration(SemanticModelAdapter model,
        VisitInfo visitInfo,
        DestructorDeclarationSyntax node,
        AnalysisResults results
    )
    {
        _methodDeclarationContainsCompilationDirective = node
            .DescendantTrivia()
            .Any(trivia => trivia.IsKind(SyntaxKind.IfDirectiveTrivia));

        visitInfo.AfterNodeVisit += MarkExitFromMethodDeclaration;
    }

    public void VisitPropertyDeclaration(SemanticModelAdapter model,
        VisitInfo visitInfo,
        PropertyDeclarationSyntax node,
        AnalysisResults results
    )
    {
        _methodDeclarationContainsCompilationDirective = node
            .DescendantTrivia()
            .Any(trivia => trivia.IsKind(SyntaxKind.IfDirectiveTrivia));

        visitInfo.AfterNodeVisit += MarkExitFromMethodDeclaration;
    }

    private bool IsAssignedSameValue(
        SemanticModelAdapter model,
        VisitInfo visitInfo,
        ExpressionSyntax leftNode,
        ExpressionSyntax rightNode,
        RulesTweaker rulesTweaker,
        out string assignedValue,
        out SyntaxNode? contractExpr
    )
    {
        assignedValue = string.Empty;
        contractExpr = null;

        // Both sides must fall in the same category; an int target with a long source still goes
        // to the integer path, while a mismatch such as int and string falls through to false.
        // Integer is tried first, then string, then boolean.
        if (TypeUtils.IsIntegerType(model.GetTypeSymbol(leftNode)?.SpecialType))
        {
            if (TypeUtils.IsIntegerType(model.GetTypeSymbol(rightNode)?.SpecialType))
            {
                return IsAssignedSameIntegerValue(
                    model,
                    visitInfo,
                    leftNode,
                    rightNode,
                    rulesTweaker,
                    out assignedValue,
                    out contractExpr
                );
            }
        }

        if (TypeUtils.IsStringType(model.GetTypeSymbol(leftNode)?.SpecialType))
        {
            if (TypeUtils.IsStringType(model.GetTypeSymbol(rightNode)?.SpecialType))
            {
                return IsAssignedSameStringValue(
                    model,
                    visitInfo,
                    leftNode,
                    rightNode,
                    rulesTweaker,
                    out assignedValue,
                    out contractExpr
                );
            }
        }

        if (TypeUtils.IsBooleanType(model.GetTypeSymbol(leftNode)?.SpecialType))
        {
            if (TypeUtils.IsBooleanType(model.GetTypeSymbol(rightNode)?.SpecialType))
            {
                return IsAssignedSameBooleanValue(
                    model,
                    visitInfo,
                    leftNode,
                    rightNode,
                    rulesTweaker,
                    out assignedValue,
                    out contractExpr
                );
            }
        }

        return false;
    }

    private bool IsAssignedSameIntegerValue(
        SemanticModelAdapter model,
        VisitInfo visitInfo,
        ExpressionSyntax left,
        ExpressionSyntax right,
        RulesTweaker rulesTweaker,
        out string assignedValue,
        out SyntaxNode? contractExpr
    )
    {
        assignedValue = string.Empty;
        contractExpr = null;

        // Both sides are evaluated with the walker's timeout and cancellation token.
        var vvLeft = VirtualValuesUtils.GetIntegerVirtualValue(model, visitInfo.ParentContainer, left,
            visitInfo.ParentContainer.Walker.TimeoutAndGlobalCancellationToken);
        var vvRight = VirtualValuesUtils.GetIntegerVirtualValue(model, visitInfo.ParentContainer, right,
            visitInfo.ParentContainer.Walker.TimeoutAndGlobalCancellationToken);

        var rangesLeft = vvLeft.GetRanges();
        var rangesRight = vvRight.GetRanges();
        // A value is usable only when it is a single range that is a single point; for example x
        // known as [5,5] and y as [5,5] continue, while [1,5] or two ranges stop here.
        if ((rangesLeft.Count != 1) || (rangesRight.Count != 1))
        {
            return false;
        }

        var rangeLeft = rangesLeft[0];
        var rangeRight = rangesRight[0];
        if ((rangeLeft.Low != rangeLeft.High) ||
            (rangeRight.Low != rangeRight.High) ||
            (rangeRight.Low != rangeLeft.Low))
        {
            return false;
        }

        var val = rangeLeft.Low;
        // When the left value came from an explicit contract, a literal right side or a value of 0
        // is not reported.
        if (vvLeft.ContractType == ContractType.Explicit &&
            ((right.SkipParenthesizeCastAndPrefixUnary() is LiteralExpressionSyntax) || val == 0))
        {
            return false;
        }

        // A value known only through an == or != test against a constant is not reported.
        if (IsValueFromComparisonWithConst(model, vvLeft.ContractExpression))
        {
            return false;
        }

        // A literal assigned to the same variable directly in every branch of the surrounding if
        // chain is not reported.
        if (right.SkipParenthesizeCastAndPrefixUnary() is LiteralExpressionSyntax &&
            IsAssignedInAllIfBranches(model, left))
        {
            return false;
        }

        // When the right value comes from an invocation, the invoked member can be listed in
        // configuration to suppress the report.
        if (vvRight.ContractType == ContractType.Invocation &&
            ExcludedByPvsconfig(model, vvRight.ContractExpression, rulesTweaker))
        {
            return false;
        }

        contractExpr = vvLeft.ContractExpression;
        // For a char right side the number is shown as a character, so 65 is reported as "A"
        // rather than "65".
        if (TypeUtils.AreTypesEqual(model.GetTypeSymbol(right), typeof(char)))
        {
            assignedValue = ((char)val).ToString();
        }
        else
        {
            assignedValue = val.ToString();
        }

        return true;
    }

    private bool IsAssignedSameStringValue(
        SemanticModelAdapter model,
        VisitInfo visitInfo,
        ExpressionSyntax left,
        ExpressionSyntax right,
        RulesTweaker rulesTweaker,
        out string assignedValue,
        out SyntaxNode? contractExpr
    )
    {
        assignedValue = string.Empty;
        contractExpr = null;

        var vvLeft = VirtualValuesUtils.GetStringVirtualValue(model, visitInfo.ParentContainer, left,
            visitInfo.ParentContainer.Walker.TimeoutAndGlobalCancellationToken);
        var vvRight = VirtualValuesUtils.GetStringVirtualValue(model, visitInfo.ParentContainer, right,
            visitInfo.ParentContainer.Walker.TimeoutAndGlobalCancellationToken);

        // Both string values must be in the Set state and hold exactly one candidate each, and the
        // two candidates must be equal.
        if (vvLeft.State != VirtualState.Set || vvRight.State != VirtualState.Set)
        {
            return false;
        }

        if (vvLeft.Values.Count != 1 || vvRight.Values.Count != 1)
        {
            return false;
        }

        if (vvLeft.Values.First() != vvRight.Values.First())
        {
            return false;
        }

        var val = vvLeft.Values.First();
        // With an explicit contract on the left, a literal right side, an empty string or null is
        // not reported.
        if (vvLeft.ContractType == ContractType.Explicit &&
            ((right.SkipParenthesizeCastAndPrefixUnary() is LiteralExpressionSyntax) || val == string.Empty ||
             val == null!))
        {
            return false;
        }

        if (IsValueFromComparisonWithConst(model, vvLeft.ContractExpression))
        {
            return false;
        }
        
        if (right.SkipParenthesizeCastAndPrefixUnary() is LiteralExpressionSyntax &&
            IsAssignedInAllIfBranches(model, left))
        {
            return false;
        }

        if (vvRight.ContractType == ContractType.Invocation &&
            ExcludedByPvsconfig(model, vvRight.ContractExpression, rulesTweaker))
        {
            return false;
        }

        // A null value is shown in the message as the text "null".
        assignedValue = val ?? "null";
        contractExpr = vvLeft.ContractExpression;
        return true;
    }

    private bool IsAssignedSameBooleanValue(
        SemanticModelAdapter model,
        VisitInfo visitInfo,
        ExpressionSyntax left,
        ExpressionSyntax right,
        RulesTweaker rulesTweaker,
        out string assignedValue,
        out SyntaxNode? contractExpr
    )
    {
        assignedValue = string.Empty;
        contractExpr = null;

        // Only the left side goes through GetBooleanVirtualValue here; the right side is evaluated
        // separately and may come back as null.
        var vvLeft = VirtualValuesUtils.GetBooleanVirtualValue(model, visitInfo.ParentContainer, left);
        if (vvLeft.State != VirtualState.Set)
        {
            return false;
        }

        var lValue = vvLeft.Value;
        var rValue = GetBooleanValueForNode(model, visitInfo, right);

        // A bool compared with a null bool? is unequal, so a right side that cannot be evaluated
        // never produces a report.
        if (lValue != rValue)
        {
            return false;
        }

        var val = lValue;
        // With an explicit contract on the left, a literal right side or a value of false is not
        // reported.
        if (vvLeft.ContractType == ContractType.Explicit &&
            ((right.SkipParenthesizeCastAndPrefixUnary() is LiteralExpressionSyntax) || val == false))
        {
            return false;
        }

        if (IsValueFromComparisonWithConst(model, vvLeft.ContractExpression))
        {
            return false;
        }
        
        if (right.SkipParenthesizeCastAndPrefixUnary() is LiteralExpressionSyntax &&
            IsAssignedInAllIfBranches(model, left))
        {
            return false;
        }

        // The right side's virtual value is computed only here, for its contract type and
        // expression used by the configuration check.
        var vvRight = VirtualValuesUtils.GetBooleanVirtualValue(model, visitInfo.ParentContainer, right);
        if (vvRight.ContractType == ContractType.Invocation &&
            ExcludedByPvsconfig(model, vvRight.ContractExpression, rulesTweaker))
        {
            return false;
        }

        assignedValue = val ? "true" : "false";
        contractExpr = vvLeft.ContractExpression;
        return true;
    }

    private bool? GetBooleanValueForNode(
        SemanticModelAdapter model,
        VisitInfo visitInfo,
        ExpressionSyntax node
    )
    {
        // Builds a value finder rooted at the node, takes its container of known values and
        // evaluates the node against it; null means the value is not known.
        var virtualValuesFinder = VirtualValuesFinder.Create(
            model,
            visitInfo.ParentContainer,
            node,
            visitInfo.ParentContainer.Walker.TimeoutAndGlobalCancellationToken
        );

        var virtualValuesContainer = virtualValuesFinder.GetVirtualValuesContainer(node);

        var virtualValuesEvaluator = new BooleanVirtualValuesEvaluator(
            model,
            node,
            virtualValuesContainer
        );

        return virtualValuesEvaluator.Evaluate();
    }

    private bool ExcludedByPvsconfig(SemanticModelAdapter model, SyntaxNode contractNode, RulesTweaker rulesTweaker)
    {
        // The contract node is narrowed to the expression that produced the value: a declarator's
        // initializer or an assignment's right side, with parentheses, casts and "as" stripped.
        // Any other node is used as it is.
        var node = contractNode switch
        {
            VariableDeclaratorSyntax variableDeclaratorSyntax =>
                variableDeclaratorSyntax.Initializer?.Value.SkipParenthesizeCastAndAs(),
            AssignmentExpressionSyntax assignmentExpressionSyntax =>
                assignmentExpressionSyntax.Right.SkipParenthesizeCastAndAs(),
            _ =>
                contractNode
        };

        var symbol = model.GetSymbol(node);
        // A node without a symbol, including a declarator with no initializer, is never excluded.
        if (symbol == null)
        {
            return false;
        }

        // The lookup key is the containing type's full name, a dot and the member name, checked
        // against the configured list of ignored return values.
        var methodName = symbol.ContainingType.FullName() + "." + symbol.Name;
        return rulesTweaker.V3198_IsIgnoreReturnValue(methodName);
    }

    // On the AfterNodeVisit event, the _methodDeclarationContainsCompilationDirective field is reset to false
    private void MarkExitFromMethodDeclaration(object sender, AfterBlockVisitEventArgs e)
    {
        _methodDeclarationContainsCompilationDirective = false;
    }

    private bool IsValueFromComparisonWithConst(SemanticModelAdapter model, SyntaxNode contractExpression)
    {
        // Only == and != expressions count, and it is enough that either operand is a const field
        // or const local.
        if (contractExpression is BinaryExpressionSyntax binaryExpression)
        {
            if (binaryExpression.IsKind(SyntaxKind.EqualsExpression) ||
                binaryExpression.IsKind(SyntaxKind.NotEqualsExpression))
            {
                var leftSymbol = model.GetSymbol(binaryExpression.Left);
                var rightSymbol = model.GetSymbol(binaryExpression.Right);

                return IsConst(leftSymbol) || IsConst(rightSymbol);
            }
        }

        return false;
    }

    private bool IsConst(ISymbol? symbol)
    {
        // Both const fields and const locals count; any other symbol, including null, does not.
        if (symbol is IFieldSymbol { IsConst: true })
        {
            return true;
        }

        if (symbol is ILocalSymbol { IsConst: true })
        {
            return true;
        }

        return false;
    }

    private bool IsAssignedInAllIfBranches(SemanticModelAdapter model, SyntaxNode variableToAssign)
    {
        // Without an enclosing if statement there are no branches to check, so the literal
        // assignment may be reported.
        var upToIf = variableToAssign.UpTo<IfStatementSyntax>();
        if (upToIf is null)
        {
            return false;
        }

        // Starts from the head of an else-if chain so that every branch of the chain is checked.
        var parentIf = GetParentIf(upToIf);
        if (parentIf is null)
        {
            return false;
        }

        // Get all if-branches of parent if-statement
        var ifBranches = GetIfBranchesOfSameLevel(parentIf);

        // Every branch must assign the variable directly; one branch without such an assignment
        // makes the result false.
        foreach (var item in ifBranches)
        {
            var hasAssignment = false;
            // In a block branch the assignment's parent is the expression statement and its
            // grandparent the block; in a single-statement branch the parent is the branch itself.
            var hasNestedBranches = item is BlockSyntax;
            // Cycle all descendant assignment statement for the current branch
            foreach (var assignment in item
                         .DescendantNodesAndSelf()
                         .OfType<AssignmentExpressionSyntax>())
            {
                // If the branch is a block, the assignment must be a direct statement of it,
                // not one nested deeper, for example, in another if inside the branch.
                if (hasNestedBranches)
                {
                    if (assignment.Parent?.Parent != item)
                    {
                        continue;
                    }
                }
                // Branch is a single statement
                else
                {
                    if (assignment.Parent != item)
                    {
                        continue;
                    }
                }

                // The comparison uses the same by-value option as the "var = var" check in
                // VisitAssignmentExpression.
                if (SyntaxNodeUtils.AreNodesTheSameVariable(model, assignment.Left, variableToAssign,
                        SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways))
                {
                    hasAssignment = true;
                    break;
                }
            }

            if (!hasAssignment)
            {
                return false;
            }
        }

        return true;
    }

    private List<SyntaxNode> GetIfBranchesOfSameLevel(IfStatementSyntax ifStatment)
    {
        // Collects the statement of each if in the chain, plus the final else statement if
        // present; for "if (a) S1 else if (b) S2 else S3" the result is S1, S2, S3.
        var branches = new List<SyntaxNode>();
        var currentIf = ifStatment;
        while (true)
        {
            branches.Add(currentIf.Statement);
            // Without a final else only the if branches are collected, so a chain with no else can
            // still be judged as assigned in all branches.
            if (currentIf.Else is null)
            {
                break;
            }

            if (currentIf.Else.Statement is not IfStatementSyntax elseIf)
            {
                branches.Add(currentIf.Else.Statement);
                break;
            }

            currentIf = elseIf;
            continue;
        }

        return branches;
    }

    private IfStatementSyntax? GetParentIf(IfStatementSyntax ifStatment)
    {
        var currentIf = ifStatment;
        var currentNode = ifStatment.Parent;
        // Climbs through else clauses: for "if (a) ... else if (b) x = 1;", starting at the "if
        // (b)" statement, the parent is an else clause whose parent is "if (a)", which is returned
        // once its own parent is no longer an else clause.
        while (currentNode is ElseClauseSyntax)
        {
            currentIf = currentNode.Parent as IfStatementSyntax;
            if (currentIf is null)
            {
                break;
            }

            currentNode = currentIf.Parent;
        }

        return currentIf is not null ? currentIf : null;
    }
}
