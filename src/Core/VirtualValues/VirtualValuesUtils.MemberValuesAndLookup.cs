/*
 * Tracks how assigned values reach object members, and finds tracked variables by their syntax
 * node. An assignment to an annotated property raises utilization events for its right-hand side.
 * The walk then moves outward along the member-access chain for as long as each annotation lets it
 * pass on. Member values are stored in an owner's value only when the owner is a local or
 * parameter and the member is a field, an auto-property or a member of a System.Tuple.
 * UpdateMemberValuesInOwnerValues pushes one member into its owners, and
 * UpdateOwnerVariableWithMemberValues pulls every member into one owner. Node lookups all go
 * through AreNodesEqual, which normalizes nodes, expands `?.` bindings and caches slow comparisons
 * in the model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using static BelraVex.ObmeRix.Analyzer.Core.Utils.SyntaxNodeUtils;

namespace BelraVex.ObmeRix.Core.VirtualValues
{
    public static partial class VirtualValuesUtils
    {
        /// <summary>
        /// Raises utilization events for the assignment's right-hand value from the annotations on
        /// the assigned property. It then repeats for each enclosing property while
        /// AnnotationsTransferToCaller is set. For `a.B.C = x` it checks C first, then `a.B`, then
        /// `a`, and each pass reports against the same `x` and assignment node.
        /// </summary>
        private static void AppendInterproceduralAnnotations(
            AssignmentExpressionSyntax node,
            SemanticModelAdapter model,
            VirtualValuesContainer container,
            CancellationToken cancellationToken)
        {
            ExpressionSyntax e = node.Left;
            // The loop ends as soon as `e` is no longer a property with a containing type, for
            // example when it reaches a local or a field.
            while (model.TryGetSymbol<IPropertySymbol>(e, out var symbol) && symbol.ContainingType is not null)
            {
                var info = model.GetPropertyAnnotation(symbol);
                // An unannotated property stops the walk, so annotations on properties further out
                // are never consulted through it.
                if (info is null)
                {
                    break;
                }
                if (info.LdapInjectionTarget)
                {
                    AppendReferenceUtilizationEvent<ReferenceVirtualValue>(model, container, node.Right, cancellationToken, UtilizationEventType.LDAPInjectionTarget, node);
                }
                if (info.UsedAsSessionExpirationTime)
                {
                    // The result can be null when no integer value can be found for the right-hand
                    // side, and then no expiration event is raised.
                    var integerValue = GetIntegerVirtualValueOrNull(model, container, node.Right, true, cancellationToken, true, true, true);
                    if (integerValue != null)
                    {
                        // An event is raised only for a known range that can leave 0..119. For a
                        // range of [0, 200] the maximum 200 > 119 raises one, while [10, 60] does
                        // not. A default range also raises nothing, whatever its bounds.
                        if (!integerValue.IsOneOfDefaultRanges() && (integerValue.GetMinBound() < 0 || integerValue.GetMaxBound() > 119))
                        {
                            AppendReferenceUtilizationEvent<IntegerVirtualValue>(model, container, node.Right, cancellationToken, UtilizationEventType.UsedAsSessionExpirationTime, node);
                        }
                    }
                }
                // Each flag is tested on its own, so one property with several flags raises one
                // event per flag for the same assignment.
                if (info.ConfigurationAttackTarget) { AppendReferenceUtilizationEvent<ReferenceVirtualValue>(model, container, node.Right, cancellationToken, UtilizationEventType.ConfigurationAttackTarget, node); }
                if (info.NoSqlInjectionTarget) { AppendReferenceUtilizationEvent<ReferenceVirtualValue>(model, container, node.Right, cancellationToken, UtilizationEventType.NoSQLInjectionTarget, node); }
                if (info.SqlInjectionTarget) { AppendReferenceUtilizationEvent<ReferenceVirtualValue>(model, container, node.Right, cancellationToken, UtilizationEventType.UsedAsSqlQuery, node); }
                if (info.CommandInjectionTarget) { AppendReferenceUtilizationEvent<ReferenceVirtualValue>(model, container, node.Right, cancellationToken, UtilizationEventType.CommandInjectionTarget, node); }
                if (info.XSSInjectionTarget) { AppendReferenceUtilizationEvent<ReferenceVirtualValue>(model, container, node.Right, cancellationToken, UtilizationEventType.XSSInjectionTarget, node); }
                if (info.InsecureDeserializationTarget) { AppendReferenceUtilizationEvent<ReferenceVirtualValue>(model, container, node.Right, cancellationToken, UtilizationEventType.InsecureDeserializationTarget, node); }
                if (info.WeakTLSTarget) { AppendReferenceUtilizationEvent<ReferenceVirtualValue>(model, container, node.Right, cancellationToken, UtilizationEventType.UsedAsTLSProtocol, node); }
                if (info.SSRFTarget) { AppendReferenceUtilizationEvent<ReferenceVirtualValue>(model, container, node.Right, cancellationToken, UtilizationEventType.SSRFTarget, node); }
                if (info.LogInjectionTarget) { AppendReferenceUtilizationEvent<ReferenceVirtualValue>(model, container, node.Right, cancellationToken, UtilizationEventType.UsedForLogMessage, node); }
                if (info.XPathInjectionTarget) { AppendReferenceUtilizationEvent<ReferenceVirtualValue>(model, container, node.Right, cancellationToken, UtilizationEventType.XPathInjectionTarget, node); }
                if (info.OpenRedirectTarget) { AppendReferenceUtilizationEvent<ReferenceVirtualValue>(model, container, node.Right, cancellationToken, UtilizationEventType.OpenRedirectTarget, node); }
                if (info.ZipSlipTarget) { AppendReferenceUtilizationEvent<ReferenceVirtualValue>(model, container, node.Right, cancellationToken, UtilizationEventType.ZipSlipTarget, node); }
                if (info.PathTraversalTarget) { AppendReferenceUtilizationEvent<ReferenceVirtualValue>(model, container, node.Right, cancellationToken, UtilizationEventType.PathTraversalTarget, node); }
                // Without this flag the outer properties in the chain are ignored, even when they
                // carry annotations of their own.
                if (!info.AnnotationsTransferToCaller)
                {
                    break;
                }

                // Steps to the owner of the current property. In `a.B.C` this moves from `a.B.C`
                // to `a.B`.
                if (e is MemberAccessExpressionSyntax memberAccess)
                {
                    e = memberAccess.Expression;
                }
                else if (e is MemberBindingExpressionSyntax memberBinding)
                {
                    // For a `?.` binding such as `.C` in `a?.C`, GetExpression provides the owner
                    // expression, because the binding has no Expression of its own.
                    e = memberBinding.GetExpression();
                }
                else
                {
                    // Any other shape, such as a plain identifier, has no further owner, so the
                    // walk ends.
                    break;
                }
            }
        }

        /// <summary>
        /// Records the values assigned to `owner.Member` inside the owner's reference value, so
        /// that later reads of the member through that owner can find them.
        /// </summary>
        private static void AppendMemberValues(
            SemanticModelAdapter model,
            List<IVirtualValue> values,
            VirtualValuesContainer container,
            SyntaxNode assignedNode)
        {
            // With nothing to store, the method returns before any symbol lookups.
            if (!values.Any())
            {
                return;
            }

            if (IsValidMemberForMemberContainingValue(model, assignedNode))
            {
                // Only the `owner.Member` form is handled. A bare member name or a `?.` binding
                // passes the member check yet stores nothing here.
                if (assignedNode is MemberAccessExpressionSyntax memberAccessExpression)
                {
                    var ownerTypeSymbol = model.GetSymbol(memberAccessExpression.Expression).GetTypeSymbol();

                    // Members reached through `this` or `base` are skipped. The owner must also be
                    // a local or parameter whose type is a reference or nullable type.
                    if (!(memberAccessExpression.Expression is ThisExpressionSyntax or BaseExpressionSyntax) &&
                        IsValidOwnerForMemberContainingValue(model, memberAccessExpression.Expression) &&
                        ownerTypeSymbol.IsReferenceTypeOrNullable())
                    {
                        // Fetches the owner's reference value, creating one in the container if it
                        // has none, so that the member values have somewhere to live.
                        var reference = GetOrCreateReferenceVirtualValue(model, container, memberAccessExpression.Expression);

                        // ToList gives the callee a new list, so later changes to the caller's
                        // `values` do not alter what was stored.
                        reference.AddOrUpdateMemberValues(model, memberAccessExpression, values.ToList());
                    }
                }
            }
        }

        /// <summary>
        /// Pushes the current values of one member variable into the value of every tracked owner
        /// matching that variable's owner node.
        /// </summary>
        public static void UpdateMemberValuesInOwnerValues(
        SemanticModelAdapter model,
        IVirtualVariable variable,
        VirtualValuesContainer container)
        {
            var variableOwner = variable.GetOwner();

            // The same owner and member rules as AppendMemberValues apply. A variable with no
            // owner, for example a plain local, returns at once.
            if (variableOwner == null || !IsValidOwnerForMemberContainingValue(model, variableOwner)
                || !IsValidMemberForMemberContainingValue(model, variable.GetNode()))
            {
                return;
            }

            // Every matching owner is updated, not just the first. A match is either the same node
            // instance or a node that AreNodesEqual considers the same variable.
            foreach (var container1Var in container)
            {
                if (container1Var.GetNode() == variableOwner || AreNodesEqual(model, container1Var.GetNode(), variableOwner))
                {
                    // Owners whose value is not a MemberContainingValue are skipped through the
                    // null-conditional call.
                    var variableMemberValue = container1Var.GetValue() as MemberContainingValue;
                    // Values are gathered from AllVariables by node reference identity. This way
                    // every variable on the exact member node, of any value kind, contributes its
                    // value.
                    variableMemberValue?.AddOrUpdateMemberValues(model, variable.GetNode(),
                        container.AllVariables.WhereAndSelectOrNull(var => var.GetNode() == variable.GetNode(), var => var.GetValue()));
                }
            }
        }

        /// <summary>
        /// Pulls the values of all member variables recorded under this owner node into the owner's
        /// MemberContainingValue. It is the reverse direction of UpdateMemberValuesInOwnerValues.
        /// </summary>
        private static void UpdateOwnerVariableWithMemberValues(
            SemanticModelAdapter model,
            IVirtualVariable variable,
            VirtualValuesContainer container)
        {
            if (variable.GetValue() is MemberContainingValue memberContainingValue &&
                IsValidOwnerForMemberContainingValue(model, variable.GetNode()))
            {
                // Owner matching here uses node reference identity, not AreNodesEqual, so a member
                // whose owner is another node for the same variable is left out.
                var allMemberVariables = container.AllVariables
                        .Where(var => var.GetOwner() == variable.GetNode() && IsValidMemberForMemberContainingValue(model, var.GetNode()));

                // Groups by node reference. A member tracked by both a string and a reference
                // variable on one node yields a single call that carries both values.
                var memberVariablesByNode = allMemberVariables.GroupBy(var => var.GetNode());

                foreach (var memberVariablesWithSameNode in memberVariablesByNode)
                {
                    var memberValues = memberVariablesWithSameNode.Select(memVar => memVar.GetValue()).ToList();
                    memberContainingValue.AddOrUpdateMemberValues(model, memberVariablesWithSameNode.Key, memberValues);
                }
            }
        }

        /// <summary>
        /// Builds one variable per value kind that the node's type supports. The checks are
        /// independent, so a type passing more than one check yields more than one variable.
        /// Without `valueToSet`, each variable gets its own fresh value. With it, only the check
        /// whose value kind matches adds a variable, so a BooleanVirtualValue given for an integer
        /// node returns an empty list.
        /// </summary>
        public static List<IVirtualVariable> CreateVariablesForNode(
            this SyntaxNode node,
            SemanticModelAdapter model,
            IVirtualValue valueToSet = null)
        {
            var typeSymbol = model.GetTypeSymbol(node);
            var specialType = typeSymbol.GetSpecialType();

            var virtualVariables = new List<IVirtualVariable>();

            // boolean
            if (specialType == SpecialType.System_Boolean)
            {
                if (valueToSet == null)
                {
                    virtualVariables.Add(new BooleanVariable(node, null,
                        new BooleanVirtualValue()));
                }
                else if (valueToSet is BooleanVirtualValue value)
                {
                    virtualVariables.Add(new BooleanVariable(node, null,
                        value));
                }
            }

            // integers
            if (specialType.IsIntegerType())
            {
                if (valueToSet == null)
                {
                    // The integer value is built from the special type, so each integer kind (such
                    // as Int32 or Byte) starts with its own value.
                    virtualVariables.Add(new IntegerVariable(node, null,
                        new IntegerVirtualValue(specialType)));
                }
                else if (valueToSet is IntegerVirtualValue value)
                {
                    virtualVariables.Add(new IntegerVariable(node, null,
                        value));
                }
            }

            // string
            if (specialType == SpecialType.System_String)
            {
                if (valueToSet == null)
                {
                    virtualVariables.Add(new StringVariable(node,
                        value: new StringVirtualValue()));
                }
                else if (valueToSet is StringVirtualValue value)
                {
                    virtualVariables.Add(new StringVariable(node,
                        value: value));
                }
            }

            // reference
            if (typeSymbol.IsReferenceTypeOrNullable())
            {
                if (valueToSet == null)
                {
                    virtualVariables.Add(new ReferenceVariable(node,
                        value: new ReferenceVirtualValue()));
                }
                else if (valueToSet is ReferenceVirtualValue value)
                {
                    virtualVariables.Add(new ReferenceVariable(node,
                        value: value));
                }
            }

            return virtualVariables;
        }

        /// <summary>
        /// Reports the value kinds that CreateVariablesForNode would create for this node. The two
        /// methods run the same four checks, so changing one means changing the other.
        /// </summary>
        public static IEnumerable<Type> GetVirtualValueTypesForNode(
     SyntaxNode node,
     SemanticModelAdapter model)
        {
            var types = new List<Type>();

            var typeSymbol = model.GetTypeSymbol(node);
            var specialType = typeSymbol.GetSpecialType();

            // boolean
            if (specialType == SpecialType.System_Boolean)
            {
                types.Add(typeof(BooleanVirtualValue));
            }


            // integers
            if (specialType.IsIntegerType())
            {
                types.Add(typeof(IntegerVirtualValue));
            }

            // string
            if (specialType == SpecialType.System_String)
            {
                types.Add(typeof(StringVirtualValue));
            }

            // reference
            if (typeSymbol.IsReferenceTypeOrNullable())
            {
                types.Add(typeof(ReferenceVirtualValue));
            }

            return types;
        }

        /// <summary>
        /// Only locals and parameters can own member values. Fields, properties, method results and
        /// nodes without a symbol return false.
        /// </summary>
        public static bool IsValidOwnerForMemberContainingValue(SemanticModelAdapter model, SyntaxNode owner)
        {
            var ownerSymbol = model.GetSymbol(owner);

            return ownerSymbol is not null && (ownerSymbol.Kind == SymbolKind.Local || ownerSymbol.Kind == SymbolKind.Parameter);
        }

        public static bool IsValidMemberForMemberContainingValue(SemanticModelAdapter model, SyntaxNode memberNode)
            => IsValidMemberForMemberContainingValue(model, memberNode, out _);

        /// <summary>
        /// Decides whether a member's values can be tracked inside its owner, and outputs the
        /// symbol it resolved. The rules run in order: the count special case and static members
        /// are rejected, fields are accepted, and then auto-properties and System.Tuple members are
        /// accepted.
        /// </summary>
        public static bool IsValidMemberForMemberContainingValue(SemanticModelAdapter model, SyntaxNode memberNode, out ISymbol memberSymbol)
        {
            memberSymbol = model.GetSymbol(memberNode);

            // This check runs before the field test, so a field matched by the count special case
            // is still rejected.
            if (VirtualValuesCountHelper.IsSpecialCountCase(model, memberNode, out _) ||
                (memberSymbol?.IsStatic ?? false))
            {
                return false;
            }

            if (memberSymbol?.Kind == SymbolKind.Field)
            {
                return true;
            }

            // The property must be non-virtual and declared in exactly one place in source. A
            // property from metadata has no declaring syntax and a partial property has two, so
            // both fail here.
            if (memberSymbol?.Kind == SymbolKind.Property &&
                !memberSymbol.IsVirtual &&
                memberSymbol.DeclaringSyntaxReferences.Length == 1 &&
                memberSymbol.DeclaringSyntaxReferences.First().GetSyntax() is PropertyDeclarationSyntax propertyDeclaration)
            {
                var accessors = propertyDeclaration.AccessorList?.Accessors;

                // All accessors must lack a body. `int X { get; set; }` passes, while `int X { get
                // { return _x; } }` fails, and `int X => _x;` has no accessor list so it fails
                // too.
                if (accessors is not null && accessors.Value.Any() &&
                    propertyDeclaration.AccessorList.Accessors.All(acc => acc.Body is null && acc.ExpressionBody is null))
                {
                    return true;
                }
            }

            // Special case: accessing .Item1 and .Item2 fields of System.Tuple type.
            if (memberNode is MemberAccessExpressionSyntax valueTupleMemberAccess)
            {
                // The test looks only at the owner's type: a type named Tuple in a namespace whose
                // own name is System. Any member accessed on such an owner is accepted.
                var type = model.GetTypeSymbol(valueTupleMemberAccess.Expression);
                if (type?.Name == "Tuple" && type?.ContainingNamespace?.Name == "System")
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// For a `?.` member or element binding, climbs to the outermost conditional access and
        /// outputs the first node that comparison must skip. Take `.B` in `a?.B.C`: its parent
        /// `.B.C` sets the stop to `C`, and the enclosing conditional access is returned. The
        /// result is `a?.B.C` with `C` skipped, which stands for `a.B`. Other nodes are returned
        /// unchanged with a null stop.
        /// </summary>
        private static SyntaxNode ExpandBindingExpression(SyntaxNode node, out SyntaxNode comparisonStopNode)
        {
            comparisonStopNode = null;

            if (node.IsKind(SyntaxKind.MemberBindingExpression) || node.IsKind(SyntaxKind.ElementBindingExpression))
            {
                var lastExpression = node;
                var parent = lastExpression.Parent;

                while(parent != null)
                {
                    if(parent is ConditionalAccessExpressionSyntax condAccessExprSyntax)
                    {
                        if(condAccessExprSyntax.WhenNotNull == lastExpression)
                        {
                            // In a nested chain such as `a?.b?.c`, the inner conditional access
                            // sits inside another, so the climb continues to the outer one.
                            if (condAccessExprSyntax.Parent is not ConditionalAccessExpressionSyntax)
                            {
                                return condAccessExprSyntax;
                            }
                        }
                        else
                        {
                            // A binding found in the Expression part, like `.b` in `a?.b?.c`,
                            // makes the WhenNotNull part (`.c`) the stop. Only the nearest stop is
                            // kept.
                            if(comparisonStopNode == null)
                                comparisonStopNode = condAccessExprSyntax.WhenNotNull;
                        }
                    }
                    else if (parent is MemberAccessExpressionSyntax memberAccessExpressionSyntax)
                    {
                        // Accessing a further member on the binding, as with `.C` in `.B.C`, makes
                        // that name the part to skip.
                        if(comparisonStopNode == null && memberAccessExpressionSyntax.Expression == lastExpression)
                            comparisonStopNode = memberAccessExpressionSyntax.Name;
                    }
                    else if(parent is ElementAccessExpressionSyntax elementAccessExpression)
                    {
                        // For `.B[i]` the argument list is the part to skip.
                        if (comparisonStopNode == null && elementAccessExpression.Expression == lastExpression)
                            comparisonStopNode = elementAccessExpression.ArgumentList;
                    }

                    lastExpression = parent;
                    parent = lastExpression.Parent;
                }
            }

            // A binding that reaches the root without meeting a qualifying conditional access
            // returns itself, though a stop node may already have been set.
            return node;
        }

        /// <summary>
        /// Decides whether two nodes denote the same variable, using identity-style options and a
        /// per-model cache. The FindVirtualVariable overloads and both owner-update methods rely on
        /// it.
        /// </summary>
        public static bool AreNodesEqual(SemanticModelAdapter model, SyntaxNode node1, SyntaxNode node2)
        {
            // A null on either side returns false, so two nulls are not equal either.
            if (node1 == null || node2 == null)
                return false;

            var comparisonOptions = NodesComparrisonOptions.IgnoreVolatile |
                NodesComparrisonOptions.CompareStructConditionalAccessAndMemberAccess;

            // Parentheses, casts and `!` are removed before the cache lookup, so `(T)x!` and `x`
            // compare alike and share a cache entry.
            node1 = node1.SkipParenthesizeAndCast().SkipSuppressNullable();
            node2 = node2.SkipParenthesizeAndCast().SkipSuppressNullable();

            var cachedComparisonResult = model.GetCachedAreNodesTheSameVariable(node1, node2, comparisonOptions);
            if (cachedComparisonResult is not null)
            {
                return cachedComparisonResult.Value;
            }

            // Each side is expanded on its own, and its stop node becomes an annotation that the
            // comparison skips within the conditional access.
            var st1 = ExpandBindingExpression(node1, out var cmp1);
            var st2 = ExpandBindingExpression(node2, out var cmp2);

            var comparisonNodesAnnotation1 = cmp1 is not null ? new Dictionary<SyntaxNode, NodeComparisonAnnotation>() { { cmp1, NodeComparisonAnnotation.SkipNodeInConditionalAccessComparrison } } : null;
            var comparisonNodesAnnotation2 = cmp2 is not null ? new Dictionary<SyntaxNode, NodeComparisonAnnotation>() { { cmp2, NodeComparisonAnnotation.SkipNodeInConditionalAccessComparrison } } : null;

            var comparisonResult = AreNodesTheSameVariable(model, st1, st2, out var canCache, comparisonOptions, comparisonNodesAnnotation1, comparisonNodesAnnotation2);

            // canCache receives the callee's fastCalculation flag: only a result that took the
            // slow path is stored, a fast one is cheap to compute again.
            if (!canCache)
            {
                model.SetCachedAreNodesTheSameVariable(node1, node2, comparisonOptions, comparisonResult);
            }

            return comparisonResult;
        }

        /// <summary>
        /// Compares expressions by value, such as enums, constants and literals by their values,
        /// which differs from AreNodesEqual's variable-identity options. The result is not cached
        /// here.
        /// </summary>
        public static bool CompareExpressions(SemanticModelAdapter model, ExpressionSyntax expression1, ExpressionSyntax expression2)
            => SyntaxNodeUtils.CompareExpressions(model, expression1, expression2,
                NodesComparrisonOptions.CompareByExpressionValue |
                NodesComparrisonOptions.CompareEnumsByValue |
                NodesComparrisonOptions.CompareConstByValue |
                NodesComparrisonOptions.CompareLiteralByValue |
                NodesComparrisonOptions.CompareByValueRest |
                NodesComparrisonOptions.CompareStructConditionalAccessAndMemberAccess
            );

        /// <summary>
        /// Searches in two passes. The first needs an equal hash, an equal node and the same
        /// runtime type while enumerating the container. The fallback searches AllVariables by node
        /// and type and ignores the hash, so a variable whose hash differs can still be returned.
        /// </summary>
        public static IVirtualVariable FindVirtualVariable(SemanticModelAdapter model, VirtualValuesContainer container, IVirtualVariable patternVariable)
        {
            foreach (var virtualVariable in container)
            {
                if (virtualVariable.GetHash() == patternVariable.GetHash() &&
                    AreNodesEqual(model, virtualVariable.GetNode(), patternVariable.GetNode()) &&
                    virtualVariable.GetType() == patternVariable.GetType())
                {
                    return virtualVariable;
                }
            }

            return FindVirtualVariable<IVirtualVariable>(model, container.AllVariables, patternVariable.GetNode(), patternVariable.GetType());
        }

        /// <summary>
        /// Works like the container version over a List: a strict pass with hash, node and type,
        /// then a node-and-type pass without the hash.
        /// </summary>
        public static T FindVirtualVariable<T>(SemanticModelAdapter model, List<T> virtualVariables, T patternVariable)
            where T : class, IVirtualVariable
        {
            foreach (var virtualVariable in virtualVariables)
            {
                if (virtualVariable.GetHash() == patternVariable.GetHash()
                    && AreNodesEqual(model, virtualVariable.GetNode(), patternVariable.GetNode())
                    && virtualVariable.GetType() == patternVariable.GetType())
                {
                    return virtualVariable;
                }
            }

            return FindVirtualVariable<T>(model, virtualVariables, patternVariable.GetNode(), patternVariable.GetType());
        }

        /// <summary>
        /// Works the same as the List version for any sequence. The sequence is enumerated up to
        /// twice when the first pass finds nothing.
        /// </summary>
        public static T FindVirtualVariable<T>(SemanticModelAdapter model, IEnumerable<T> virtualVariables, T patternVariable)
            where T : class, IVirtualVariable
        {
            foreach (var virtualVariable in virtualVariables)
            {
                if (virtualVariable.GetHash() == patternVariable.GetHash()
                    && AreNodesEqual(model, virtualVariable.GetNode(), patternVariable.GetNode())
                    && virtualVariable.GetType() == patternVariable.GetType())
                {
                    return virtualVariable;
                }
            }

            return FindVirtualVariable<T>(model, virtualVariables, patternVariable.GetNode(), patternVariable.GetType());
        }

        /// <summary>
        /// The same two-pass search for a ListEnumerable.
        /// </summary>
        public static T FindVirtualVariable<T>(SemanticModelAdapter model, ListEnumerable<T> virtualVariables, T patternVariable)
            where T : class, IVirtualVariable
        {
            foreach (var virtualVariable in virtualVariables)
            {
                if (virtualVariable.GetHash() == patternVariable.GetHash() &&
                    AreNodesEqual(model, virtualVariable.GetNode(), patternVariable.GetNode()) &&
                    virtualVariable.GetType() == patternVariable.GetType())
                {
                    return virtualVariable;
                }
            }

            return FindVirtualVariable<T>(model, virtualVariables, patternVariable.GetNode(), patternVariable.GetType());
        }

        /// <summary>
        /// Returns the first match in list order, or null if there is none. A null `variableType`
        /// accepts any type. Otherwise the runtime type must match exactly, so subclasses do not
        /// match.
        /// </summary>
        public static T FindVirtualVariable<T>(SemanticModelAdapter model, List<T> virtualVariables,
            SyntaxNode node, Type variableType = null)
            where T : class, IVirtualVariable
        {
            foreach (var virtualVariable in virtualVariables)
            {
                if ( variableType == null || variableType == virtualVariable.GetType())
                {
                    if (AreNodesEqual(model, virtualVariable.GetNode(), node))
                    {
                        return virtualVariable;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// The same first-match search over any sequence.
        /// </summary>
        public static T FindVirtualVariable<T>(SemanticModelAdapter model, IEnumerable<T> virtualVariables,
            SyntaxNode node, Type variableType = null)
            where T : class, IVirtualVariable
        {
            foreach (var virtualVariable in virtualVariables)
            {
                if ( variableType == null || variableType == virtualVariable.GetType())
                {
                    if (AreNodesEqual(model, virtualVariable.GetNode(), node))
                    {
                        return virtualVariable;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// The same first-match search over a ListEnumerable.
        /// </summary>
        public static T FindVirtualVariable<T>(SemanticModelAdapter model, ListEnumerable<T> virtualVariables,
            SyntaxNode node, Type variableType = null)
            where T : class, IVirtualVariable
        {
            foreach (var virtualVariable in virtualVariables)
            {
                if ( variableType == null || variableType == virtualVariable.GetType())
                {
                    if (AreNodesEqual(model, virtualVariable.GetNode(), node))
                    {
                        return virtualVariable;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Collects every variable whose node matches, of any value kind, in sequence order. The
        /// result is an empty list when nothing matches, never null.
        /// </summary>
        public static List<IVirtualVariable> FindVirtualVariables(SemanticModelAdapter model, IEnumerable<IVirtualVariable> virtualVariables,
            SyntaxNode node)
        {
            var result = new List<IVirtualVariable>();
            foreach (var virtualVariable in virtualVariables)
            {
                if (AreNodesEqual(model, virtualVariable.GetNode(), node))
                {
                    result.Add(virtualVariable);
                }
            }
            return result;
        }
    }
}
