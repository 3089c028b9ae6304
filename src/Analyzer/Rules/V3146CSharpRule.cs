/*
 * Reports uses of a reference value that the virtual-value analysis tagged with a default-null
 * origin. A value is reported when it is dereferenced directly through member or element access,
 * passed as an argument to a method or constructor, or assigned to a source-declared property.
 * Member and element access go through ApplyRule3146, which inspects the receiver's computed
 * state. Invocations, object creations and property assignments go through
 * ApplyRuleInterprocedural, which builds one virtual values container per call site and runs
 * CheckArgument on each argument. Both paths add reported expressions to TargetNodes, and
 * ApplyRule3146 skips any expression that matches one already recorded there.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.CommonTypes;
using BelraVex.ObmeRix.Core.VirtualValues;
using BelraVex.ObmeRix.Rules.Base;
using EvbenorReportsLibrary.AnalyzerReport.Enums;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace BelraVex.ObmeRix.Analyzer.Rules;

public class V3146CSharpRule : ISingleErrorCodeRule,
                    IVisitMemberAccessExpressionRule,
                    IVisitAssignmentExpressionRule,
                    IVisitElementAccessExpressionRule,
                    IVisitInvocationExpressionRule,
                    IVisitObjectCreationExpressionRule
{
    public const string errorCode = "V3146";
    public string ErrorCode => errorCode;
    public uint Level => 2;

    public uint CWEId => 476;
    public EvbenorReportsLibrary.AnalyzerReport.Enums.AnalyzerType AnalyzerType => EvbenorReportsLibrary.AnalyzerReport.Enums.AnalyzerType.CSharp;
    /// <summary>
    /// Holds the expressions reported so far. The list is kept for the life of the rule instance
    /// and is not cleared anywhere in this class.
    /// </summary>
    private List<SyntaxNode> TargetNodes { get; } = new();

    /// <summary>
    /// Any text of 30 or more characters is shortened by GetMaxName before it goes into a message.
    /// </summary>
    private const int MaxLettersForSite = 30;

    public void VisitMemberAccessExpression(SemanticModelAdapter model, VisitInfo visitInfo, MemberAccessExpressionSyntax node, AnalysisResults results)
    {
        // The receiver value returned through the out parameter is also checked below when this
        // call returns false.
        if (NullDerefRuleBase.IsExtension(model, visitInfo, node, out ReferenceVirtualValue? value))
            //Handled in NullDerefRule already
            return;

        if (TypeUtils.IsNullableMember(model, node))
        {
            // Exclude nullable properties
            return;
        }

        // A found receiver value with no default-null origin means there is nothing to report. A
        // null value means none was found, so ApplyRule3146 computes the value itself.
        if(value != null && !value.ContainsAnnotation(OriginType.DefaultNullValue))
        {
            return;
        }

        ApplyRule3146(model, visitInfo, node.Expression, results);
    }

    private void ApplyRule3146(SemanticModelAdapter model, VisitInfo visitInfo, ExpressionSyntax expression, AnalysisResults results)
    {
        var expressionVV = VirtualValuesUtils.GetReferenceVirtualValue(model, visitInfo.ParentContainer, expression, true);
        // Reporting continues only when the value is fully computed, may be null, and is not
        // marked as suppressed-null.
        if (expressionVV.State != VirtualState.Set || !expressionVV.IsNullOrPotentialNull || expressionVV.IsNullSuppressedValue(considerPotentialNullOnly: false))
            return;

        // The annotation's Site is the syntax node where the null originated. It is used both in
        // the message and as the second report position.
        var defaultNullAnnotation = expressionVV.FindAnnotation(OriginType.DefaultNullValue);
        if (defaultNullAnnotation == null)
            return;

        if (expression.IsInsideUnitTestMarked(model))
            return;

        // Parentheses, casts and as are stripped before comparing, so after x.Foo is reported, a
        // later ((object)x).Bar on the same variable is not reported again.
        if (TargetNodes.Any(x => SyntaxNodeUtils.AreNodesTheSameVariable(model, x.SkipParenthesizeCastAndAs(), expression.SkipParenthesizeCastAndAs(), SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways, null, null, true)))
            return;

        if (NullDerefRuleBase.CheckConnectedVariablesException(expressionVV, expression))
            return;

        // The expression is recorded before the message is built, so a repeat visit of this
        // expression is suppressed by the check above.
        TargetNodes.Add(expression);

        var maxName = GetMaxName(defaultNullAnnotation.Site, maxLetters: MaxLettersForSite);
        string message;
        var extendedMessage = string.Empty;
        var level = Level;
        // Three message forms exist. When the origin is the expression itself, the warning level
        // is raised. An invocation gets a message naming both the method and the origin. Any other
        // expression gets the plain message plus a verbose text naming both.
        if (ReferenceEquals(defaultNullAnnotation.Site, expression))
        {
            //Directly variable that is default null
            SyntaxNodeUtils.IncreaseWarningLevel(ref level);

            message = string.Format(AnalyzerResources.V3146Message, maxName);
        }
        else if (expression is InvocationExpressionSyntax)
        {
            // You want to show that method CreateSite may return null
            message = string.Format(AnalyzerResources.V3146MessageMethodAtSite, GetMaxName(expression, MaxLettersForSite), maxName);
        }
        else
        {
            message = string.Format(AnalyzerResources.V3146Message, maxName);
            extendedMessage = string.Format(AnalyzerResources.V3146MessageVerbose, GetMaxName(expression, MaxLettersForSite), maxName);
        }

        // Both the dereferenced expression and the origin site are passed as positions of one
        // report.
        results.AppendError(currentRuleInfo: this,
            positions: AnalysisResults.GetPositionsOfNodes(expression, defaultNullAnnotation.Site),
            message,
            extendedMessage,
            level,
            default,
            "",
            securityTags: new[] { "SEC-NULL" });
    }

    public void VisitAssignmentExpression(SemanticModelAdapter model, VisitInfo visitInfo, AssignmentExpressionSyntax node, AnalysisResults results)
    {
        var symbol = model.GetSymbol(node.Left);
        // Only property targets are checked. Properties known only from metadata have no declaring
        // syntax and are skipped.
        if (symbol != null && symbol.Kind == SymbolKind.Property)
        {
            if (symbol.DeclaringSyntaxReferences.Length > 0)
            {
                // The right-hand side becomes the single argument, and isProp switches
                // CheckArgument to the property message.
                ApplyRuleInterprocedural(model, visitInfo, node.Left, new List<ExpressionSyntax> { node.Right }, isProp: true);
            }
        }
    }

    public void VisitElementAccessExpression(SemanticModelAdapter model, VisitInfo visitInfo, ElementAccessExpressionSyntax node, AnalysisResults results)
    {
        ApplyRule3146(model, visitInfo, node.Expression, results);
    }

    public void VisitInvocationExpression(SemanticModelAdapter model, VisitInfo visitInfo, InvocationExpressionSyntax node, AnalysisResults results)
    {
        if (node.ArgumentList == null)
            return;

        ApplyRuleInterprocedural(model, visitInfo, node, node.ArgumentList.Arguments.Select(arg => arg.Expression).ToList());
    }

    public void VisitObjectCreationExpression(SemanticModelAdapter model, VisitInfo visitInfo, ObjectCreationExpressionSyntax node, AnalysisResults results)
    {
        // An object creation written as new C { X = 1 } has no argument list and is skipped here.
        if (node.ArgumentList == null)
            return;

        ApplyRuleInterprocedural(model, visitInfo, node, node.ArgumentList.Arguments.Select(arg => arg.Expression).ToList());
    }

    private void ApplyRuleInterprocedural(SemanticModelAdapter model, VisitInfo visitInfo, ExpressionSyntax node, List<ExpressionSyntax> arguments, bool isProp = false)
    {
        // Returning early for empty argument lists avoids building a container that would never be
        // used.
        if (arguments.Count == 0)
            return;

        if (node.IsInsideUnitTestMarked(model))
            return;

        // The container is built once for the call site and shared by the check of every argument.
        var container = VirtualValuesFinder
                        .Create(model, visitInfo, node)
                        .GetVirtualValuesContainer(node);

        for (int i = 0; i < arguments.Count; i++)
        {
            // Positions are 1-based, so the third argument gets 3 and later prints as an ordinal.
            // A property assignment passes -1 instead.
            CheckArgument(model, visitInfo, arguments[i], node, container, isProp ? -1 : i + 1);
        }
    }

    private void CheckArgument(SemanticModelAdapter model, VisitInfo visitInfo, ExpressionSyntax argument, ExpressionSyntax invocation, VirtualValuesContainer container, int argNum)
    {
        // Only the first reference value among the argument's annotated values is used. When there
        // is none, vv is null and the next check returns.
        var vv = VirtualValuesUtils
                 .GetAnnotatedValuesFromArgument(model, container, invocation,
                                                 argument, visitInfo.ParentContainer.Walker.TimeoutAndGlobalCancellationToken)
                 .OfType<ReferenceVirtualValue>()
                 .FirstOrDefault();

        var defaultNullAnnotation = vv?.FindAnnotation(OriginType.DefaultNullValue);
        if (defaultNullAnnotation is null)
            return;

        // A dereference event tied to this argument must exist, and the value seen at that
        // dereference must itself still carry the default-null origin.
        var dereferenceAnnotation = vv?.FindAnnotation(UtilizationEventType.Dereference, argument);
        if (dereferenceAnnotation is null)
            return;

        var dereferenceValue = dereferenceAnnotation.ValueAtSite;
        if (dereferenceValue is null || !dereferenceValue.ContainsAnnotation(OriginType.DefaultNullValue))
            return;

        if (dereferenceValue is ReferenceVirtualValue dereferenceReferenceValue && dereferenceReferenceValue.IsNullSuppressedValue(considerPotentialNullOnly: false))
            // [NotNull]
            return;

        // Foo(null) is skipped because the argument itself evaluates to null, but
        // Foo(GetDefault()) is still checked because it contains an invocation.
        bool valueIsReturnedNull = VirtualValuesUtils.GetReferenceVirtualValue(model, container, argument, true, default(CancellationToken), true, true).ValueNullState == NullState.Null;
        if (valueIsReturnedNull)
        {
            // We don't want to warn, if we pass null expression
            bool isPassCall = argument.DescendantNodesAndSelf().Any(x => x is InvocationExpressionSyntax);
            if (!isPassCall)
                return;
        }

        if (NullDerefRuleBase.CheckConnectedVariablesException(vv, argument))
            return;

        // Only arguments of reference type are reported. Unlike ApplyRule3146, this path adds to
        // TargetNodes without first checking it.
        if (model.GetTypeSymbol(argument)?.IsReferenceType is true)
        {
            TargetNodes.Add(argument);

            var siteName = GetMaxName(defaultNullAnnotation.Site);
            string message, extended;
            if (argNum < 0)
            {
                message = string.Format(AnalyzerResources.V3146MessageProp, siteName);
                extended = string.Format(AnalyzerResources.V3146MessagePropVerbose, invocation.GetNormalizedText(), siteName);
            }
            else
            {
                // argNum is at least 1 in this branch, so the cast to ulong keeps its value.
                var argNumText = EnvironmentUtils.GetOrdinal((ulong)argNum);
                message = string.Format(AnalyzerResources.V3146MessageMethod, argNumText, siteName);
                extended = string.Format(AnalyzerResources.V3146MessageMethodVerbose, argNumText, argument.GetNormalizedText(), siteName);
            }

            // Three positions are reported: the argument, the place where it is dereferenced, and
            // the origin. The level is passed as default here rather than taken from Level.
            visitInfo.Results.AppendError(currentRuleInfo: this,
                positions: AnalysisResults.GetPositionsOfNodes(argument, dereferenceAnnotation.Site, defaultNullAnnotation.Site),
                message,
                extended,
                default,
                default,
                "",
                securityTags: new[] { "SEC-NULL" });
        }
    }

    private string GetMaxName(SyntaxNode node, int maxLetters = MaxLettersForSite)
    {
        // Text shorter than maxLetters is returned unchanged. Otherwise a member access is reduced
        // to its rightmost name, and an invocation to its callee. For example,
        // someObject.Configuration.GetDefaultProvider() becomes GetDefaultProvider. The result can
        // still be long when a single identifier exceeds the limit.
        var text = node.SkipParenthesizeCastAndAs().GetNormalizedText();
        if (text.Length < maxLetters)
            return text;

        if (node is MemberAccessExpressionSyntax def)
        {
            return GetMaxName(def.Name, maxLetters);
        }
        else if (node is InvocationExpressionSyntax inv)
        {
            return GetMaxName(inv.Expression, maxLetters);
        }

        return text;
    }
}
