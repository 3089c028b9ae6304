/*
 * Flags Equals(object) overrides and ==/!= operators whose bodies can dereference a null reference
 * argument or throw. Visiting such a declaration stores its reference-typed parameters in the
 * shared Target. Visitors for nested nodes then grow that set with aliases from assignments,
 * shrink it when an Equals or ReferenceEquals call handles the parameter, and collect dangerous
 * member accesses, casts and throw statements. When the declaration's visit ends, ShowError
 * reports what was collected and Target is cleared. Declarations that do not qualify set Disable
 * until their visit ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Core.VirtualValues;
using EvbenorReportsLibrary.AnalyzerReport.Enums;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using SyntaxNodeUtils = BelraVex.ObmeRix.Analyzer.Core.Utils.SyntaxNodeUtils;
using TypeUtils = BelraVex.ObmeRix.Analyzer.Core.Utils.TypeUtils;

namespace BelraVex.ObmeRix.Analyzer.Rules;

/// <summary>
/// Holds state for one declaration at a time in Target; each qualifying declaration replaces it
/// with a fresh RuleData, and the expression visitors do nothing while it is null.
/// </summary>
public class V3115CSharpRule : ISingleErrorCodeRule
    , IVisitMethodDeclarationRule
    , IVisitOperatorDeclarationRule
    , IVisitMemberAccessExpressionRule
    , IVisitThrowStatementRule
    , IVisitInvocationExpressionRule
    , IVisitAssignmentExpressionRule
    , IVisitVariableDeclaratorRule
    , IVisitCastExpressionRule, IDisableableRule
{
    public AnalyzerType AnalyzerType => AnalyzerType.CSharp;
    public string ErrorCode => "V3115";
    public uint Level => 2u;
    public uint CWEId => 684u;

    /// <summary>
    /// Objects starts as the checked parameters and can gain assignment targets; NullTargets and
    /// ThrowTargets collect nodes whose line numbers are reported; Description names the member in
    /// both messages.
    /// </summary>
    private class RuleData
    {
        public BaseMethodDeclarationSyntax? Declaration { get; set; }
        public List<SyntaxNode>? Objects { get; set; }
        public List<SyntaxNode> NullTargets { get; set; } = new List<SyntaxNode>();
        public List<SyntaxNode> ThrowTargets { get; set; } = new List<SyntaxNode>();
        public string Description { get; set; } = string.Empty;
    }

    private RuleData? Target { get; set; }

    /// <summary>
    /// Disable for child nodes of untested nodes
    /// </summary>
    public bool Disable { get; set; } = false;

    /// <summary>
    /// Emits up to two reports: null dereferences with Message2 at the default level, and throw
    /// statements with Message1 and level 3u; null data or empty lists report nothing.
    /// </summary>
    private void ShowError(RuleData? data, AnalysisResults results)
    {
        if (data?.NullTargets?.Any() == true)
        {
            string message = string.Format(AnalyzerResources.V3115Message2, data.Description);
            results.AppendError(this,
                data.NullTargets.Select(x => x.GetLineNumber()),
                message);
        }

        if (data?.ThrowTargets?.Any() == true)
        {
            string message = string.Format(AnalyzerResources.V3115Message1, data.Description);
            results.AppendError(this,
                data.ThrowTargets.Select(x => x.GetLineNumber()),
                message, "", 3u);
        }
    }

    /// <summary>
    /// Plain methods qualify only as one-parameter overrides of the virtual instance object.Equals,
    /// while operators skip that test. Example: operator ==(P a, P b) with P a struct keeps no
    /// parameters, so Target is reset and false returned.
    /// </summary>
    private bool CheckBaseMethodDeclaration(SemanticModelAdapter model, VisitInfo visitInfo,
        BaseMethodDeclarationSyntax node, AnalysisResults results)
    {
        if (node is MethodDeclarationSyntax)
        {
            if (!(model.GetSymbol(node) is IMethodSymbol symbol &&
                symbol.IsOverride && symbol.Parameters.Length == 1 && symbol.GetOverridenMethods().Any(m =>
                    m.IsVirtual && !m.IsStatic && m.ContainingType?.FullName()
                        ?.Equals(typeof(object).FullName, StringComparison.InvariantCulture) == true &&
                    m.Name.Equals("Equals", StringComparison.InvariantCulture))))
            {
                return false;
            }
        }

        if (node.ParameterList is null || node.ParameterList.Parameters.Count < 1)
        {
            return false;
        }

        // Target is assigned before the reference-type test, so it must be reset below when
        // nothing qualifies, or later visitors would act on an empty record.
        Target = new RuleData();
        Target.Declaration = node;
        Target.Objects = new List<SyntaxNode>();

        // Only the first two parameters are examined, and only reference-typed ones are tracked.
        for (var i = 0; i < 2 && i < node.ParameterList.Parameters.Count; i++)
        {
            if (model.GetTypeSymbol(node.ParameterList.Parameters[i])?.IsReferenceType == true)
            {
                Target.Objects.Add(node.ParameterList.Parameters[i]);
            }
        }

        if (!Target.Objects.Any())
        {
            Target = null;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Member names still checked when the accessed expression has a nullable type; other members
    /// of a nullable expression are ignored.
    /// </summary>
    private readonly string[] _nullableMembersAccessCanThrowNRE = {"GetType", "Value"};

    /// <summary>
    /// Walks up parents until the enclosing method declaration and returns true only when an
    /// ancestor is the protected Block of a try statement, so code in catch or finally still counts
    /// as unprotected.
    /// </summary>
    private bool IsNodeInTryBlock(SemanticModelAdapter model, SyntaxNode? node)
    {
        if (node == null || node.Parent == null || node.Parent is BaseMethodDeclarationSyntax)
        {
            return false;
        }

        if (node.Parent is TryStatementSyntax tryStatement && node == tryStatement.Block)
        {
            return true;
        }

        return IsNodeInTryBlock(model, node.Parent);
    }

    /// <summary>
    /// Compares variables while ignoring casts, as-casts and element access, and treats conditional
    /// access on structs like member access.
    /// </summary>
    private bool AreNodesSameVariable(SemanticModelAdapter model, SyntaxNode exp1, SyntaxNode exp2)
    {
        return SyntaxNodeUtils.AreNodesTheSameVariable(model, exp1, exp2,
            SyntaxNodeUtils.NodesComparrisonOptions.IgnoreCast |
            SyntaxNodeUtils.NodesComparrisonOptions.CompareStructConditionalAccessAndMemberAccess |
            SyntaxNodeUtils.NodesComparrisonOptions.IgnoreCastAs |
            SyntaxNodeUtils.NodesComparrisonOptions.IgnoreElementAccess);
    }

    /// <summary>
    /// A qualifying declaration gets an after-visit handler that reports and clears Target; any
    /// other sets Disable now and clears it after its own visit.
    /// </summary>
    private void VisitBaseMethodDeclaration(SemanticModelAdapter model, VisitInfo visitInfo,
        BaseMethodDeclarationSyntax node, string desc, AnalysisResults results)
    {
        if (CheckBaseMethodDeclaration(model, visitInfo, node, results))
        {
            Target!.Description = desc;
            visitInfo.AfterNodeVisit += (sender, e) =>
            {
                ShowError(Target, e.Results);
                Target = null;
            };
        }
        else
        {
            visitInfo.AfterNodeVisit += (sender, _) =>
            {
                Disable = false;
            };
            Disable = true;
        }
    }

    /// <summary>
    /// Used for both assignments and declarators: if the stripped right side is a tracked object
    /// whose virtual value is null or initialized with null, the left side becomes tracked too, so
    /// accesses through the alias are checked. Try blocks and lambdas are skipped.
    /// </summary>
    private void VisitAssignment(SemanticModelAdapter model, VisitInfo visitInfo,
        SyntaxNode? node, ExpressionSyntax exp, AnalysisResults results)
    {
        if (node is null || exp is null || Target is null || IsNodeInTryBlock(model, node) ||
            node.IsInLambda(null))
        {
            return;
        }

        exp = exp.RetrieveExpression(WrappingExpressions.Cast | WrappingExpressions.CastAs |
                                     WrappingExpressions.ElementAccess | WrappingExpressions.Parenthesize);

        var nodeObject = Target.Objects!.FirstOrDefault(x => AreNodesSameVariable(model, exp, x));
        if (nodeObject is null)
        {
            return;
        }

        var reference =
            model.GetReferenceVirtualValue(visitInfo.ParentContainer, exp, true);
        if (reference.IsNull is true ||
            reference.State == VirtualState.ObjectInitializeWithNullValue)
        {
            Target.Objects!.Add(node);
        }
    }

    public void VisitMethodDeclaration(SemanticModelAdapter model, VisitInfo visitInfo,
        MethodDeclarationSyntax node, AnalysisResults results)
    {
        VisitBaseMethodDeclaration(model, visitInfo, node, $"'{node.Identifier.ValueText}' method", results);
    }

    /// <summary>
    /// Only == and != are checked; other operators leave Target and Disable untouched.
    /// </summary>
    public void VisitOperatorDeclaration(SemanticModelAdapter model, VisitInfo visitInfo,
        OperatorDeclarationSyntax node, AnalysisResults results)
    {
        if (new[] {"==", "!="}.Any(x => x.Equals(node.OperatorToken.ValueText, StringComparison.InvariantCulture)))
        {
            VisitBaseMethodDeclaration(model, visitInfo, node, $"'{node.OperatorToken.ValueText}' operator", results);
        }
    }

    public void VisitMemberAccessExpression(SemanticModelAdapter model, VisitInfo visitInfo,
        MemberAccessExpressionSyntax node, AnalysisResults results)
    {
        // Computed before the guard because the guard uses it to let only GetType or Value through
        // on nullable expressions.
        var isNullable = TypeUtils.IsNullable(model.GetTypeSymbol(node.Expression));
        // Only plain dot access counts; a ?. access is a different kind and returns here.
        if (!node.IsKind(SyntaxKind.SimpleMemberAccessExpression) || Target is null || IsNodeInTryBlock(model, node) ||
            node.IsInLambda(null) || isNullable && !_nullableMembersAccessCanThrowNRE.Contains(node.Name.Identifier.Text))
        {
            return;
        }

        var exp = node.Expression.RetrieveExpression(WrappingExpressions.Cast | WrappingExpressions.CastAs |
                                                     WrappingExpressions.ElementAccess |
                                                     WrappingExpressions.Parenthesize);

        var nodeObject =
            Target.Objects!.FirstOrDefault(x => AreNodesSameVariable(model, exp, x));
        if (nodeObject is null)
        {
            return;
        }

        // An extension method receives its receiver as an argument, so calling one on null is not
        // itself a dereference.
        if (model.GetSymbol(node) is IMethodSymbol {IsExtensionMethod: true})
        {
            return;
        }

        // For non-nullable expressions, skips when any entry of VisibleVariables is a different
        // node that contains exp among its descendants.
        if (!isNullable && visitInfo.VisibleVariables.Any(x =>
                !AreNodesSameVariable(model, x, exp) &&
                x.DescendantNodesAndSelf().Any(y => AreNodesSameVariable(model, y, exp))))
        {
            return;
        }

        var reference =
            model.GetReferenceVirtualValue(visitInfo.ParentContainer, exp, true);
        // Flags a known null, a null initialization, or a value set from an as-cast that may be
        // null, e.g. "var p = obj as P; p.X" where the cast can fail.
        if (reference.IsNull is true ||
            reference.State == VirtualState.ObjectInitializeWithNullValue ||
            (reference.State == VirtualState.Set &&
             reference is {IsNullOrPotentialNull: true} && reference.ContainsAnnotation<OriginType>(OriginType.AsCast)))
        {
            Target.NullTargets.Add(exp);
        }
    }

    /// <summary>
    /// Collects throws that are not inside a try block, are not the only statement of the body, and
    /// are not in a switch section with a default label.
    /// </summary>
    public void VisitThrowStatement(SemanticModelAdapter model, VisitInfo visitInfo,
        ThrowStatementSyntax node, AnalysisResults results)
    {
        if (Target is null || IsNodeInTryBlock(model, node))
        {
            return;
        }

        // A body made of a single throw statement is not reported.
        var block = node.ParentFirstBlock();
        if (block.Parent == Target.Declaration && block.ChildNodes().Count() == 1)
        {
            return;
        }

        var section = node.Ancestors().OfType<SwitchSectionSyntax>().FirstOrDefault();
        if (section is not null && section.Labels.Any(x => x.IsKind(SyntaxKind.DefaultSwitchLabel)))
        {
            return;
        }

        Target.ThrowTargets.Add(node);
    }

    public void VisitInvocationExpression(SemanticModelAdapter model, VisitInfo visitInfo,
        InvocationExpressionSyntax node, AnalysisResults results)
    {
        if (Target is null)
        {
            return;
        }

        if (model.GetSymbol(node) is not IMethodSymbol symbol)
        {
            return;
        }

        Func<IMethodSymbol, bool> equalsKnowns = a =>
        {
            var isEquals = a.Name.Equals("Equals", StringComparison.InvariantCulture);
            var isRefEquals = a.Name.Equals("ReferenceEquals", StringComparison.InvariantCulture);
            return isEquals || isRefEquals;
        };

        // A static Equals or ReferenceEquals call with a null literal argument clears every
        // tracked object, since the lambda ignores obj; accesses visited after such a null check
        // are no longer flagged.
        Target.Objects!.RemoveAll(obj =>
        {
            // Exception for static Equals calls
            if (symbol.IsStatic && equalsKnowns(symbol))
            {
                return node.ArgumentList.Arguments.Any(x => x.Expression.IsKind(SyntaxKind.NullLiteralExpression));
            }

            return false;
        });

        // Continues only for one-argument calls to object's virtual Equals or an override of it.
        if (!(symbol.Parameters.Length == 1 &&
              (symbol.GetOverridenMethods().Any(m => m.IsVirtual && !m.IsStatic && m.ContainingType?
                   .FullName()?.Equals(typeof(object).FullName, StringComparison.InvariantCulture) == true &&
                                                     equalsKnowns(m)) ||
               (symbol.IsVirtual && !symbol.IsStatic &&
                symbol.ContainingType?.FullName()?.Equals(typeof(object).FullName,
                    StringComparison.InvariantCulture) == true &&
                equalsKnowns(symbol)))))
        {
            return;
        }

        if (node.ArgumentList is null)
        {
            return;
        }

        // Drops each tracked object whose symbol matches an argument after removing casts,
        // as-casts and parentheses, e.g. base.Equals(other) stops tracking other.
        Target.Objects!.RemoveAll(obj =>
        {
            var argumentList = node.ArgumentList;
            if (argumentList is null)
            {
                return false;
            }

            return argumentList.Arguments.Any(x =>
            {
                var exp = x.Expression.RetrieveExpression(
                    WrappingExpressions.Cast | WrappingExpressions.CastAs |
                    WrappingExpressions.Parenthesize);
                var symbol1 = model.GetSymbol(exp);
                return symbol1 is not null && symbol1.EqualsSymbol(model.GetSymbol(obj));
            });
        });
    }

    public void VisitAssignmentExpression(SemanticModelAdapter model, VisitInfo visitInfo,
        AssignmentExpressionSyntax node, AnalysisResults results)
    {
        VisitAssignment(model, visitInfo, node.Left, node.Right, results);
    }

    public void VisitVariableDeclarator(SemanticModelAdapter model, VisitInfo visitInfo,
        VariableDeclaratorSyntax node, AnalysisResults results)
    {
        VisitAssignment(model, visitInfo, node, node?.Initializer?.Value, results);
    }

    /// <summary>
    /// Handles casts from a non-value type to a value type, where a null source throws on unboxing;
    /// any expression qualifies, not only tracked objects, and any try container above the node
    /// cancels the check.
    /// </summary>
    public void VisitCastExpression(SemanticModelAdapter model, VisitInfo visitInfo,
        CastExpressionSyntax node, AnalysisResults results)
    {
        if (model.GetTypeSymbol(node)?.IsValueType != true || model.GetTypeSymbol(node.Expression)?.IsValueType == true ||
            visitInfo.ParentContainer.Any(x => x is TryVisitInfo))
        {
            return;
        }

        var reference =
            model.GetReferenceVirtualValue(visitInfo.ParentContainer, node.Expression, true);
        if (reference.IsNull is true ||
            reference.State == VirtualState.ObjectInitializeWithNullValue)
        {
            // With no active Target the finding is dropped.
            Target?.NullTargets.Add(node);
        }
    }
}
