/*
 * Records, for a null-state analysis over C# syntax, which node last null-checked a variable and
 * which member or element access implies that its owner is not null. It also offers name-based
 * tests for ReferenceEquals, ToString, ToLower, ToUpper and String.Concat calls. Each
 * SetLastNullCheck overload recognizes one shape of null check and hands the checked expression to
 * SetLastNullCheckInternal. That method looks up the variable's ReferenceVirtualValue and stores
 * the check node unless IsBadNodeForLastNullCheck rejects it. The SetOwnersNotNull overloads find
 * the owner of an access through GetOwner and put an OwnerNotNull contract on it, or add a new
 * ReferenceVariable for it. EnsureVirtualVariables and ResetContractsAfterLoop fill a container
 * with default-valued variables and clear contracts tied to a loop expression.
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

namespace BelraVex.ObmeRix.Core.VirtualValues
{
    public static partial class VirtualValuesUtils
    {
        #region Set Last Access

        /// <summary>
        /// Only the collection part reaches the core routine: for `a[i]` that is `a`, and for a
        /// foreach it is the expression being iterated.
        /// </summary>
        public static void SetLastAccessNode(SemanticModelAdapter model, ElementAccessExpressionSyntax elementAccess,
                                             VirtualValuesContainer container,
                                             bool analyzeFullExpression, CancellationToken cancellationToken)
        {
            SetLastAccessNodeCore(model, elementAccess.Expression, container, analyzeFullExpression, cancellationToken);
        }

        public static void SetLastAccessNode(SemanticModelAdapter model, CommonForEachStatementSyntax forEach,
                                             VirtualValuesContainer container,
                                             bool analyzeFullExpression, CancellationToken cancellationToken)
        {
            SetLastAccessNodeCore(model, forEach.Expression, container, analyzeFullExpression, cancellationToken);
        }

        #endregion


        #region Set Last Null Check

        /// <summary>
        /// Returns true when a null check should not be remembered. That is the case when it sits
        /// inside an assert method, a declaration or assignment, a complex expression (apart from
        /// the exception below) or a query body. It is also the case when the checked variable is a
        /// member access containing any invocation not proven reentrant. IsReentrantMethod
        /// returning null counts as not reentrant, because only an exact true passes.
        /// </summary>
        static bool IsBadNodeForLastNullCheck(SyntaxNode lastNullCheckNode, SyntaxNode variableNode, SemanticModelAdapter model)
        {
            if (SyntaxNodeUtils.IsInsideAssertMethod(lastNullCheckNode, model))
                return true;
            if (SyntaxNodeUtils.IsInsideDeclarationOrAssignment(lastNullCheckNode))
                return true;
            if (SyntaxNodeUtils.IsInsideComplexExpression(lastNullCheckNode, model, ExceptionsOfIsInsideComplexExpression))
                return true;
            if (SyntaxNodeUtils.IsInsideQueryBody(lastNullCheckNode))
                return true;
            if (variableNode.IsKind(SyntaxKind.SimpleMemberAccessExpression) && 
                variableNode.DescendantNodes().OfType<InvocationExpressionSyntax>().Any(invocation => SyntaxNodeUtils.IsReentrantMethod(model, invocation) != true))
                return true;

            return false;

            // Passed as the exception predicate to IsInsideComplexExpression. It returns true only
            // for `??` or `??=` whose parent, ignoring casts, is `==` or `!=`, and whose own type
            // is an integer type. For example, `(n ?? 0) == 5` with `n` of type `int?` has an
            // int-typed coalesce and matches.
            bool ExceptionsOfIsInsideComplexExpression(SyntaxNode node, SemanticModelAdapter adapter)
            {
                if (
                    node.IsKindEqual(SyntaxKind.CoalesceExpression, SyntaxKind.CoalesceAssignmentExpression) &&
                    node.ParentSkippingCasts().IsKindEqual(
                        SyntaxKind.EqualsExpression, SyntaxKind.NotEqualsExpression))
                {
                    var type = adapter.GetTypeSymbol(node);

                    if (type != null && TypeUtils.IsIntegerType(type.GetSpecialType()))
                        return true;
                }

                // Every other node, including a non-integer coalesce such as `(s ?? "") == t`, is
                // not exempted.
                return false;
            }
        }

        /// <summary>
        /// Handles `null == x`, `x == null`, `x != null` and `x ?? y`. For a coalesce the left
        /// operand is the one checked, whatever the right side is. Both branches may run, so each
        /// operand facing a null literal is considered.
        /// </summary>
        public static void SetLastNullCheck(SemanticModelAdapter model, BinaryExpressionSyntax binary, VirtualValuesContainer container, bool ignoreAssigned = false)
        {
            // Detection of null comparisons to set lastNullCheck to variable's virtual value.

            if (binary.Left.SkipSuppressNullable().IsKind(SyntaxKind.NullLiteralExpression) && !IsVolatile(model, binary.Right))
            {
                // EnsureReferenceVariable runs first so that SetLastNullCheckInternal finds a
                // reference value to write into.
                container.EnsureReferenceVariable(model, binary.Right);
                SetLastNullCheckInternal(model, binary, binary.Right, container, ignoreAssigned);
            }

            if (binary.Right.SkipSuppressNullable().IsKind(SyntaxKind.NullLiteralExpression) || binary.IsKind(SyntaxKind.CoalesceExpression))
            {
                if (!IsVolatile(model, binary.Left))
                {
                    // A call on the left, as in `Get() == null` or `Get() ?? d`, is not recorded,
                    // since there is no stored variable to attach the check to. The left-null
                    // branch above has no such test.
                    if (binary.Left is InvocationExpressionSyntax)
                        return;
                    container.EnsureReferenceVariable(model, binary.Left);
                    SetLastNullCheckInternal(model, binary, binary.Left, container, ignoreAssigned);
                }
            }
        }

        /// <summary>
        /// Two patterns are recognized: IsNullOrEmpty or IsNullOrWhiteSpace on System.String, and
        /// any two-argument call named ReferenceEquals. Both tests run independently on the same
        /// invocation.
        /// </summary>
        public static void SetLastNullCheck(SemanticModelAdapter model, InvocationExpressionSyntax invocation, VirtualValuesContainer container,
                                            CancellationToken cancellationToken,
                                            bool ignoreAssigned = false)
        {
            // String.IsNullOrEmpty, String.IsNullOrWhiteSpace, Object.ReferenceEquals

            var memberAccess = invocation.Expression as MemberAccessExpressionSyntax;
            var type = model.GetTypeSymbol(memberAccess);

            if (memberAccess != null)
            {
                if (memberAccess.Name.Identifier.Text == "IsNullOrEmpty" ||
                    memberAccess.Name.Identifier.Text == "IsNullOrWhiteSpace")
                {
                    // The method name alone is not enough: the type symbol must be String in the
                    // System namespace.
                    if (type != null && type.ContainingNamespace?.GetCachedSymbolString() == "System" && type.SpecialType == SpecialType.System_String)
                    {
                        ExpressionSyntax expr = null;

                        // With no arguments the receiver is the checked expression. With one
                        // argument, as in `string.IsNullOrEmpty(s)`, the argument is. Calls with
                        // two or more arguments leave expr null and record nothing.
                        if (invocation.ArgumentList.Arguments.Count == 0)
                            expr = memberAccess.Expression;

                        if (invocation.ArgumentList.Arguments.Count == 1)
                            expr = invocation.ArgumentList.Arguments.First().Expression;

                        if (expr != null && !IsVolatile(model, expr))
                        {
                            SetLastNullCheckInternal(model, invocation, expr, container, ignoreAssigned, cancellationToken);
                        }
                    }
                }
            }

            // ReferenceEquals is matched by name only, either bare or as a member access such as
            // `object.ReferenceEquals(a, b)`. Any two-argument method with that name is treated as
            // a null check.
            SimpleNameSyntax? name = invocation.Expression as IdentifierNameSyntax;

            if (name == null)
            {
                memberAccess = invocation.Expression as MemberAccessExpressionSyntax;
                if (memberAccess != null)
                {
                    name = memberAccess.Name;
                }
            }

            if (name != null)
            {
                if (name.Identifier.Text == "ReferenceEquals")
                {
                    if (invocation.ArgumentList.Arguments.Count == 2)
                    {
                        var left = invocation.ArgumentList.Arguments[0].Expression;
                        var right = invocation.ArgumentList.Arguments[1].Expression;

                        // Either argument may be the null literal. `ReferenceEquals(null, x)`
                        // checks `x`, and `ReferenceEquals(x, null)` checks `x` too.
                        if (left.SkipSuppressNullable().IsKind(SyntaxKind.NullLiteralExpression) && !IsVolatile(model, right))
                        {
                            SetLastNullCheckInternal(model, invocation, right, container, ignoreAssigned, cancellationToken);
                        }

                        if (right.SkipSuppressNullable().IsKind(SyntaxKind.NullLiteralExpression) && !IsVolatile(model, left))
                        {
                            SetLastNullCheckInternal(model, invocation, left, container, ignoreAssigned, cancellationToken);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only a HasValue member that TypeUtils.IsNullableMember accepts counts. The checked
        /// expression is the receiver of `.HasValue`.
        /// </summary>
        public static void SetLastNullCheck(SemanticModelAdapter model, MemberAccessExpressionSyntax memberAccess, VirtualValuesContainer container,
                                            CancellationToken cancellationToken,
                                            bool ignoreAssigned = false)
        {
            // nullableVariable.HasValue

            if (TypeUtils.IsNullableMember(model, memberAccess, "HasValue"))
                SetLastNullCheckInternal(model, memberAccess, memberAccess.Expression, container, ignoreAssigned, cancellationToken);
        }

        /// <summary>
        /// For `x?.y` the receiver `x` is the null-checked expression. It is ensured as a reference
        /// variable first so that the lookup below succeeds.
        /// </summary>
        public static void SetLastNullCheck(SemanticModelAdapter model, ConditionalAccessExpressionSyntax conditionalAccess, VirtualValuesContainer container, bool ignoreAssigned = false)
        {
            // x?.y;

            container.EnsureReferenceVariable(model, conditionalAccess.Expression);

            SetLastNullCheckInternal(model, conditionalAccess, conditionalAccess.Expression, container, ignoreAssigned);
        }

        /// <summary>
        /// When ignoreAssigned is set, a variable already marked Assigned keeps whatever check it
        /// had. Otherwise a rejected node sets LastNullCheck to null rather than leaving an older
        /// check in place.
        /// </summary>
        static void SetLastNullCheckInternal(SemanticModelAdapter model, SyntaxNode lastNullCheckNode, ExpressionSyntax variableNode, VirtualValuesContainer container, bool ignoreAssigned, CancellationToken cancellationToken = default)
        {
            var refVirtualValue = GetReferenceVirtualValue(model, container, variableNode, false, cancellationToken, true, true);
            if (ignoreAssigned && refVirtualValue.Assigned)
                return;
            refVirtualValue.LastNullCheck = IsBadNodeForLastNullCheck(lastNullCheckNode, variableNode, model) ? null : lastNullCheckNode;
        }

        #endregion

        #region Variables

        /// <summary>
        /// Gives the container every variable of the list that it lacks, with a default value: a
        /// variable the container did not track has no known value in it. Declared locals
        /// (declarators) are taken only with ensureVariableDeclarators.
        /// </summary>
        public static void EnsureVirtualVariables(SemanticModelAdapter model, VirtualValuesContainer container, List<IVirtualVariable> virtualVariables, bool ensureVariableDeclarators = false)
        {
            // Declarators are skipped unless ensureVariableDeclarators is set. Variables the
            // container already finds are left untouched, so existing values are never
            // overwritten.
            foreach (var variable in virtualVariables)
            {
                if (!ensureVariableDeclarators && variable.GetNode() is VariableDeclaratorSyntax)
                {
                    continue;
                }

                if (FindVirtualVariable(model, container, variable) is null)
                {
                    // The variable is added through CloneWithDefaultValue rather than as the
                    // instance from the list.
                    container.Add(variable.CloneWithDefaultValue());
                }
            }
        }

        /// <summary>
        /// Merges the variables of each child container into the parent. This overload uses the
        /// default flag, so declared locals of children are not brought over.
        /// </summary>
        public static void EnsureVirtualVariables(SemanticModelAdapter model, VirtualValuesContainer container, IList<VirtualValuesContainer> childContainers)
        {
            foreach (var ch in childContainers)
            {
                EnsureVirtualVariables(model, container, ch.AllVariables.ToList());
            }
        }

        #endregion

        /// <summary>
        /// Nullable members and extension methods return early. In C#, calling an extension method
        /// or a Nullable&lt;T&gt; member such as HasValue on a null receiver does not throw, so
        /// such an access proves nothing about the owner.
        /// </summary>
        public static void SetOwnersNotNull(SemanticModelAdapter model, ListEnumerable<ReferenceVariable> referenceVariables, MemberAccessExpressionSyntax memberAccess, bool ignoreAndOr, bool considerAsAssignments)
        {
            // Method calls and getting members can change states of owner variable.
            // x.Method();
            // x.Member;

            if (TypeUtils.IsNullableMemberOrExtensionMethod(model, memberAccess))
                return;

            SetOwnersNotNullForOwners(model, referenceVariables.ToList(), memberAccess, ignoreAndOr, considerAsAssignments);
        }

        public static void SetOwnersNotNull(SemanticModelAdapter model, ListEnumerable<ReferenceVariable> referenceVariables, ElementAccessExpressionSyntax elementAccess, bool ignoreAndOr, bool considerAsAssignments)
        {
            // x[y];

            SetOwnersNotNullForOwners(model, referenceVariables.ToList(), elementAccess, ignoreAndOr, considerAsAssignments);
        }

        static void SetOwnersNotNullForOwners(SemanticModelAdapter model, IList<ReferenceVariable> referenceVariables, ExpressionSyntax expression, bool ignoreAndOr, bool considerAsAssignments)
        {
            // IsInsideShortCircuitOperator, steered by ignoreAndOr, decides whether this access is
            // skipped.
            if (IsInsideShortCircuitOperator(expression, ignoreAndOr))
                return;

            var owner = GetOwner(expression);
            if (owner != null)
            {
                SetOwnerNotNullForExpression(model, referenceVariables, expression, owner,
                                                      considerAsAssignments);
            }
        }

        static void SetOwnerNotNullForExpression(SemanticModelAdapter model, IList<ReferenceVariable> referenceVariables, ExpressionSyntax originalExpression, ExpressionSyntax notNullExpression,
                                                          bool considerAsAssignments)
        {
            // When the owner is already tracked, ExcludeConstant is applied with its current
            // contract expression. The contract type is kept only if both the state and the
            // contract type are defined; otherwise Unknown is passed.
            var value = FindVirtualVariable<ReferenceVariable>(model, referenceVariables, notNullExpression);
            if (value != null)
            {
                var virtualValue = value.Value;

                virtualValue.ExcludeConstant(virtualValue.ContractExpression,
                                             virtualValue.State != VirtualState.Undefined && virtualValue.ContractType != ContractType.Undefined ?
                                             virtualValue.ContractType :
                                             ContractType.Unknown,
                                             true);

                // We must warn in cases like this:
                // a.member;
                // b = a[0];
                if (virtualValue.ContractExpression == null)
                    virtualValue.SetContract(originalExpression, ContractType.OwnerNotNull);

                // Marking the value Assigned makes a later SetLastNullCheck call with
                // ignoreAssigned leave this variable's null check alone.
                if (considerAsAssignments)
                    virtualValue.Assigned = true;
            }
            else
            {
                // An untracked owner is added only when its type is a reference type or nullable.
                // The new value starts with an OwnerNotNull contract pointing at the original
                // access.
                if (TypeUtils.IsReferenceTypeOrNullable(model.GetTypeSymbol(notNullExpression)))
                {
                    referenceVariables.Add(new ReferenceVariable(notNullExpression, GetOwner(notNullExpression),
                        new ReferenceVirtualValue(false, originalExpression, ContractType.OwnerNotNull)));
                }
            }
        }

        /// <summary>
        /// Accepts `ReferenceEquals(a, b)` and `X.ReferenceEquals(a, b)` with exactly two
        /// arguments. A `?.`-style member binding is not recognized here. The containing type is
        /// not resolved.
        /// </summary>
        public static bool IsReferenceEquals(InvocationExpressionSyntax invocation)
        {
            SimpleNameSyntax? name = null;

            if (invocation.Expression.IsKind(SyntaxKind.IdentifierName))
                name = invocation.Expression as IdentifierNameSyntax;

            if (invocation.Expression.IsKind(SyntaxKind.SimpleMemberAccessExpression))
            {
                var memberAccess = invocation.Expression as MemberAccessExpressionSyntax;
                if (memberAccess != null)
                {
                    name = memberAccess.Name;
                }
            }

            if (name != null)
            {
                if (name.Identifier.Text == "ReferenceEquals")
                {
                    return invocation.ArgumentList.Arguments.Count == 2;
                }
            }

            return false;
        }

        /// <summary>
        /// Recognizes `x.ToString()` and `x?.ToString()`. The decision rests on the type of the
        /// owner `x`, not on the resolved method.
        /// </summary>
        public static bool IsSystemToString(SemanticModelAdapter model, InvocationExpressionSyntax invocation)
        {
            // "Method" becomes not null.
            // method.ToString();
            bool IsSytemToStringExpression()
            {
                var type = model.GetTypeSymbol(GetOwner(invocation));
                if (type != null)
                {
                    // Arrays and enums always count. A type named Object or Convert never does.
                    // Otherwise the containing namespace must begin with "System" or "Microsoft".
                    // A null type or namespace yields false.
                    if (type.TypeKind == TypeKind.Array || type.TypeKind == TypeKind.Enum)
                        return true;

                    if (type.Name == "Object" || type.Name == "Convert")
                        return false;

                    var namespaceString = type.ContainingNamespace?.GetCachedSymbolString() ?? string.Empty;

                    if (namespaceString.StartsWith("System") || namespaceString.StartsWith("Microsoft"))
                        return true;
                }

                return false;
            }

            if (invocation.Expression.IsKind(SyntaxKind.SimpleMemberAccessExpression))
            {
                var memberAccess = invocation.Expression as MemberAccessExpressionSyntax;
                if (memberAccess != null)
                {
                    if (memberAccess.Name.Identifier.Text == "ToString")
                    {
                        return IsSytemToStringExpression();
                    }
                }
            }

            if (invocation.Expression.IsKind(SyntaxKind.MemberBindingExpression))
            {
                var memberBinding = invocation.Expression as MemberBindingExpressionSyntax;
                if (memberBinding != null)
                {
                    if (memberBinding.Name.Identifier.Text == "ToString")
                    {
                        return IsSytemToStringExpression();
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// The match is by method name only, through a simple member access, so `x?.ToLower()` and
        /// unrelated methods named ToLower are treated alike by the first rule and ignored by the
        /// second.
        /// </summary>
        public static bool IsToLower(InvocationExpressionSyntax invocation)
        {
            if (invocation.Expression.IsKind(SyntaxKind.SimpleMemberAccessExpression))
            {
                var memberAccess = invocation.Expression as MemberAccessExpressionSyntax;
                if (memberAccess != null)
                {
                    return memberAccess.Name.Identifier.Text == "ToLower" || memberAccess.Name.Identifier.Text == "ToLowerInvariant";
                }
            }

            return false;
        }

        /// <summary>
        /// Same name-only rule as IsToLower, for ToUpper and ToUpperInvariant.
        /// </summary>
        public static bool IsToUpper(InvocationExpressionSyntax invocation)
        {
            if (invocation.Expression.IsKind(SyntaxKind.SimpleMemberAccessExpression))
            {
                var memberAccess = invocation.Expression as MemberAccessExpressionSyntax;
                if (memberAccess != null)
                {
                    return memberAccess.Name.Identifier.Text == "ToUpper" || memberAccess.Name.Identifier.Text == "ToUpperInvariant";
                }
            }

            return false;
        }

        /// <summary>
        /// All three conditions must hold: a member-access call, at least two arguments, and a
        /// symbol resolving to a method named Concat on a type String in a namespace whose own name
        /// is System. For example, `string.Concat(a)` returns false because it has one argument.
        /// </summary>
        public static bool IsConcat(InvocationExpressionSyntax invocation, SemanticModelAdapter model)
        {
            if (invocation.Expression.IsKind(SyntaxKind.SimpleMemberAccessExpression))
            {
                // If we have a null in arguments - exception will be thrown.
                if (invocation.ArgumentList.Arguments.Count < 2)
                    return false;

                if (!(invocation.Expression is MemberAccessExpressionSyntax memberAccess))
                    return false;

                return model.TryGetSymbol<IMethodSymbol>(invocation, out var methodSymbol) &&
                       methodSymbol.ContainingNamespace.Name == "System" &&
                       methodSymbol.ContainingSymbol.Name == "String" &&
                       methodSymbol.Name == "Concat";
            }

            return false;
        }

        /// <summary>
        /// Nothing is reset when expression is null. For each variable whose contract expression
        /// lies inside the loop expression, an OwnerNotNull value is reset to default, and
        /// reference variables get ResetToDefault(false). The contract is then cleared whatever its
        /// type.
        /// </summary>
        public static void ResetContractsAfterLoop(ListEnumerable<IVirtualVariable> variables, ExpressionSyntax expression)
        {
            //If any OwnerNotNull contract variables were appeared inside
            //expression of some loop we should reset all those variables to it's
            //initial state after loop is passsed.
            foreach (var variable in variables)
            {
                if (expression?.Contains(variable.GetValue().ContractExpression) == true)
                {
                    if (variable.GetValue().ContractType == ContractType.OwnerNotNull)
                    {
                        if (variable is ReferenceVariable refVariable)
                            refVariable.Value.ResetToDefault(false);
                        else
                            variable.GetValue().ResetToDefault();
                    }

                    variable.GetValue().SetContract(null, ContractType.Undefined);
                }

                // A reference variable's Count has its own contract, which is cleared separately
                // when it also lies inside the loop expression.
                if (variable is ReferenceVariable rVar)
                {
                    if (expression?.Contains(rVar.Value.Count.ContractExpression) == true)
                        rVar.Value.Count.SetContract(null, ContractType.Undefined);
                }
            }
        }

        /// <summary>
        /// Wraps the result of value.Clone() in the variable class matching its runtime type and
        /// returns null for any other kind. A node that is not an expression reaches GetOwner as
        /// null.
        /// </summary>
        public static IVirtualVariable? GetVariableForValue(this IVirtualValue value, SyntaxNode node)
        {
            var t = value.Clone();
            var owner = GetOwner(node as ExpressionSyntax);

            switch (t)
            {
                case ReferenceVirtualValue v:
                    return new ReferenceVariable(node, owner, v);
                case StringVirtualValue v:
                    return new StringVariable(node, owner, v);
                case IntegerVirtualValue v:
                    return new IntegerVariable(node, owner, v);
                case BooleanVirtualValue v:
                    return new BooleanVariable(node, owner, v);
                case DummyVirtualValue v:
                    return new DummyVariable(node, owner, v);
                default:
                    return null;
            }
        }
    }
}
