/*
 * Computes abstract values for C# expressions of boolean, integer, string and reference type, and
 * registers tracked variables for syntax nodes in a VirtualValuesContainer. Each type follows one
 * pattern. A private ...OrNull method answers compile-time constants directly. Otherwise it either
 * evaluates the enclosing full expression with VirtualValuesEvaluator or looks the node up among
 * the container's variables, then resets a found value for volatile expressions or through
 * ResetByRefOutArguments. Public Get... wrappers turn a null result into a fresh, unregistered
 * value, while GetOrCreate... wrappers create the value and add a variable holding it to the
 * container.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Operations;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Core.Utils;

namespace BelraVex.ObmeRix.Core.VirtualValues
{
    public static partial class VirtualValuesUtils
    {
        #region Find variables

        /// <summary>
        /// Scans linearly and keeps every variable whose node AreNodesEqual matches against node,
        /// in input order and with duplicates kept. A new list is returned, empty when nothing
        /// matches or the input is empty, and virtualVariables itself is not changed.
        /// </summary>
        public static List<IVirtualVariable> FindVirtualVariables(SemanticModelAdapter model, List<IVirtualVariable> virtualVariables, SyntaxNode node)
        {
            var virtualVariablesList = new List<IVirtualVariable>();

            foreach (var virtualVariable in virtualVariables)
            {
                if (AreNodesEqual(
                        model,
                        virtualVariable.GetNode(),
                        node))
                {
                    virtualVariablesList.Add(virtualVariable);
                }
            }

            return virtualVariablesList;
        }

        #endregion

        #region Get virtual value

        public static IReadOnlyCollection<IVirtualValue> GetVirtualValues(
            SemanticModelAdapter model,
            VirtualValuesContainer container,
            ExpressionSyntax expression,
            ITypeSymbol type,
            bool analyzeFullExpression = true,
            CancellationToken cancellationToken = default,
            bool descendOutOfInvocation = true,
            bool descendOutOfAssignment = true)
        {
            // The four flags are computed independently, so one type can satisfy several of them
            // and produce several values below.
            var specialType = type.GetSpecialType();

            var isBoolean = specialType == SpecialType.System_Boolean;
            var isString = specialType == SpecialType.System_String;
            var isInteger = specialType.IsIntegerType();
            var isRefeferenceTypeOrNullable = type.IsReferenceTypeOrNullable();

            // A string type passes both the string check and the reference check, so a string
            // expression yields a StringVirtualValue followed by a ReferenceVirtualValue, which
            // the initial capacity of 2 fits.
            if (isBoolean ||
                isString ||
                isInteger ||
                isRefeferenceTypeOrNullable)
            {
                var virtualValues = new List<IVirtualValue>(2);

                // Values are appended in a fixed order (boolean, integer, string, reference), so
                // callers that index the result rely on this order.
                if (isBoolean)
                {
                    virtualValues.Add(GetBooleanVirtualValue(
                        model,
                        container,
                        expression,
                        analyzeFullExpression,
                        cancellationToken,
                        descendOutOfInvocation,
                        descendOutOfAssignment));
                }

                if (isInteger)
                {
                    virtualValues.Add(GetIntegerVirtualValue(
                        model,
                        container,
                        expression,
                        analyzeFullExpression,
                        cancellationToken,
                        descendOutOfInvocation,
                        descendOutOfAssignment));
                }

                if (isString)
                {
                    virtualValues.Add(GetStringVirtualValue(
                        model,
                        container,
                        expression,
                        analyzeFullExpression,
                        cancellationToken,
                        descendOutOfInvocation,
                        descendOutOfAssignment));
                }

                if (isRefeferenceTypeOrNullable)
                {
                    virtualValues.Add(GetReferenceVirtualValue(
                        model,
                        container,
                        expression,
                        analyzeFullExpression,
                        cancellationToken,
                        descendOutOfInvocation,
                        descendOutOfAssignment));
                }

                return virtualValues;
            }

            // Types in none of the four categories get the shared empty array; no evaluation or
            // container lookup happens for them.
            return Array.Empty<IVirtualValue>();
        }

        /// <summary>
        /// Dispatch is on the exact type argument, so only these four concrete types reach a
        /// getter; a subclass or an interface such as IVirtualValue falls through to the factory
        /// default. descendOutOfAssignment is not exposed here, so every getter runs with its
        /// default of true. The as T cast succeeds for each matched branch because T is then the
        /// getter's own return type.
        /// </summary>
        public static T GetVirtualValue<T>(
            SemanticModelAdapter model,
            VirtualValuesContainer container,
            ExpressionSyntax expression,
            bool analyzeFullExpression = true,
            CancellationToken cancellationToken = default,
            bool descendOutOfInvocation = true)
            where T : class, IVirtualValue
        {
            var type = typeof(T);

            if (type == typeof(IntegerVirtualValue))
            {
                return GetIntegerVirtualValue(
                    model,
                    container,
                    expression,
                    analyzeFullExpression,
                    cancellationToken,
                    descendOutOfInvocation) as T;
            }

            if (type == typeof(StringVirtualValue))
            {
                return GetStringVirtualValue(
                    model,
                    container,
                    expression,
                    analyzeFullExpression,
                    cancellationToken,
                    descendOutOfInvocation) as T;
            }

            if (type == typeof(BooleanVirtualValue))
            {
                return GetBooleanVirtualValue(
                    model,
                    container,
                    expression,
                    analyzeFullExpression,
                    cancellationToken,
                    descendOutOfInvocation) as T;
            }

            if (type == typeof(ReferenceVirtualValue))
            {
                return GetReferenceVirtualValue(
                    model,
                    container,
                    expression,
                    analyzeFullExpression,
                    cancellationToken,
                    descendOutOfInvocation) as T;
            }

            // The factory default is built from expression and model alone; the container is not
            // consulted for unmatched types.
            return VirtualValuesFactory.CreateDefaultVirtualValue<T>(expression, model);
        }

        #endregion

        #region Variable

        /// <summary>
        /// Builds a fresh variable wrapper for each category of the node's type, each holding the
        /// value found in, or newly created in, the container. The wrappers in the returned list
        /// are not themselves added to the container here; registration happens only inside the
        /// GetOrCreate... calls when nothing was found. Unlike GetVirtualValues, the last check
        /// uses IsReferenceType alone, so a nullable value type gets no ReferenceVariable from this
        /// method.
        /// </summary>
        public static List<IVirtualVariable> GetOrCreateVirtualVariables(
            SemanticModelAdapter model,
            SyntaxNode node,
            VirtualValuesContainer container,
            CancellationToken cancellationToken)
        {
            var type = model.GetTypeSymbol(node);
            var specialType = type.GetSpecialType();
            // One owner is computed once and shared by every wrapper built below.
            var owner = VirtualValuesUtils.GetOwner(node);

            var virtualVariables = new List<IVirtualVariable>();

            if (specialType == SpecialType.System_Boolean)
            {
                var boolVirtualValue = GetOrCreateBooleanVirtualValue(model, container, node, cancellationToken);
                virtualVariables.Add(new BooleanVariable(node, owner, boolVirtualValue));
            }

            if (specialType.IsIntegerType())
            {
                var integerVirtualValue = GetOrCreateIntegerVirtualValue(model, container, node, cancellationToken);
                virtualVariables.Add(new IntegerVariable(node, owner, integerVirtualValue));
            }

            if (specialType == SpecialType.System_String)
            {
                var stringVirtualValue = GetOrCreateStringVirtualValue(model, container, node, cancellationToken);
                virtualVariables.Add(new StringVariable(node, owner, stringVirtualValue));
            }

            // The null-conditional comparison treats a missing type symbol as not a reference
            // type; string nodes reach both this branch and the string branch and so get two
            // variables.
            if (type?.IsReferenceType == true)
            {
                var referenceVirtualValue = GetOrCreateReferenceVirtualValue(model, container, node, cancellationToken);
                virtualVariables.Add(new ReferenceVariable(node, owner, referenceVirtualValue));
            }

            return virtualVariables;
        }

        #endregion

        #region Boolean

        /// <summary>
        /// A compile-time constant takes precedence over any tracked variable. A constant bool
        /// gives a fresh value that is registered nowhere, and a constant of any other type falls
        /// through to the final null. Without a constant, the value comes from full-expression
        /// evaluation or from a direct container lookup, depending on analyzeFullExpression.
        /// </summary>
        private static BooleanVirtualValue GetBooleanVirtualValueOrNull(
            SemanticModelAdapter model,
            VirtualValuesContainer container,
            ExpressionSyntax expression,
            bool analyzeFullExpression = true,
            CancellationToken cancellationToken = default,
            bool descendOutOfInvocation = true,
            bool descendOutOfAssignment = true)
        {
            var constantValue = model.GetConstantValue(expression);

            if (constantValue.HasValue)
            {
                // A null constant cannot be unboxed to bool, so the cast below would throw;
                // returning null lets the public wrappers substitute their default.
                if (constantValue.Value == null)
                    return null;

                // The special-type check guards the unboxing cast, so a non-bool constant such as
                // an int never reaches it.
                if (model.GetTypeSymbol(expression).GetSpecialType() == SpecialType.System_Boolean)
                {
                    return new BooleanVirtualValue((bool)constantValue.Value, expression);
                }
            }
            else
            {
                BooleanVariable variable = null;
                ExpressionSyntax fullExpression = null;

                if (analyzeFullExpression)
                {
                    // The descend flags are forwarded so callers decide how far GetFullExpression
                    // may extend; a null full expression leaves variable null and the method ends
                    // with null.
                    fullExpression = expression.GetFullExpression(
                        descendOutOfInvocation: descendOutOfInvocation,
                        descendOutOfAssignment: descendOutOfAssignment);

                    if (fullExpression != null)
                    {
                        var evaluator = new VirtualValuesEvaluator(model, fullExpression, expression, container, cancellationToken);

                        // The evaluator runs over the full expression and stops at expression,
                        // returning the variable found there. The two callbacks it receives merge
                        // one variable's value into another with & and with | respectively, each
                        // writing the combined result into the target in place through CopyFrom.
                        variable = evaluator.GetStopNodeVariable<BooleanVariable>(
                            (from, to) => to.Value.CopyFrom(from.Value & to.Value),
                            (from, to) => to.Value.CopyFrom(from.Value | to.Value));
                    }
                }
                else
                {
                    // Without full-expression analysis only variables already in the container for
                    // this node are considered, and nothing is evaluated.
                    variable = FindVirtualVariable<BooleanVariable>(model, container.BooleanVariables, expression);
                }

                if (variable != null)
                {
                    // On the lookup path, or when the flagged call returned null,
                    // GetFullExpression is retried with its default flags so the ref/out reset
                    // below still has an enclosing expression.
                    fullExpression ??= expression.GetFullExpression();

                    // Volatile takes priority: the value is reset to its default and
                    // ResetByRefOutArguments is skipped entirely.
                    if (IsVolatile(model, expression))
                    {
                        // The value is declared with volatile modifier - reset value
                        variable.Value.ResetToDefault();
                    }
                    else if (fullExpression != null)
                    {
                        ResetByRefOutArguments(model, fullExpression, expression, variable);
                    }

                    // The variable's own value object is returned, so the reset above and any
                    // later mutation by the caller act on the value the container holds.
                    return variable.Value;
                }
            }

            return null;
        }

        /// <summary>
        /// Gets Boolean virtual value for expression.
        /// </summary>
        public static BooleanVirtualValue GetBooleanVirtualValue(
            SemanticModelAdapter model,
            VisitInfoContainer visitInfoContainer,
            ExpressionSyntax expression,
            bool analyzeFullExpression = true)
        {
            // The finder gets the walker's timeout-and-global token, while the evaluation below
            // runs with the default token and default descend flags.
            var virtualValuesFinder = VirtualValuesFinder.Create(model, visitInfoContainer, expression, visitInfoContainer.Walker.TimeoutAndGlobalCancellationToken);
            var container = virtualValuesFinder.GetVirtualValuesContainer(expression);
            return GetBooleanVirtualValue(model, container, expression, analyzeFullExpression);
        }

        /// <summary>
        /// Get Boolean virtual value for expression.
        /// </summary>
        public static BooleanVirtualValue GetBooleanVirtualValue(
            SemanticModelAdapter model,
            VirtualValuesContainer container,
            ExpressionSyntax expression,
            bool analyzeFullExpression = true,
            CancellationToken cancellationToken = default,
            bool descendOutOfInvocation = true,
            bool descendOutOfAssignment = true)
        {
            var booleanVirtualValue = GetBooleanVirtualValueOrNull(model, container, expression, analyzeFullExpression, cancellationToken, descendOutOfInvocation, descendOutOfAssignment);

            // The fallback is default-constructed and not added to the container, so changes to it
            // are not seen by later lookups.
            if (booleanVirtualValue == null)
                booleanVirtualValue = new BooleanVirtualValue();

            return booleanVirtualValue;
        }

        public static BooleanVirtualValue GetOrCreateBooleanVirtualValue(
            SemanticModelAdapter model,
            VirtualValuesContainer container,
            SyntaxNode node,
            CancellationToken cancellationToken = default)
        {
            // Expressions go through constant handling and lookup and, when absent, are registered
            // with their owner; any other node goes to the declarator overload, which registers it
            // with a null owner.
            if (node is ExpressionSyntax expression)
            {
                return GetOrCreateBooleanVirtualValue(model, container, expression, cancellationToken);
            }

            return GetOrCreateBooleanVirtualValue(model, container, node);
        }

        public static BooleanVirtualValue GetOrCreateBooleanVirtualValue(
            SemanticModelAdapter model,
            VirtualValuesContainer container,
            ExpressionSyntax expression,
            CancellationToken cancellationToken = default)
        {
            // With analyzeFullExpression false only the constant and direct-lookup paths run. A
            // constant bool therefore returns a new, unregistered object on every call rather than
            // a shared one.
            var booleanVirtualValue = GetBooleanVirtualValueOrNull(
                model,
                container,
                expression,
                analyzeFullExpression: false,
                cancellationToken: cancellationToken);

            if (booleanVirtualValue == null)
            {
                // Only the not-found case adds a variable to the container, pairing the new value
                // with the expression's owner.
                booleanVirtualValue = CreateBooleanVirtualValue(model, container, expression, GetOwner(expression));
            }

            return booleanVirtualValue;
        }

        public static BooleanVirtualValue GetOrCreateBooleanVirtualValue(
            SemanticModelAdapter model,
            VirtualValuesContainer container,
            SyntaxNode declarator)
        {
            // Declarator lookups skip constant, volatile and ref/out handling entirely; a miss
            // creates and registers a value with no owner.
            var variable = FindVirtualVariable<BooleanVariable>(model, container.BooleanVariables, declarator);
            var booleanVirtualValue = variable?.Value;

            if (booleanVirtualValue == null)
            {
                booleanVirtualValue = CreateBooleanVirtualValue(model, container, declarator, null);
            }

            return booleanVirtualValue;
        }

        private static BooleanVirtualValue CreateBooleanVirtualValue(
            SemanticModelAdapter model,
            VirtualValuesContainer container,
            SyntaxNode node,
            ExpressionSyntax owner)
        {
            // The new value starts default-constructed; the container stores the BooleanVariable
            // wrapping this same object, and the object is also returned to the caller.
            var booleanVirtualValue = new BooleanVirtualValue();
            container.AddBooleanVariable(new BooleanVariable(node, owner, booleanVirtualValue));
            return booleanVirtualValue;
        }

        #endregion

        #region Integer

        /// <summary>
        /// Follows the boolean flow with two differences: a count special case resolved through a
        /// reference value, and skipCast, which is forwarded to the evaluator. Only integer-typed
        /// constants are answered directly; any other constant ends with null.
        /// </summary>
        private static IntegerVirtualValue GetIntegerVirtualValueOrNull(
            SemanticModelAdapter model,
            VirtualValuesContainer container,
            ExpressionSyntax expression,
            bool analyzeFullExpression = true,
            CancellationToken cancellationToken = default,
            bool descendOutOfInvocation = true,
            bool descendOutOfAssignment = true,
            bool skipCast = true)
        {
            // The special type is read before branching because both the constant branch and the
            // count branch use it.
            var specialType = model.GetTypeSymbol(expression).GetSpecialType();
            var constantValue = model.GetConstantValue(expression);

            if (constantValue.HasValue)
            {
                if (specialType.IsIntegerType())
                {
                    var integerVirtualValue = new IntegerVirtualValue(specialType);
                    // When ConvertToInteger yields null, the ?? falls back to the default of its
                    // result type, so the constant is set to that default rather than left unset.
                    var value = constantValue.Value.ConvertToInteger() ?? default;
                    integerVirtualValue.SetConstant(value);
                    return integerVirtualValue;
                }
            }
            else if (VirtualValuesCountHelper.IsSpecialCountCase(model, expression, out var stringExpression))
            {
                var stringVirtualValue = GetReferenceVirtualValue(
                    model,
                    container,
                    stringExpression,
                    analyzeFullExpression,
                    cancellationToken);

                // Only the maximum of the result type is used; the minimum is discarded.
                specialType.GetMinAndMaxValues(out _, out var maxValue);

                // Cloning leaves the reference value's own Count unchanged, so RestrictMaxBound,
                // called with the result type's maximum, affects only the returned copy.
                var integerVirtualValue = stringVirtualValue.Count.Clone();
                integerVirtualValue.RestrictMaxBound(maxValue);
                return integerVirtualValue;
            }
            else
            {
                IntegerVariable variable = null;
                ExpressionSyntax fullExpression = null;

                if (analyzeFullExpression)
                {
                    fullExpression = expression.GetFullExpression(
                        descendOutOfInvocation: descendOutOfInvocation,
                        descendOutOfAssignment: descendOutOfAssignment);

                    if (fullExpression != null)
                    {
                        // skipCast reaches only the evaluator; the direct-lookup path ignores it.
                        var evaluator = new VirtualValuesEvaluator(model, fullExpression, expression, container, cancellationToken, skipCast);

                        variable = evaluator.GetStopNodeVariable<IntegerVariable>(
                            (from, to) => to.Value.CopyFrom(from.Value & to.Value),
                            (from, to) => to.Value.CopyFrom(from.Value | to.Value));
                    }
                }
                else
                {
                    variable = FindVirtualVariable<IntegerVariable>(model, container.IntegerVariables, expression);
                }

                if (variable != null)
                {
                    // Same fallback to a default-flag full expression as in the boolean getter, so
                    // ref/out handling also applies after a direct lookup.
                    fullExpression ??= expression.GetFullExpression();

                    if (IsVolatile(model, expression))
                    {
                        // The value is declared with volatile modifier - reset value
                        variable.Value.ResetToDefault();
                    }
                    else if (fullExpression != null)
                    {
                        ResetByRefOutArguments(model, fullExpression, expression, variable);
                    }

                    return variable.Value;
                }
            }

            return null;
        }

        public static IntegerVirtualValue GetIntegerVirtualValue(
            SemanticModelAdapter model,
            VisitInfoContainer visitInfoContainer,
            ExpressionSyntax expression,
            CancellationToken cancellationToken = default,
            bool descendOutOfInvocation = true,
            bool skipCast = true)
        {
            // The finder receives cancellationToken, but the inner call passes no token, so
            // evaluation runs with the default token while analyzeFullExpression stays true.
            var virtualValuesFinder = VirtualValuesFinder.Create(model, visitInfoContainer, expression, cancellationToken);
            var container = virtualValuesFinder.GetVirtualValuesContainer(expression);
            return GetIntegerVirtualValue(model, container, expression, descendOutOfInvocation: descendOutOfInvocation, skipCast: skipCast);
        }

        public static IntegerVirtualValue GetIntegerVirtualValue(
            SemanticModelAdapter model,
            VirtualValuesContainer container,
            ExpressionSyntax expression,
            bool analyzeFullExpression = true,
            CancellationToken cancellationToken = default,
            bool descendOutOfInvocation = true,
            bool descendOutOfAssignment = true,
            bool skipCast = true)
        {
            var integerVirtualValue = GetIntegerVirtualValueOrNull(model, container, expression, analyzeFullExpression, cancellationToken, descendOutOfInvocation, descendOutOfAssignment, skipCast);

            if (integerVirtualValue == null)
                integerVirtualValue = new IntegerVirtualValue(model.GetTypeSymbol(expression).GetSpecialType());

            return integerVirtualValue;
        }

        public static IntegerVirtualValue GetOrCreateIntegerVirtualValue(
            SemanticModelAdapter model,
            VirtualValuesContainer container,
            SyntaxNode node,
            CancellationToken cancellationToken = default)
        {
            // Expressions take the lookup-then-register path with their owner; other nodes take
            // the declarator path with a null owner.
            if (node is ExpressionSyntax expression)
            {
                return GetOrCreateIntegerVirtualValue(model, container, expression, cancellationToken);
            }

            return GetOrCreateIntegerVirtualValue(model, container, node);
        }

        public static IntegerVirtualValue GetOrCreateIntegerVirtualValue(
            SemanticModelAdapter model,
            VirtualValuesContainer container,
            ExpressionSyntax expression,
            CancellationToken cancellationToken = default)
        {
            // With analyzeFullExpression false, a constant or count special case returns a new,
            // unregistered value, so registration below happens only when both of those and the
            // lookup yield nothing.
            var integerVirtualValue = GetIntegerVirtualValueOrNull(
                model,
                container,
                expression,
                analyzeFullExpression: false,
                cancellationToken: cancellationToken);

            if (integerVirtualValue == null)
            {
                integerVirtualValue = CreateIntegerVirtualValue(model, container, expression, GetOwner(expression));
            }

            return integerVirtualValue;
        }

        public static IntegerVirtualValue GetOrCreateIntegerVirtualValue(
            SemanticModelAdapter model,
            VirtualValuesContainer container,
            SyntaxNode declarator)
        {
            // Declarator lookup only; a miss registers a value spanning the full range of the
            // node's type.
            var variable = FindVirtualVariable<IntegerVariable>(model, container.IntegerVariables, declarator);
            var integerVirtualValue = variable?.Value;

            if (integerVirtualValue == null)
            {
                integerVirtualValue = CreateIntegerVirtualValue(model, container, declarator, null);
            }

            return integerVirtualValue;
        }

        private static IntegerVirtualValue CreateIntegerVirtualValue(
            SemanticModelAdapter model,
            VirtualValuesContainer container,
            SyntaxNode node,
            ExpressionSyntax owner)
        {
            // Both SetRange and SetBounds receive the same pair from the node's own type; for a
            // byte node, each gets the minimum and maximum that GetMinAndMaxValues reports for
            // byte.
            var specialType = model.GetTypeSymbol(node).GetSpecialType();
            specialType.GetMinAndMaxValues(out var minValue, out var maxValue);
            var integerVirtualValue = new IntegerVirtualValue(specialType);
            integerVirtualValue.SetRange(minValue, maxValue);
            integerVirtualValue.SetBounds(minValue, maxValue);
            container.AddIntegerVariable(new IntegerVariable(node, owner, integerVirtualValue));
            return integerVirtualValue;
        }

        #endregion

        #region String

        /// <summary>
        /// Matches the boolean flow except for the constant branch, which distinguishes a null
        /// literal from a string constant and can attach a concatenation origin.
        /// </summary>
        private static StringVirtualValue GetStringVirtualValueOrNull(
            SemanticModelAdapter model,
            VirtualValuesContainer container,
            ExpressionSyntax expression,
            bool analyzeFullExpression = true,
            CancellationToken cancellationToken = default,
            bool descendOutOfInvocation = true,
            bool descendOutOfAssignment = true)
        {
            var constantValue = model.GetConstantValue(expression);

            if (constantValue.HasValue)
            {
                // The null-literal check runs first and strips a null-forgiving ! through
                // SkipSuppressNullable, so both null and null! produce a value holding a single
                // null constant. A null constant written another way, such as (string)null, fails
                // this check and reaches the string branch, where it is appended as a null string.
                if (expression.SkipSuppressNullable().IsKind(SyntaxKind.NullLiteralExpression))
                {
                    var nullValue = new StringVirtualValue();
                    nullValue.AppendConstant(null, null, ContractType.Explicit);
                    return nullValue;
                }

                // A constant of another type, such as an int, fails this check and ends with null.
                if (model.GetTypeSymbol(expression).GetSpecialType() == SpecialType.System_String)
                {
                    var stringVirtualValue = new StringVirtualValue();
                    stringVirtualValue.AppendConstant((string)constantValue.Value, null, ContractType.Explicit);

                    // For a constant built with +, IncorrectConcatenationUtils examines the two
                    // operands. When it reports a match, an origin of kind
                    // ConcatenationWithoutSeparator carrying its out value is attached, in
                    // addition to the folded constant.
                    if (expression is BinaryExpressionSyntax bes &&
                        bes.IsKind(SyntaxKind.AddExpression) &&
                        IncorrectConcatenationUtils.IsIncorrectConcatenationOfConstant(
                            bes.Left,
                            bes.Right,
                            model,
                            container,
                            out var value))
                    {
                        stringVirtualValue.AppendOrigin(
                            expression,
                            OriginType.ConcatenationWithoutSeparator,
                            value);
                    }

                    return stringVirtualValue;
                }
            }
            else
            {
                StringVariable variable = null;
                ExpressionSyntax fullExpression = null;

                if (analyzeFullExpression)
                {
                    fullExpression = expression.GetFullExpression(
                        descendOutOfInvocation: descendOutOfInvocation,
                        descendOutOfAssignment: descendOutOfAssignment);

                    if (fullExpression != null)
                    {
                        var evaluator = new VirtualValuesEvaluator(model, fullExpression, expression, container, cancellationToken);

                        // As with the other types, the two callbacks merge variables with & and |
                        // in place through CopyFrom.
                        variable = evaluator.GetStopNodeVariable<StringVariable>(
                            (from, to) => to.Value.CopyFrom(from.Value & to.Value),
                            (from, to) => to.Value.CopyFrom(from.Value | to.Value));
                    }
                }
                else
                {
                    variable = FindVirtualVariable<StringVariable>(model, container.StringVariables, expression);
                }

                if (variable != null)
                {
                    // Retries GetFullExpression with default flags so the ref/out reset has an
                    // enclosing expression after a direct lookup.
                    fullExpression ??= expression.GetFullExpression();

                    if (IsVolatile(model, expression))
                    {
                        // The value is declared with volatile modifier - reset value
                        variable.Value.ResetToDefault();
                    }
                    else if (fullExpression != null)
                    {
                        ResetByRefOutArguments(model, fullExpression, expression, variable);
                    }

                    return variable.Value;
                }
            }

            return null;
        }

        public static StringVirtualValue GetStringVirtualValue(
            SemanticModelAdapter model,
            VisitInfoContainer visitInfoContainer,
            ExpressionSyntax expression,
            CancellationToken cancellationToken = default,
            bool descendOutOfInvocation = true)
        {
            // The finder uses the walker's token, while the inner call receives the
            // cancellationToken parameter and keeps analyzeFullExpression at its default of true.
            var virtualValuesFinder = VirtualValuesFinder.Create(model, visitInfoContainer, expression, visitInfoContainer.Walker.TimeoutAndGlobalCancellationToken);
            var container = virtualValuesFinder.GetVirtualValuesContainer(expression);
            return GetStringVirtualValue(model, container, expression, cancellationToken: cancellationToken, descendOutOfInvocation: descendOutOfInvocation);
        }

        public static StringVirtualValue GetStringVirtualValue(
            SemanticModelAdapter model,
            VirtualValuesContainer container,
            ExpressionSyntax expression,
            bool analyzeFullExpression = true,
            CancellationToken cancellationToken = default,
            bool descendOutOfInvocation = true,
            bool descendOutOfAssignment = true)
        {
            var stringVirtualValue = GetStringVirtualValueOrNull(model, container, expression, analyzeFullExpression, cancellationToken, descendOutOfInvocation, descendOutOfAssignment);

            if (stringVirtualValue == null)
                stringVirtualValue = new StringVirtualValue();

            return stringVirtualValue;
        }

        public static StringVirtualValue GetOrCreateStringVirtualValue(
            SemanticModelAdapter model,
            VirtualValuesContainer container,
            SyntaxNode node,
            CancellationToken cancellationToken = default)
        {
            if (node is ExpressionSyntax expression)
            {
                return GetOrCreateStringVirtualValue(model, container, expression, cancellationToken);
            }

            return GetOrCreateStringVirtualValue(model, container, node);
        }

        public static StringVirtualValue GetOrCreateStringVirtualValue(
            SemanticModelAdapter model,
            VirtualValuesContainer container,
            ExpressionSyntax expression,
            CancellationToken cancellationToken = default)
        {
            // With analyzeFullExpression false, a constant, including the null literal, returns a
            // new unregistered value, so only a lookup miss reaches the registration below.
            var stringVirtualValue = GetStringVirtualValueOrNull(
                model,
                container,
                expression,
                analyzeFullExpression: false,
                cancellationToken: cancellationToken);

            if (stringVirtualValue == null)
            {
                stringVirtualValue = CreateStringVirtualValue(model, container, expression, GetOwner(expression));
            }

            return stringVirtualValue;
        }

        public static StringVirtualValue GetOrCreateStringVirtualValue(
            SemanticModelAdapter model,
            VirtualValuesContainer container,
            SyntaxNode declarator)
        {
            // Declarator lookup only; a miss creates and registers an empty value with no owner.
            var variable = FindVirtualVariable<StringVariable>(model, container.StringVariables, declarator);
            var stringVirtualValue = variable?.Value;

            if (stringVirtualValue == null)
            {
                stringVirtualValue = CreateStringVirtualValue(model, container, declarator, null);
            }

            return stringVirtualValue;
        }

        private static StringVirtualValue CreateStringVirtualValue(
            SemanticModelAdapter model,
            VirtualValuesContainer container,
            SyntaxNode node,
            ExpressionSyntax owner)
        {
            // Unlike integers, no range or bounds are set; the value starts default-constructed
            // before it is registered.
            var stringVirtualValue = new StringVirtualValue();
            container.AddStringVariable(new StringVariable(node, owner, stringVirtualValue));
            return stringVirtualValue;
        }

        #endregion
    }
}
