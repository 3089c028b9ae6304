/*
 * Exposes the static syntax and virtual-value helpers as instance methods of the model adapter.
 * Each member is a single expression that passes this adapter as the first argument and hands
 * every other argument, out parameter and result through unchanged. VirtualValuesUtils is behind
 * value evaluation, body lookup and one comparison overload. SyntaxNodeUtils is behind member
 * lookup and node comparison, and TypeUtils is behind the property check. No state is kept in this
 * part of the class.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Threading;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Core.VirtualValues;
using static BelraVex.ObmeRix.Analyzer.Core.Utils.SyntaxNodeUtils;

namespace BelraVex.ObmeRix.Analyzer.Core
{
    /// <summary>
    /// The helpers that take the model first, as the rules call them: on the model.
    /// </summary>
    public partial class SemanticModelAdapter
    {
        /// <summary>
        /// Forwards the four arguments as they are; without the flag, the helper's own overload
        /// decides how inter-procedural caches are treated.
        /// </summary>
        public IEnumerable<IVirtualValue> GetAnnotatedValuesFromArgument(VirtualValuesContainer container, ExpressionSyntax invocationExpression, ExpressionSyntax argumentNode, CancellationToken token)
            => BelraVex.ObmeRix.Core.VirtualValues.VirtualValuesUtils.GetAnnotatedValuesFromArgument(this, container, invocationExpression, argumentNode, token);

        /// <summary>
        /// Same as the four-argument form, but ignoreInterprocCachesForTaintArgs is passed through
        /// exactly as the caller gives it.
        /// </summary>
        public IEnumerable<IVirtualValue> GetAnnotatedValuesFromArgument(VirtualValuesContainer container, ExpressionSyntax invocationExpression, ExpressionSyntax argumentNode, CancellationToken token, bool ignoreInterprocCachesForTaintArgs)
            => BelraVex.ObmeRix.Core.VirtualValues.VirtualValuesUtils.GetAnnotatedValuesFromArgument(this, container, invocationExpression, argumentNode, token, ignoreInterprocCachesForTaintArgs);

        /// <summary>
        /// By default all members are asked for and descendIntoChildren is left null; both values
        /// go on to the helper as they are.
        /// </summary>
        public ImmutableArray<ExpressionSyntax> GetMemberNodes(SyntaxNode node, FindMemberOptions findMemberOptions = FindMemberOptions.AllMembers, Func<SyntaxNode, bool>? descendIntoChildren = null)
            => BelraVex.ObmeRix.Analyzer.Core.Utils.SyntaxNodeUtils.GetMemberNodes(this, node, findMemberOptions, descendIntoChildren);

        /// <summary>
        /// In the container form every switch defaults to true. A default token is forwarded as
        /// default and is not replaced by the adapter's own CancellationToken, unlike
        /// GetConstantValue.
        /// </summary>
        public IntegerVirtualValue GetIntegerVirtualValue(VirtualValuesContainer container, ExpressionSyntax expression, bool analyzeFullExpression = true, CancellationToken cancellationToken = default, bool descendOutOfInvocation = true, bool descendOutOfAssignment = true, bool skipCast = true)
            => BelraVex.ObmeRix.Core.VirtualValues.VirtualValuesUtils.GetIntegerVirtualValue(this, container, expression, analyzeFullExpression, cancellationToken, descendOutOfInvocation, descendOutOfAssignment, skipCast);

        /// <summary>
        /// The VisitInfoContainer form has no analyzeFullExpression or descendOutOfAssignment
        /// switch, so only descendOutOfInvocation and skipCast can be set.
        /// </summary>
        public IntegerVirtualValue GetIntegerVirtualValue(VisitInfoContainer visitInfoContainer, ExpressionSyntax expression, CancellationToken cancellationToken = default, bool descendOutOfInvocation = true, bool skipCast = true)
            => BelraVex.ObmeRix.Core.VirtualValues.VirtualValuesUtils.GetIntegerVirtualValue(this, visitInfoContainer, expression, cancellationToken, descendOutOfInvocation, skipCast);

        /// <summary>
        /// Unlike the VisitInfoContainer overloads below, this form is declared non-nullable;
        /// analyzeFullExpression and both descend switches default to true.
        /// </summary>
        public ReferenceVirtualValue GetReferenceVirtualValue(VirtualValuesContainer container, ExpressionSyntax expression, bool analyzeFullExpression = true, CancellationToken cancellationToken = default, bool descendOutOfInvocation = true, bool descendOutOfAssignment = true)
            => BelraVex.ObmeRix.Core.VirtualValues.VirtualValuesUtils.GetReferenceVirtualValue(this, container, expression, analyzeFullExpression, cancellationToken, descendOutOfInvocation, descendOutOfAssignment);

        /// <summary>
        /// The token here has no default, so a call with only a container and an expression binds
        /// to the next overload instead; passing a token selects this one.
        /// </summary>
        public ReferenceVirtualValue? GetReferenceVirtualValue(VisitInfoContainer visitInfoContainer, ExpressionSyntax expression, CancellationToken cancellationToken, bool descendOutOfInvocation = true)
            => BelraVex.ObmeRix.Core.VirtualValues.VirtualValuesUtils.GetReferenceVirtualValue(this, visitInfoContainer, expression, cancellationToken, descendOutOfInvocation);

        /// <summary>
        /// This form takes no token and hands none to the helper, so the helper alone decides which
        /// token bounds the work.
        /// </summary>
        public ReferenceVirtualValue? GetReferenceVirtualValue(VisitInfoContainer visitInfoContainer, ExpressionSyntax expression, bool descendOutOfInvocation = true)
            => BelraVex.ObmeRix.Core.VirtualValues.VirtualValuesUtils.GetReferenceVirtualValue(this, visitInfoContainer, expression, descendOutOfInvocation);

        /// <summary>
        /// This is the string counterpart of the container form of GetIntegerVirtualValue, without
        /// skipCast; a default token is again forwarded unchanged.
        /// </summary>
        public StringVirtualValue GetStringVirtualValue(VirtualValuesContainer container, ExpressionSyntax expression, bool analyzeFullExpression = true, CancellationToken cancellationToken = default, bool descendOutOfInvocation = true, bool descendOutOfAssignment = true)
            => BelraVex.ObmeRix.Core.VirtualValues.VirtualValuesUtils.GetStringVirtualValue(this, container, expression, analyzeFullExpression, cancellationToken, descendOutOfInvocation, descendOutOfAssignment);

        /// <summary>
        /// The VisitInfoContainer form has only the descendOutOfInvocation switch and a token that
        /// defaults to default.
        /// </summary>
        public StringVirtualValue GetStringVirtualValue(VisitInfoContainer visitInfoContainer, ExpressionSyntax expression, CancellationToken cancellationToken = default, bool descendOutOfInvocation = true)
            => BelraVex.ObmeRix.Core.VirtualValues.VirtualValuesUtils.GetStringVirtualValue(this, visitInfoContainer, expression, cancellationToken, descendOutOfInvocation);

        /// <summary>
        /// The helper writes the three out values, and the caller receives them as written,
        /// including when the returned body is null.
        /// </summary>
        public SyntaxNode? GetBodyForExpression(SyntaxNode expression, bool isPropertySetter, out List<SyntaxNode>? parameters, out SyntaxTokenList declarationModifiers, out ConstructorInitializerSyntax? constructorInitializer)
            => BelraVex.ObmeRix.Core.VirtualValues.VirtualValuesUtils.GetBodyForExpression(this, expression, isPropertySetter, out parameters, out declarationModifiers, out constructorInitializer);

        /// <summary>
        /// Nodes are compared by value unless another option is passed.
        /// </summary>
        public bool AreInvocationElementsEqual(InvocationExpressionSyntax val1, InvocationExpressionSyntax val2, NodesComparrisonOptions options = NodesComparrisonOptions.CompareByValueAlways)
            => BelraVex.ObmeRix.Analyzer.Core.Utils.SyntaxNodeUtils.AreInvocationElementsEqual(this, val1, val2, options);

        /// <summary>
        /// Calls that do not ask for fastCalculation bind here; the options, both annotation maps
        /// and appendResultToCache are passed through.
        /// </summary>
        public bool AreNodesTheSameVariable(SyntaxNode? val1, SyntaxNode? val2, NodesComparrisonOptions options = NodesComparrisonOptions.CompareByValueAlways, Dictionary<SyntaxNode, NodeComparisonAnnotation>? val1Annotations = null, Dictionary<SyntaxNode, NodeComparisonAnnotation>? val2Annotations = null, bool appendResultToCache = true)
            => BelraVex.ObmeRix.Analyzer.Core.Utils.SyntaxNodeUtils.AreNodesTheSameVariable(this, val1, val2, options, val1Annotations, val2Annotations, appendResultToCache);

        /// <summary>
        /// Adding an out bool argument selects this overload, which also reports fastCalculation
        /// from the helper. The options type is the same nested SyntaxNodeUtils type as above, here
        /// written in full.
        /// </summary>
        public bool AreNodesTheSameVariable(SyntaxNode? val1, SyntaxNode? val2, out bool fastCalculation, SyntaxNodeUtils.NodesComparrisonOptions options = SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways, Dictionary<SyntaxNode, SyntaxNodeUtils.NodeComparisonAnnotation>? val1Annotations = null, Dictionary<SyntaxNode, SyntaxNodeUtils.NodeComparisonAnnotation>? val2Annotations = null, bool appendResultToCache = true)
            => BelraVex.ObmeRix.Analyzer.Core.Utils.SyntaxNodeUtils.AreNodesTheSameVariable(this, val1, val2, out fastCalculation, options, val1Annotations, val2Annotations, appendResultToCache);

        /// <summary>
        /// C# prefers this overload when a call has exactly two expressions and no options, because
        /// the other would need a default filled in. So a plain CompareExpressions(a, b) goes to
        /// VirtualValuesUtils, not to SyntaxNodeUtils.
        /// </summary>
        public bool CompareExpressions(ExpressionSyntax expression1, ExpressionSyntax expression2)
            => BelraVex.ObmeRix.Core.VirtualValues.VirtualValuesUtils.CompareExpressions(this, expression1, expression2);

        /// <summary>
        /// This overload is reached only when options is passed. A call with two nullable
        /// expressions and no options still binds to the overload above, with a nullable warning.
        /// </summary>
        public bool CompareExpressions(ExpressionSyntax? expression1, ExpressionSyntax? expression2, NodesComparrisonOptions options = NodesComparrisonOptions.CompareByValueAlways)
            => BelraVex.ObmeRix.Analyzer.Core.Utils.SyntaxNodeUtils.CompareExpressions(this, expression1, expression2, options);

        /// <summary>
        /// The three-valued result is returned as the helper gives it.
        /// </summary>
        public bool? IsImmutableStateMethod(InvocationExpressionSyntax invocationExpression)
            => BelraVex.ObmeRix.Analyzer.Core.Utils.SyntaxNodeUtils.IsImmutableStateMethod(this, invocationExpression);

        /// <summary>
        /// Whether reading the property always gives the same value until it is written (a getter
        /// that returns another property does not count).
        /// </summary>
        public bool? IsTrivialProperty(IPropertySymbol property)
            => BelraVex.ObmeRix.Analyzer.Core.Utils.TypeUtils.IsTrivialProperty(this, property, false);
    }
}
