/*
 * Turns expressions into virtual variables that carry value estimates for this evaluator.
 * GetVirtualVariables reads values from Container and builds a variable for each type kind the
 * expression matches. When asked, it narrows the value through enclosing && and || expressions
 * whose left operand already has Results, IntermediateValues or ThrowVariables, with FindValue
 * choosing the value and the deciding binary. A variable taken from such a binary is appended to
 * IntermediateValues under it, so later operands in the same chain can reuse it. CheckStopNode
 * fills StopNodeVariables when a visited expression contains StopNode, and the visitor overrides
 * store Results for literals, default, sizeof, this and typeof.
 */
using System.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using JetBrains.Annotations;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core.Annotations;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Core.Utils;

namespace BelraVex.ObmeRix.Core.VirtualValues
{
    public partial class VirtualValuesEvaluator
    {
        /// <summary>
        /// Records, in StopNodeVariables, the variables known on the path to StopNode when node
        /// contains it. checkInResults is passed on to GetVirtualVariables, so cached Results are
        /// reused for the stop node instead of being recomputed.
        /// </summary>
        private void CheckStopNode([NotNull] ExpressionSyntax node, bool checkInResults = false)
        {
            // With no stop node set, there is nothing to record and the walk over descendants is
            // skipped.
            if (StopNode == null)
            {
                return;
            }

            // Only a descendant that is StopNode itself does any work. Every path that finds it
            // returns or breaks, so at most one match is handled per call.
            foreach (var descendantNode in node.DescendantNodesAndSelf())
            {
                if (descendantNode != StopNode)
                {
                    continue;
                }

                SyntaxNode parent;
                // Walks from node up to Root, visiting each ancestor together with its parent.
                for (parent = node; parent != Root; parent = parent.Parent)
                {
                    // Only an ancestor that is the right operand of a binary expression matters,
                    // because that operand is reached only after the left one has been evaluated.
                    if (!(parent.Parent is BinaryExpressionSyntax binary))
                    {
                        continue;
                    }

                    if (binary.Right != parent)
                    {
                        continue;
                    }

                    // An entry already stored for this binary ends the upward walk, so Add below
                    // never sees the same binary twice.
                    if (StopNodeVariables.ContainsKey(binary))
                    {
                        break;
                    }

                    // A binary that is neither && nor ||, such as a + b, keeps this empty
                    // container and contributes an empty variable list.
                    var container = new VirtualValuesContainer();
                    if (binary.Kind() == SyntaxKind.LogicalAndExpression)
                    {
                        // For &&, the right side runs only when the left side is true, so the left
                        // operand is evaluated by a separate evaluator over Container.Clone()
                        // without default values, and Item1, the first container of the pair, is
                        // kept.
                        var c = Container.Clone()
                                         .GetContainerWithoutDefaultValues();

                        container = new VirtualValuesEvaluator(Model, binary.Left, c, _cancellationToken)
                                   .GetTrueAndFalseContainersInternal(false, false, true, true, false, true)
                                   .Item1;
                    }

                    // For ||, the right side runs only when the left side is false, so the second
                    // container of the pair (Item2) is kept instead.
                    if (binary.Kind() == SyntaxKind.LogicalOrExpression)
                    {
                        var c = Container.Clone()
                                         .GetContainerWithoutDefaultValues();

                        container = new VirtualValuesEvaluator(
                            Model,
                            binary.Left,
                            c,
                            _cancellationToken
                        ).GetTrueAndFalseContainersInternal(
                            false,
                            false,
                            true,
                            false,
                            true,
                            true
                        ).Item2;
                    }

                    // Variables that binary.Right itself changes are reset in the container before
                    // its variables are stored, so stale values are not carried into the right
                    // operand.
                    VirtualValuesUtils.ResetChangedVariables(Model, binary.Right, container, true, true);
                    StopNodeVariables.Add(binary, container.AllVariables.ToList());
                }

                // Once any stored entry holds variables, the loop ends here and the stop node's
                // own variables are not gathered.
                var hasValue = StopNodeVariables.Values.Any(value => value.Any());
                if (hasValue) { break; }

                // The list for StopNode is created on first use and extended afterwards, so
                // variables from repeated calls add up in one list.
                List<IVirtualVariable>? variables = null;
                if (!StopNodeVariables.ContainsKey(StopNode))
                {
                    variables = new List<IVirtualVariable>();
                    StopNodeVariables.Add(StopNode, variables);
                }
                else
                {
                    variables = StopNodeVariables[StopNode];
                }

                // For a?.b, the receiver a and the WhenNotNull part are evaluated separately and
                // both are added to the stop node's list.
                if (StopNode is ConditionalAccessExpressionSyntax access)
                {
                    var exprVars = GetVirtualVariables(access.Expression, false, true, checkInResults);

                    variables.AddRange(exprVars);

                    // This flag becomes the checkResults argument for WhenNotNull, so it decides
                    // whether that part is read from Results first.
                    var anyNotnull = exprVars.Any(variable =>
                        variable is ReferenceVirtualValue { IsNull: not false }
                    );

                    variables
                       .AddRange(GetVirtualVariables(access.WhenNotNull, false, true, anyNotnull));

                    return;
                }

                // A created object is held by no variable of the container: its value (with the
                // marks its creation gave it) is only in the results.
                variables.AddRange(GetVirtualVariables(StopNode, false, true, checkInResults || StopNode is BaseObjectCreationExpressionSyntax));
                return;
            }
        }

        /// <summary>
        /// Convenience overload for callers that do not need to know whether the value came from an
        /// enclosing logical expression.
        /// </summary>
        private List<IVirtualVariable> GetVirtualVariables(
            ExpressionSyntax expression,
            bool useNegation = true,
            bool calculateFromParentExpression = false,
            bool checkResults = false
        )
        {
            return GetVirtualVariables(
                expression,
                out _,
                useNegation,
                calculateFromParentExpression,
                checkResults
            );
        }

        /// <summary>
        /// Builds the variables for one expression. isCalculatedFromParent is set when the value
        /// was taken from an enclosing &amp;&amp; or || rather than from Container. useNegation
        /// lets a boolean value be flipped when the expression sits under a negation.
        /// </summary>
        private List<IVirtualVariable> GetVirtualVariables(
            ExpressionSyntax expression,
            out bool isCalculatedFromParent,
            bool useNegation = true,
            bool calculateFromParentExpression = false,
            bool checkResults = false
        )
        {
            isCalculatedFromParent = false;

            // With checkResults, a cached entry short-circuits everything. The stored list itself
            // is returned, so changes a caller makes to it appear in Results.
            if (checkResults && Results.ContainsKey(expression))
            {
                return Results[expression];
            }

            var variables = new List<IVirtualVariable>(1);
            var type = Model.GetTypeSymbol(expression);
            var specialType = TypeUtils.GetSpecialType(type);
            // These are the plain values from Container. FindValue falls back to them when no
            // enclosing logical expression supplies a better one.
            var values = VirtualValuesUtils.GetVirtualValues(
                Model,
                Container,
                expression,
                type,
                false,
                _cancellationToken,
                true,
                true
            );

            List<(List<IVirtualVariable> Variables, BinaryExpressionSyntax Expression)>?
                parentExpressionVariables = null;
            List<(List<IVirtualVariable> Variables, BinaryExpressionSyntax Expression)>?
                intermediateNodeVars = null;

            // Gathers, from the nearest ancestor outward, every && or || whose right operand
            // contains the expression. These are the binaries whose left side was already
            // evaluated before the expression runs.
            if (calculateFromParentExpression)
            {
                foreach (var ancestor in expression.AncestorsAndSelf())
                {
                    if (!ancestor.IsKind(SyntaxKind.LogicalAndExpression) &&
                        !ancestor.IsKind(SyntaxKind.LogicalOrExpression))
                    {
                        continue;
                    }

                    // The expression itself is skipped, so a logical expression never narrows
                    // itself.
                    if (!(ancestor is BinaryExpressionSyntax binary) || binary == expression)
                    {
                        continue;
                    }

                    if (!(binary.Right?.Contains(expression) ?? false))
                    {
                        continue;
                    }

                    // Cached results of the left operand become candidate values, paired with the
                    // binary so FindValue can tell && from ||.
                    if (Results.ContainsKey(binary.Left))
                    {
                        parentExpressionVariables ??=
                            new List<(List<IVirtualVariable>, BinaryExpressionSyntax)>();

                        parentExpressionVariables.Add((Results[binary.Left], binary));
                    }

                    // An empty entry is created for every candidate binary. This guarantees that
                    // IntermediateValues[parent] exists when a variable is appended to it below.
                    if (!IntermediateValues.ContainsKey(binary))
                    {
                        IntermediateValues.Add(binary, new List<IVirtualVariable>());
                    }

                    // Variables already appended for the left operand, when it is itself a logical
                    // expression, are offered first by FindValue.
                    if (IntermediateValues.ContainsKey(binary.Left))
                    {
                        intermediateNodeVars ??=
                            new List<(List<IVirtualVariable>, BinaryExpressionSyntax)>();

                        intermediateNodeVars.Add((IntermediateValues[binary.Left], binary));
                    }

                    if (ThrowVariables.ContainsKey(binary.Left))
                    {
                        parentExpressionVariables ??=
                            new List<(List<IVirtualVariable>, BinaryExpressionSyntax)>();

                        // From the variables recorded for a throw in the left operand, only those
                        // naming the same variable as the expression are kept, compared by value.
                        // No match still adds an empty list for this binary.
                        var throwVariables = EnumerableExtensions.WhereOrNull(
                                                 ThrowVariables[binary.Left],
                                                 variable => SyntaxNodeUtils.AreNodesTheSameVariable(
                                                     Model,
                                                     variable.GetNode(),
                                                     expression,
                                                     SyntaxNodeUtils.NodesComparrisonOptions
                                                                    .CompareByValueAlways,
                                                     null,
                                                     null,
                                                     true
                                                 )
                                             )
                                             ?? new List<IVirtualVariable>();

                        parentExpressionVariables.Add((throwVariables, binary));
                    }
                }
            }

            // The type checks below are separate ifs, so an expression whose type passes more than
            // one of them gets a variable from each.
            if (specialType == SpecialType.System_Boolean)
            {
                // The negation is applied only when both useNegation and IsNegated hold; with
                // useNegation false the value is kept as found.
                var isNegated = IsNegated(expression);
                var value = FindValue<BooleanVariable, BooleanVirtualValue>(
                    intermediateNodeVars,
                    parentExpressionVariables,
                    values,
                    expression,
                    calculateFromParentExpression,
                    out var parent
                );

                var variable = new BooleanVariable(
                    expression,
                    VirtualValuesUtils.GetOwner(expression),
                    useNegation & isNegated ? !value : value
                );

                // A value taken from an enclosing binary is also appended under that binary, so a
                // later operand in the same chain finds it through intermediateNodeVars.
                if (parent != null)
                {
                    isCalculatedFromParent = true;
                    IntermediateValues[parent].Add(variable);
                }

                variables.Add(variable);
            }

            if (TypeUtils.IsIntegerType(specialType))
            {
                var value = FindValue<IntegerVariable, IntegerVirtualValue>(
                    intermediateNodeVars,
                    parentExpressionVariables,
                    values,
                    expression,
                    calculateFromParentExpression,
                    out var parent
                );

                // A property annotation with a minimum or maximum narrows the integer value to
                // that range.
                var annotation = Model.GetPropertyAnnotation(
                    Model.GetSymbol(expression) as IPropertySymbol
                );
                var minValue = annotation?.MinValue;
                var maxValue = annotation?.MaxValue;

                if (minValue != null || maxValue != null)
                {
                    // The range is built as an Int64 value. A missing bound falls back to the
                    // range's own GetMinBound or GetMaxBound, and the second item of each
                    // annotation bound is passed as that bound's flag.
                    var range = new IntegerVirtualValue(SpecialType.System_Int64);
                    range.SetRange(
                        minValue != null ? new BigInteger(minValue.Item1) : range.GetMinBound(),
                        maxValue != null ? new BigInteger(maxValue.Item1) : range.GetMaxBound(),
                        minValue != null && minValue.Item2,
                        maxValue != null && maxValue.Item2
                    );
                    // The found value becomes its intersection with the annotated range; for
                    // example, a value with no known limits and an annotation with only a minimum
                    // of 0 keeps only the part from 0 upward.
                    value.CopyFrom(value & range);
                }

                var variable = new IntegerVariable(
                    expression,
                    VirtualValuesUtils.GetOwner(expression),
                    value
                );

                if (parent != null)
                {
                    isCalculatedFromParent = true;
                    IntermediateValues[parent].Add(variable);
                }

                variables.Add(variable);
            }

            if (specialType == SpecialType.System_String)
            {
                var value = FindValue<StringVariable, StringVirtualValue>(
                    intermediateNodeVars,
                    parentExpressionVariables,
                    values,
                    expression,
                    calculateFromParentExpression,
                    out var parent
                );

                var variable = new StringVariable(
                    expression,
                    VirtualValuesUtils.GetOwner(expression),
                    value
                );

                if (parent != null)
                {
                    isCalculatedFromParent = true;
                    IntermediateValues[parent].Add(variable);
                }

                variables.Add(variable);
            }

            // A null literal, even when wrapped in parentheses, a cast or as, gets a reference
            // value built with true and no owner, and skips FindValue.
            if (expression.SkipParenthesizeCastAndAs().Kind() == SyntaxKind.NullLiteralExpression)
            {
                variables.Add(
                    new ReferenceVariable(
                        expression,
                        null,
                        new ReferenceVirtualValue(true)
                    )
                );
            }
            else if (TypeUtils.IsReferenceTypeOrNullable(type))
            {
                // Any other reference type or nullable value takes its value through FindValue
                // like the other kinds.
                var value = FindValue<ReferenceVariable, ReferenceVirtualValue>(
                    intermediateNodeVars,
                    parentExpressionVariables,
                    values,
                    expression,
                    calculateFromParentExpression,
                    out var parent
                );

                var variable = new ReferenceVariable(
                    expression,
                    VirtualValuesUtils.GetOwner(expression),
                    value
                );

                // A Unity object used inside a boolean expression is handled separately. In a
                // boolean context such an object tests true only when it exists and has not been
                // destroyed, so both null state and destroy state are set here.
                if (expression.IsInsideBoolExpression(out var boolExpression)
                    && boolExpression != null
                    && UnityUtils.IsUnityEngineObject(type, Model))
                {
                    // When not negated, the expression is taken as truthy: null is excluded and
                    // the object is marked as unknown or not destroyed.
                    if (!IsNegated(expression))
                    {
                        value = value.Clone(false);
                        value.ExcludeConstant(null, ContractType.Explicit, true);
                        value.SetUnityObjDestroyState(
                            UnityObjectDestroyState.UnknownOrNotDestroyed,
                            null,
                            UnityDestroyStateSourceType.Unknown
                        );
                    }
                    else
                    {
                        var destroyState = value.GetUnityObjDestroyState(
                            out var destroyNode,
                            out var sourceType
                        );

                        // When negated, a value that could be null or destroyed, or whose null
                        // state is unset, becomes potentially null. The contract, annotations and
                        // member values are carried over.
                        if (value.ValueNullState == default ||
                            value.ValueNullState == NullState.NotNull ||
                            destroyState == UnityObjectDestroyState.PotentialDestroyed ||
                            destroyState == UnityObjectDestroyState.Destroyed)
                        {
                            value = new ReferenceVirtualValue(
                                NullState.PotentialNull,
                                value.ContractExpression,
                                value.ContractType,
                                value.Annotations,
                                value.MemberValues
                            );

                            // A known destroyed state keeps its original node and source.
                            // Otherwise this expression is recorded as the place where the object
                            // may be destroyed.
                            if (destroyState == UnityObjectDestroyState.Destroyed)
                            {
                                value.SetUnityObjDestroyState(
                                    UnityObjectDestroyState.Destroyed,
                                    destroyNode,
                                    sourceType
                                );
                            }
                            else
                            {
                                value.SetUnityObjDestroyState(
                                    UnityObjectDestroyState.PotentialDestroyed,
                                    expression,
                                    UnityDestroyStateSourceType.Expression
                                );
                            }
                        }
                        else
                        {
                            // A value that does not fit any of the cases above is replaced by a
                            // clone set to the constant false.
                            value = value.Clone(false);
                            value.SetConstant(false);
                        }
                    }

                    // Every branch above leaves value as a new or cloned object, so the value
                    // returned by FindValue is not modified here. The variable is rebuilt because
                    // the one created above still holds the earlier value.
                    value.SetContract(boolExpression, ContractType.Expression);
                    variable = new ReferenceVariable(
                        expression,
                        VirtualValuesUtils.GetOwner(expression),
                        value
                    );
                }

                if (parent != null)
                {
                    isCalculatedFromParent = true;
                    IntermediateValues[parent].Add(variable);
                }

                variables.Add(variable);
            }

            // A type matching no kind still gets a dummy variable, so a computed list is never
            // empty.
            if (variables.Count == 0)
            {
                variables.Add(
                    new DummyVariable(
                        expression,
                        VirtualValuesUtils.GetOwner(expression),
                        new DummyVirtualValue()
                    )
                );
            }

            return variables;
        }

        /// <summary>
        /// Chooses the value of kind F for the expression and reports, through parent, the binary
        /// it was taken from, or null when it came from values. T and F are constrained to
        /// IVirtualVariable and IVirtualValue classes.
        /// </summary>
        [NotNull]
        private F FindValue<T, F>(
            List<(List<IVirtualVariable> Variables, BinaryExpressionSyntax Expression)>?
                intermediateNodeVars,
            List<(List<IVirtualVariable> Variables, BinaryExpressionSyntax Expression)>?
                parentExpressionVariables,
            IReadOnlyCollection<IVirtualValue> values,
            ExpressionSyntax expression,
            bool calculateFromParentExpression,
            out BinaryExpressionSyntax? parent
        ) where T : class, IVirtualVariable where F : class, IVirtualValue
        {
            var emptyCollection = Enumerable.Empty<(List<IVirtualVariable> Variables, BinaryExpressionSyntax Expression)
            >();
            parent = null;

            // Without calculateFromParentExpression, both candidate lists are ignored and the
            // first F in values is returned.
            if (calculateFromParentExpression)
            {
                BinaryExpressionSyntax? binary = null;

                // Intermediate variables win first. The first match is returned as a clone, with
                // its binary as parent.
                foreach (var variable in intermediateNodeVars ?? emptyCollection)
                {
                    binary = variable.Expression;

                    if (binary.Kind() == SyntaxKind.LogicalAndExpression ||
                        binary.Kind() == SyntaxKind.LogicalOrExpression)
                    {
                        var leftKind = binary.Left.SkipParenthesize().Kind();

                        // The left operand may be a non-logical expression or a chain of the same
                        // operator. A left operand using the other operator, as in (a || b) && x,
                        // is skipped.
                        if (leftKind == binary.Kind() ||
                            (leftKind != SyntaxKind.LogicalAndExpression &&
                             leftKind != SyntaxKind.LogicalOrExpression))
                        {
                            var tVar = VirtualValuesUtils
                                      .FindVirtualVariable<T>(
                                           Model,
                                           variable.Variables.OfType<T>(),
                                           expression,
                                           typeof(T)
                                       );

                            if (tVar != null)
                            {
                                parent = binary;
                                return (F)tVar.GetValue()
                                              .Clone();
                            }
                        }
                    }
                }

                IVirtualValue? parentValue = null;

                // Next, the first candidate from Results or ThrowVariables that holds a matching T
                // variable supplies a cloned value, and binary is moved to its expression.
                foreach (var variable in parentExpressionVariables ?? emptyCollection)
                {
                    var tVariables = variable.Variables.OfType<T>();

                    if (tVariables.Any())
                    {
                        var tResult = VirtualValuesUtils
                                     .FindVirtualVariable<T>(
                                          Model,
                                          tVariables,
                                          expression,
                                          typeof(T)
                                      );

                        if (tResult != null)
                        {
                            parentValue = tResult.GetValue()
                                                 .Clone();
                            binary = variable.Expression;
                            break;
                        }
                    }
                }

                if (parentValue != null)
                {
                    switch (binary.Kind())
                    {
                        case SyntaxKind.LogicalAndExpression:
                        {
                            // For &&, the right operand runs while the left is true, so the found
                            // value applies as is and the binary is recorded. Under a negation, a
                            // default value with the found value excluded is returned instead,
                            // with no parent.
                            if (IsNegated(binary))
                            {
                                var result = VirtualValuesFactory
                                            .CreateDefaultVirtualValue<IVirtualValue>(
                                                 parentValue
                                             );

                                result.ExcludeConstant(parentValue, true);
                                return (F)result;
                            }

                            parent = binary;
                            return (F)parentValue;
                        }
                        case SyntaxKind.LogicalOrExpression:
                        {
                            // For ||, the right operand runs while the left is false. For x ==
                            // null || x.Foo, left's result holds x as null, so the right side gets
                            // a default value with null excluded. Under a negation the found value
                            // is returned as is.
                            parent = binary;

                            if (!IsNegated(binary))
                            {
                                var result = VirtualValuesFactory
                                            .CreateDefaultVirtualValue<IVirtualValue>(parentValue);

                                result.ExcludeConstant(parentValue, true);
                                return (F)result;
                            }

                            return (F)parentValue;
                        }
                    }

                    bool? isValidMemberForMemberContainingValue = null;

                    if (expression is MemberAccessExpressionSyntax memberAccess)
                    {
                        var symbol = Model.GetSymbol(memberAccess);

                        foreach (var binaryValue in InstanceValues)
                        {
                            if (!binary.Left
                                       .Contains(
                                            binaryValue.Key
                                        ))
                            {
                                continue;
                            }

                            if (!isValidMemberForMemberContainingValue.HasValue)
                            {
                                isValidMemberForMemberContainingValue =
                                    VirtualValuesUtils.IsValidMemberForMemberContainingValue(
                                        Model,
                                        expression
                                    );
                            }

                            if (isValidMemberForMemberContainingValue is false)
                            {
                                break;
                            }

                            if (binaryValue.Key is InvocationExpressionSyntax
                                {
                                    Expression: MemberAccessExpressionSyntax
                                    {
                                        Expression: var invocationExpression

                                    }
                                }
                                && VirtualValuesUtils.AreNodesEqual(
                                       Model,
                                       invocationExpression,
                                       memberAccess.Expression
                                   ))
                            {
                                foreach (var instance in binaryValue.Value)
                                {
                                    if (
                                        !instance.Key.EqualsSymbol(symbol)
                                    )
                                    {
                                        continue;
                                    }

                                    var instanceF = instance.Value.OfType<F>();

                                    if (!instanceF.Any())
                                    {
                                        break;
                                    }

                                    parent = binary;
                                    return (F)instanceF.First()
                                                       .Clone();
                                }
                            }
                        }
                    }
                }
            }

            // Fallback to the container's value. First() throws when values holds no F, so
            // GetVirtualValues must supply one of each kind that is requested.
            return values.OfType<F>()
                         .First();
        }

        /// <inheritdoc />
        public override void
            VisitLiteralExpression(LiteralExpressionSyntax node)
        {
            // GetConstant stores the literal's value. Every value stored for it is then given the
            // literal as an explicit contract.
            GetConstant(node);

            if (Results.ContainsKey(node))
            {
                foreach (var result in Results[node])
                {
                    result.GetValue()
                          .SetContract(node, ContractType.Explicit);
                }
            }
        }

        /// <inheritdoc />
        public override void VisitDefaultExpression(DefaultExpressionSyntax node)
        {
            // A default expression is handled as a constant, like a literal, but no contract is
            // set.
            GetConstant(node);
        }

        /// <inheritdoc />
        public override void VisitSizeOfExpression(SizeOfExpressionSyntax node)
        {
            GetConstant(node);
        }

        /// <inheritdoc />
        public override void VisitThisExpression(ThisExpressionSyntax node)
        {
            // this gets a single reference value built with false and no owner. Add is used, so
            // the node must not already have an entry in Results.
            Results.Add(
                node,
                new List<IVirtualVariable>
                {
                    new ReferenceVariable(
                        node,
                        null,
                        new ReferenceVirtualValue(false)
                    )
                }
            );
        }

        /// <inheritdoc />
        public override void VisitTypeOfExpression(TypeOfExpressionSyntax node)
        {
            // The base visit runs before the result is stored. The typeof expression then gets the
            // same kind of reference value as this.
            base.VisitTypeOfExpression(node);

            Results.Add(
                node,
                new List<IVirtualVariable>
                {
                    new ReferenceVariable(
                        node,
                        null,
                        new ReferenceVirtualValue(false)
                    )
                }
            );
        }
    }
}
