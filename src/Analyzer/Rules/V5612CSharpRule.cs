/*
 * Reports code that selects deprecated SSL or TLS protocol versions, checking method and
 * constructor arguments and property assignments. Each visit first looks for an annotation on the
 * called member or assigned property. Annotated parameters or properties are checked directly by
 * reading the integer value of the expression. Calls without annotations take the interprocedural
 * path, which asks the virtual-value engine whether an argument later reaches a site where it is
 * used as a TLS protocol. Both paths turn the integer into protocol names by testing the bit masks
 * in one shared table, and append an error listing the names found.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Annotations;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.Core.VirtualValues;
using EvbenorReportsLibrary.AnalyzerReport.Enums;

namespace BelraVex.ObmeRix.Analyzer.Rules;

/// <summary>
/// Implements three visitor hooks; apart from the read-only mask table the class keeps no state
/// between visits.
/// </summary>
public class V5612CSharpRule : ISingleErrorCodeRule, IVisitInvocationExpressionRule, IVisitObjectCreationExpressionRule,
    IVisitAssignmentExpressionRule
{
    public string ErrorCode => "V5612";

    public uint Level => 2;

    public uint CWEId => 326;

    public AnalyzerType AnalyzerType => AnalyzerType.CSharp;

    public void VisitInvocationExpression(SemanticModelAdapter model, VisitInfo visitInfo,
        InvocationExpressionSyntax node, AnalysisResults results)
    {
        // A non-null annotation means only the arguments flagged as weak TLS targets are checked;
        // without one, every argument is traced interprocedurally.
        var methodAnnotation = model.GetMethodAnnotation(node);
        switch (methodAnnotation)
        {
            case not null:
                ApplyRuleLibMethodInvocation(node, methodAnnotation.Arguments, model, visitInfo, results);
                break;
            default:
                ApplyRuleInterprocedural(node, model, visitInfo, results);
                break;
        }
    }

    public void VisitObjectCreationExpression(SemanticModelAdapter model, VisitInfo visitInfo,
        ObjectCreationExpressionSyntax node, AnalysisResults results)
    {
        // Constructors follow the same split as method calls, using the annotation of the object
        // creation.
        var objectCreationAnnotation = model.GetObjectCreationAnnotation(node);
        switch (objectCreationAnnotation)
        {
            case not null:
                ApplyRuleLibMethodInvocation(node,
                    objectCreationAnnotation.Arguments, model, visitInfo, results);
                break;
            default:
                ApplyRuleInterprocedural(node, model, visitInfo, results);
                break;
        }
    }

    public void VisitAssignmentExpression(SemanticModelAdapter model, VisitInfo visitInfo,
        AssignmentExpressionSyntax node, AnalysisResults results)
    {
        // Only plain '=' is checked; compound forms such as '|=' are ignored.
        if (!node.IsKind(SyntaxKind.SimpleAssignmentExpression))
        {
            return;
        }

        // Assignments whose left side does not resolve to a property, such as fields or locals,
        // are skipped.
        if (model.TryGetSymbol<IPropertySymbol>(node.Left, out var symbol))
        {
            var propertyAnnotation = model.GetPropertyAnnotation(symbol);
            // An annotated property has its right-hand side checked at once; an unannotated
            // property with source declarations is analysed interprocedurally; an unannotated
            // property from metadata is ignored.
            if (propertyAnnotation is { WeakTLSTarget: true })
            {
                AppendErrorIfValueIsDeprecated((ExpressionSyntax)node.Right, model, visitInfo, results);
            }
            else if (symbol.DeclaringSyntaxReferences.Length > 0)
            {
                ApplyRuleInterprocedural(node, model, visitInfo, results);
            }
        }
    }

    /// <summary>
    /// Traces each argument of a call, or the right side of a property assignment, to the place
    /// where it is used as a TLS protocol. It reports deprecated versions found there, attaching
    /// both the argument and that use site to the error.
    /// </summary>
    private void ApplyRuleInterprocedural(ExpressionSyntax invocation, SemanticModelAdapter model,
        VisitInfo visitInfo, AnalysisResults results)
    {
        var invocationArgs = GetInvocationArgs(invocation, model);
        // With no arguments nothing can carry a protocol value, so the virtual-value search is not
        // started.
        if (invocationArgs.Count == 0)
        {
            return;
        }

        var parentContainer = visitInfo.ParentContainer;
        // One container is built for the whole expression and reused for every argument; the
        // search honours the walker's timeout and cancellation token.
        var virtualValueContainer = VirtualValuesFinder.Create(model, parentContainer, invocation,
            parentContainer.Walker.TimeoutAndGlobalCancellationToken
        ).GetVirtualValuesContainer(invocation);

        for (var i = 0; i < invocationArgs.Count; i++)
        {
            var arg = invocationArgs[i];
            // Only the first integer value of each argument is considered; values of other kinds
            // are filtered out.
            var virtualValue = VirtualValuesUtils.GetAnnotatedValuesFromArgument(
                model, virtualValueContainer, invocation, (ExpressionSyntax)arg,
                parentContainer.Walker.TimeoutAndGlobalCancellationToken).OfType<IntegerVirtualValue>().FirstOrDefault();
            // Arguments with no recorded use as a TLS protocol are skipped; the value tested is
            // the one recorded at that use site, not the argument expression as written.
            var annotation = virtualValue?.FindAnnotation(UtilizationEventType.UsedAsTLSProtocol);
            if (annotation?.ValueAtSite is IntegerVirtualValue val)
            {
                var protocols = FindDeprecatedProtocolsInValue(val);
                // Returning here ends the whole loop, so arguments after the first one whose value
                // has no deprecated bits are never examined.
                if (protocols.Count == 0)
                {
                    return;
                }

                var protocolsString = string.Join(", ", protocols);

                // A property assignment has a single argument, its right-hand side, so its message
                // carries no argument position.
                if (invocation is AssignmentExpressionSyntax)
                {
                    results.AppendError(this,
                        [(SyntaxNode)arg, annotation.Site],
                        string.Format(AnalyzerResources.V5612MessageInterproceduralProperty, protocolsString),
                        verboseMessage: string.Format(AnalyzerResources.V5612MessageInterproceduralPropertyVerbose,
                            ((SyntaxNode)arg).GetNormalizedText(),
                            protocolsString),
                        verbMsgFormatString: AnalyzerResources.V5612MessageInterproceduralPropertyVerbose,
                        securityTags: ["SEC-SECURITY"]);
                }
                else
                {
                    // The position is one-based; for a reduced extension call GetInvocationArgs
                    // put the receiver first, so the first explicit argument is reported as the
                    // second.
                    var index = SyntaxNodeUtils.GetIndexNumberAsString(i + 1);

                    results.AppendError(this,
                        [(SyntaxNode)arg, annotation.Site],
                        string.Format(AnalyzerResources.V5612MessageInterprocedural, index, protocolsString),
                        verboseMessage: string.Format(AnalyzerResources.V5612MessageInterproceduralVerbose,
                            index,
                            ((SyntaxNode)arg).GetNormalizedText(),
                            protocolsString),
                        verbMsgFormatString: AnalyzerResources.V5612MessageInterproceduralVerbose,
                        securityTags: ["SEC-SECURITY"]);
                }
            }
        }
    }

    /// <summary>
    /// Checks only the arguments whose annotation is flagged as a weak TLS target, matching
    /// annotation positions to the argument positions produced by GetInvocationArgs.
    /// </summary>
    private void ApplyRuleLibMethodInvocation(ExpressionSyntax invocationNode,
        List<CSharpMethodArgumentAnnotation?>? argsAnnotations, SemanticModelAdapter model,
        VisitInfo visitInfo, AnalysisResults results)
    {
        if (argsAnnotations is null)
        {
            return;
        }

        var invocationArgs = GetInvocationArgs(invocationNode, model);

        // Maps each flagged annotation to its position and drops the unflagged ones; for example,
        // flags [false, true, true] give positions 1 and 2.
        foreach (var index in argsAnnotations
                     .Select((argAnnotation, index) => argAnnotation.WeakTLSTarget ? index : (int?)null)
                     .Where(index => index.HasValue).Select(index => index!.Value))
        {
            // Positions come out in ascending order, so once one passes the end of the argument
            // list every later one does too, and the method stops.
            if (index >= invocationArgs.Count)
            {
                return;
            }

            var argumentExpression = invocationArgs[index];
            AppendErrorIfValueIsDeprecated(argumentExpression, model, visitInfo, results);
        }
    }

    /// <summary>
    /// Maps bit masks to protocol names; a value may combine several flags, so each entry is tested
    /// with a bitwise AND instead of being looked up by key.
    /// </summary>
    private readonly Dictionary<int, string> _deprecatedValues = new()
    {
        { 0x0000_000c, "SSL 2.0" },
        { 0x0000_0030, "SSL 3.0" },
        { 0x0000_00C0, "TLS 1.0" },
        { 0x0000_0300, "TLS 1.1" }
    };

    /// <summary>
    /// Returns the name of every table entry whose mask shares a bit with the value; for example,
    /// an exact value of 0x00F0 overlaps the SSL 3.0 and TLS 1.0 masks and yields both names, while
    /// 0x0C00 yields none.
    /// </summary>
    private IReadOnlyList<string> FindDeprecatedProtocolsInValue(IntegerVirtualValue value)
    {
        // A value that is not one known number gives an empty list, so no error is reported for
        // it.
        if (!value.IsSingleValue)
        {
            return [];
        }

        var lower = value.GetMinBound();
        // The bound is checked against the int range before the narrowing cast, so an out-of-range
        // value is never truncated into false flag bits.
        if (lower < int.MinValue || lower > int.MaxValue)
        {
            return [];
        }

        var bits = (int)lower;

        var protocols = new List<string>();

        foreach (var kv in _deprecatedValues)
        {
            if ((bits & kv.Key) != 0)
            {
                protocols.Add(kv.Value);
            }
        }

        return protocols;
    }

    /// <summary>
    /// Serves annotated parameters and properties: it evaluates the expression within the current
    /// parent container and reports on that expression alone, with no separate use site.
    /// </summary>
    private void AppendErrorIfValueIsDeprecated(ExpressionSyntax exprToCheck, SemanticModelAdapter model,
        VisitInfo visitInfo, AnalysisResults results)
    {
        var value = VirtualValuesUtils.GetIntegerVirtualValue(model, visitInfo.ParentContainer, exprToCheck);
        var protocols = FindDeprecatedProtocolsInValue(value);
        if (protocols.Count > 0)
        {
            var protocolsString = string.Join(", ", protocols);
            results.AppendError(this, exprToCheck, string.Format(AnalyzerResources.V5612Message, protocolsString),
                securityTags: ["SEC-SECURITY"]);
        }
    }

    /// <summary>
    /// This method extracts argument expressions from 3 node types:
    /// 1) Node of type AssignmentExpressionSyntax corresponds to the case of setting the ServicePointManager.SecurityProtocol property;
    /// 2) Node of type InvocationExpressionSyntax contains the call of the static or extension method;
    /// 3) Node of ObjectCreationExpressionSyntax is the Type instance creation expression.
    /// </summary>
    private static List<ExpressionSyntax> GetInvocationArgs(ExpressionSyntax invocationNode, SemanticModelAdapter model)
    {
        var invocationArgs = new List<ExpressionSyntax>();

        if (invocationNode is AssignmentExpressionSyntax syntax)
        {
            // Only property targets yield their right-hand side; any other assignment falls
            // through, matches neither branch below and returns an empty list.
            if (model.GetSymbol(syntax.Left) is IPropertySymbol)
            {
                invocationArgs.Add(syntax.Right);
                return invocationArgs;
            }
        }

        ArgumentListSyntax? argsList = null;

        if (invocationNode is InvocationExpressionSyntax invocation)
        {
            argsList = invocation.ArgumentList;
            // For a call such as x.Ext(a) on a reduced extension method the list becomes [x, a],
            // which lines up with the parameters of the static declaration.
            if (invocation.Expression is MemberAccessExpressionSyntax memberAccess
                && model.GetSymbol(invocationNode) is IMethodSymbol { MethodKind: MethodKind.ReducedExtension })
            {
                var expr = memberAccess.Expression; // extension method receiver goes first
                invocationArgs.Add(expr);
            }
        }
        else if (invocationNode is ObjectCreationExpressionSyntax objectCreation)
        {
            argsList = objectCreation.ArgumentList;
        }

        // For any other node type argsList stays null, which gives an empty list.
        var args = argsList?.Arguments.Select(arg => arg.Expression);
        if (args != null)
        {
            invocationArgs.AddRange(args);
        }

        return invocationArgs;
    }
}
