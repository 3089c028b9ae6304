/*
 * Turns unary expressions, `as` and `is` operators, null comparisons and a few recognised library
 * calls into lists of virtual variables, stored in Results under the syntax node they describe.
 * The visitors call the base visit before reading Results for the operand, so the operand's
 * variables are already there. If nothing can be derived, a DummyVariable is stored, so a visited
 * node that reaches the end has a non-empty list. The known-call handlers return whether they
 * matched the call and append to a caller's list. FromBase64String tags its array with a
 * StringToByteArray origin holding the source string, and ToBase64String and GetString read that
 * origin back to recover a string.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using System.Numerics;
using System;

namespace BelraVex.ObmeRix.Core.VirtualValues;

#nullable enable
public partial class VirtualValuesEvaluator : CSharpSyntaxWalker
{
    /// <summary>
    /// Builds the value of `x as T` for each reference variable on the left; left variables of any
    /// other kind produce nothing. Each result is a fresh ReferenceVirtualValue that inherits Unity
    /// destroy state and an AsCast origin from the operand.
    /// </summary>
    private void AsExpressionBinaryExpression(BinaryExpressionSyntax node, List<IVirtualVariable> listVirtualVariables, List<IVirtualVariable> leftVariables)
    {
        foreach (var leftVariable in leftVariables)
        {
            switch (leftVariable)
            {
                case ReferenceVariable leftReferenceVariable:
                {
                    var leftReferenceValue = leftReferenceVariable.Value;
                    ReferenceVirtualValue resultValue;
                    var rightType = Model.GetTypeSymbol(node.Right);
                    var declType = Model.GetTypeSymbol(node.Left);
                    // Compares the left value's known type information with the target type; the
                    // result decides whether the cast can be shown to succeed.
                    var compRes = leftReferenceValue.GetTypeInfo(rightType);
                    // An operand already known to be null or possibly null stays that way after
                    // `as`, so its null state, contract expression and contract type are carried
                    // over. Type annotations are dropped because the result has the target type.
                    if (leftReferenceValue.State == VirtualState.Set && leftReferenceValue.IsNullOrPotentialNull)
                    {
                        resultValue = new ReferenceVirtualValue(VirtualState.Set, leftReferenceValue.ValueNullState,
                            leftReferenceValue.ContractExpression, leftReferenceValue.ContractType,
                            leftReferenceValue.Annotations.WhereOrEmpty(x => x is not TypeAnnotation));
                    }
                    else if (compRes is ObjectTypeInfo.Unknown or ObjectTypeInfo.NotType or ObjectTypeInfo.PossibleNot 
                             && TypeUtils.IsEqualOrBaseType(declType, rightType) is false)
                    {
                        // The type cannot be confirmed, and the declared type is neither the
                        // target nor a base of it, so the cast may fail and `as` may yield null.
                        resultValue = new ReferenceVirtualValue(NullState.PotentialNull,
                            annotations: leftReferenceValue.Annotations.WhereOrEmpty(x => x is not TypeAnnotation or TypeAnnotation));
                    }
                    else
                    {
                        // Otherwise the cast is not shown to fail, but the result's null state is
                        // left unknown rather than copied from the operand.
                        resultValue = new ReferenceVirtualValue(NullState.Unknown,
                            annotations: leftReferenceValue.Annotations.WhereOrEmpty(x => x is not TypeAnnotation
                                                                                          or TypeAnnotation));
                    }

                    // Unity destroy state and its source are copied in all three cases, so the
                    // cast does not lose a known destroyed or alive state.
                    var unityDestroyed = leftReferenceValue.GetUnityObjDestroyState(out var sourceExpression,
                        out var sourceType);
                    resultValue.SetUnityObjDestroyState(unityDestroyed, sourceExpression, sourceType);
                    // The new value starts with no recorded access node or null check; those stay
                    // on the operand's value.
                    resultValue.LastAccessNode = null;
                    resultValue.LastNullCheck = null;
                    resultValue.AppendOrigin(node, OriginType.AsCast, leftReferenceValue);
                    // The variable is keyed to the `as` node with no owner, and keeps the
                    // operand's IsConstant flag.
                    listVirtualVariables.Add(new ReferenceVariable(node, null, resultValue,
                        leftReferenceVariable.IsConstant));
                    break;
                }
            }
        }
    }
    
    /// <summary>
    /// Delegates `x is pattern` to PatternSyntaxEvaluator, passing the left variables, both
    /// operands, the negation flag and the current contract expression, then appends whatever
    /// variables it returns.
    /// </summary>
    private void IsExpressionBinaryExpression(BinaryExpressionSyntax node, List<IVirtualVariable> listVirtualVariables,
        bool negated, List<IVirtualVariable> leftVariables)
    {
        var restricted = PatternSyntaxEvaluator.RestrictVariablesWithPattern(leftVariables, node.Left, node.Right,
            negated, Model, GetContractExpression());
        listVirtualVariables.AddRange(restricted);
    }

    /// <summary>
    /// Stores the variables for a prefix operator. Only `!`, unary `+`, unary `-`, `++` and `--`
    /// produce values; any other prefix kind falls through to the dummy.
    /// </summary>
    public override void VisitPrefixUnaryExpression(PrefixUnaryExpressionSyntax node)
    {
        // When GetConstant reports true, the visitor returns at once, without visiting children or
        // adding a Results entry here.
        if (GetConstant(node))
        {
            return;
        }

        // Children are visited first, so Results already holds the operand's variables when they
        // are read below.
        base.VisitPrefixUnaryExpression(node);
        var listVirtualVariables = new List<IVirtualVariable>();
        if (Results.ContainsKey(node.Operand))
        {
            var valuesForPassing = Results[node.Operand];
            switch (node.Kind())
            {
                // Logical not passes the operand's variable instances through unchanged; no
                // negation is applied to them here.
                case SyntaxKind.LogicalNotExpression:
                {
                    listVirtualVariables.AddRange(valuesForPassing);
                    break;
                }
                // Only integer variables survive unary plus. The new variable keeps the operand's
                // node and owner, and only the value goes through the unary operator.
                case SyntaxKind.UnaryPlusExpression:
                {
                    foreach (var value in valuesForPassing)
                    {
                        if (value is IntegerVariable integerVariable)
                        {
                            listVirtualVariables.Add(new IntegerVariable(integerVariable.Node, integerVariable.Owner,
                                +integerVariable.Value, integerVariable.IsConstant));
                        }
                    }

                    break;
                }
                // Negation is applied through the value type's unary minus operator; non-integer
                // operands are dropped, as for unary plus.
                case SyntaxKind.UnaryMinusExpression:
                {
                    foreach (var value in valuesForPassing)
                    {
                        if (value is IntegerVariable integerVariable)
                        {
                            listVirtualVariables.Add(new IntegerVariable(integerVariable.Node, integerVariable.Owner,
                                -integerVariable.Value, integerVariable.IsConstant));
                        }
                    }

                    break;
                }
                // A prefix increment evaluates to the updated value, so IncrementValue is applied
                // before the variable is stored.
                case SyntaxKind.PreIncrementExpression:
                {
                    foreach (var value in valuesForPassing)
                    {
                        if (value is IntegerVariable integerVariable)
                        {
                            listVirtualVariables.Add(new IntegerVariable(integerVariable.Node, integerVariable.Owner,
                                IntegerVirtualValue.IncrementValue(integerVariable.Value), integerVariable.IsConstant));
                        }
                    }

                    break;
                }
                // A prefix decrement works like the increment above but uses DecrementValue.
                case SyntaxKind.PreDecrementExpression:
                {
                    foreach (var value in valuesForPassing)
                    {
                        if (value is IntegerVariable integerVariable)
                        {
                            listVirtualVariables.Add(new IntegerVariable(integerVariable.Node, integerVariable.Owner,
                                IntegerVirtualValue.DecrementValue(integerVariable.Value), integerVariable.IsConstant));
                        }
                    }

                    break;
                }
            }
        }

        // Reached when the operand had no results, the operator kind is not handled, or no operand
        // variable was an integer.
        if (listVirtualVariables.Count == 0)
        {
            listVirtualVariables.Add(new DummyVariable(node, value: new DummyVirtualValue()));
        }

        Results.Add(node, listVirtualVariables);
    }

    /// <summary>
    /// Stores the variables for a postfix operator: `x++`, `x--` and the null-forgiving `x!`.
    /// </summary>
    public override void VisitPostfixUnaryExpression(PostfixUnaryExpressionSyntax node)
    {
        if (GetConstant(node))
        {
            return;
        }

        base.VisitPostfixUnaryExpression(node);
        var listVirtualVariables = new List<IVirtualVariable>();
        if (Results.ContainsKey(node.Operand))
        {
            var valuesForPassing = Results[node.Operand];
            switch (node.Kind())
            {
                // A postfix increment or decrement evaluates to the value before the update, so an
                // unmodified clone of each integer variable is stored.
                case SyntaxKind.PostDecrementExpression:
                case SyntaxKind.PostIncrementExpression:
                {
                    foreach (var value in valuesForPassing)
                    {
                        if (value is IntegerVariable integerVariable)
                        {
                            listVirtualVariables.Add(integerVariable.Clone());
                        }
                    }

                    break;
                }
                // The null-forgiving operator keeps every operand variable. Reference variables
                // are cloned and given a NullSuppressed origin pointing at the original value; the
                // clone keeps that origin off the operand's stored value.
                case SyntaxKind.SuppressNullableWarningExpression:
                {
                    foreach (var value in valuesForPassing)
                    {
                        if (value is ReferenceVariable refVar)
                        {
                            var newVar = refVar.Clone();
                            newVar.Value.AppendOrigin(node, OriginType.NullSuppressed, refVar.Value);
                            listVirtualVariables.Add(newVar);
                        }
                        else
                        {
                            listVirtualVariables.Add(value.Clone());
                        }
                    }
                    
                    break;
                }
            }
        }

        // Same fallback as the prefix visitor: unhandled kinds or missing operand results still
        // yield a dummy entry.
        if (listVirtualVariables.Count == 0)
        {
            listVirtualVariables.Add(new DummyVariable(node, value: new DummyVirtualValue()));
        }

        Results.Add(node, listVirtualVariables);
    }

    /// <summary>
    /// Returns clones of the variables recorded for an expression, narrowed for a comparison with
    /// null. Clones are used so the stored variables for the expression are not mutated.
    /// </summary>
    private List<IVirtualVariable> CompareWithNull(ExpressionSyntax expression, bool negated, bool isReferenceEquals)
    {
        var result = new List<IVirtualVariable>(1);

        if (Results.ContainsKey(expression))
        {
            foreach (var variable in Results[expression])
            {
                if (variable is ReferenceVariable referenceVariable)
                {
                    var newVariable = referenceVariable.Clone();
                    // In the negated form (a not-null result) the null constant is excluded with
                    // an explicit contract.
                    if (negated)
                    {
                        newVariable.Value.ExcludeConstant(null, ContractType.Explicit, true);
                    }
                    else if (isReferenceEquals && referenceVariable.Value.State != VirtualState.NullCondition)
                    {
                        newVariable.Value.SetConstant(false);
                    }

                    // Every reference clone gets the current contract expression, whatever branch
                    // ran above.
                    newVariable.Value.SetContract(GetContractExpression(), ContractType.Expression);
                    result.Add(newVariable);
                }
                else
                {
                    result.Add(variable.Clone());
                }
            }
        }

        // No stored results for the expression yields a single dummy, so callers always get at
        // least one variable.
        if (result.Count == 0)
        {
            result.Add(new DummyVariable(expression, value: new DummyVirtualValue()));
        }

        return result;
    }

    /// <summary>
    /// Handles a call to Convert.ToBase64String. It returns false when the symbol, name, containing
    /// type or first argument does not match; otherwise it returns true, even when the byte-array
    /// step adds nothing.
    /// </summary>
    private bool ProcessToBase64String(InvocationExpressionSyntax node, ref List<IVirtualVariable> values)
    {
        if (!Model.TryGetSymbol<IMethodSymbol>(node, out var nodeMethodSymbol))
        {
            return false;
        }

        if (!IsConcreteInvocation(nodeMethodSymbol, "ToBase64String", typeof(Convert).FullName))
        {
            return false;
        }

        var argExpressions = node.GetArgumentExpressions(Model);
        var argExpr = argExpressions.FirstOrDefault();

        if (argExpr == null)
        {
            return false;
        }

        ProcessByteArrayToStringInvocation(node, argExpr, ref values);
        return true;
    }

    /// <summary>
    /// Handles Encoding.GetString in the same way as ToBase64String: the first argument is treated
    /// as the byte array whose origin may hold a known string.
    /// </summary>
    private bool ProcessGetString(InvocationExpressionSyntax node, ref List<IVirtualVariable> values)
    {
        if (!Model.TryGetSymbol<IMethodSymbol>(node, out var nodeMethodSymbol))
        {
            return false;
        }

        if (!IsConcreteInvocation(nodeMethodSymbol, "GetString", typeof(System.Text.Encoding).FullName))
        {
            return false;
        }

        var argExpressions = node.GetArgumentExpressions(Model);
        var argExpr = argExpressions.FirstOrDefault();

        if (argExpr == null)
        {
            return false;
        }

        ProcessByteArrayToStringInvocation(node, argExpr, ref values);
        return true;
    }

    /// <summary>
    /// Recovers a string from a byte array built by FromBase64String. The first reference variable
    /// of the argument is read for StringToByteArray origins, and their string values are unioned
    /// with `|=`. For example, ToBase64String(FromBase64String(s)) yields the candidate values
    /// recorded for s.
    /// </summary>
    private void ProcessByteArrayToStringInvocation(InvocationExpressionSyntax node, ExpressionSyntax arrayArg,
        ref List<IVirtualVariable> values)
    {
        ReferenceVariable? arrayVar;
        if (Results.ContainsKey(arrayArg) &&
            Results[arrayArg].FirstOrDefault(v => v is ReferenceVariable) is ReferenceVariable arrayVariable)
        {
            arrayVar = arrayVariable;
        }
        else
        {
            return;
        }

        var origins = arrayVar.Value.FindAnnotations(OriginType.StringToByteArray);
        StringVirtualValue? valueAtSite = null;
        foreach (var origin in origins)
        {
            // The first non-null string value seeds the union; later origins are merged into it.
            if (valueAtSite == null)
            {
                valueAtSite = origin.ValueAtSite as StringVirtualValue;
            }
            else
            {
                valueAtSite |= origin.ValueAtSite as StringVirtualValue;
            }
        }

        // With no string origins, nothing is added and the caller still reports the call as
        // handled.
        if (valueAtSite == null)
        {
            return;
        }

        var resultString = VirtualValuesUtils.GetVariableForValue(valueAtSite, node) as StringVariable;
        // The null-forgiving operator relies on GetVariableForValue returning a StringVariable for
        // a StringVirtualValue. The result string's contract is the call itself.
        resultString!.Value.SetContract(node, ContractType.Explicit);

        values.Add(resultString);

        // A second, reference variable is also added. Its count is a fresh, unconstrained Int32
        // value.
        var lengthValue = new IntegerVirtualValue(SpecialType.System_Int32);
        var lengthVar = new ReferenceVirtualValue(false, null, lengthValue);
        values.Add(VirtualValuesUtils.GetVariableForValue(lengthVar, node));
    }

    /// <summary>
    /// Handles Convert.FromBase64String by making a reference value whose count is derived from the
    /// argument's candidate strings. The string value is kept as an origin for the reverse calls.
    /// </summary>
    private bool ProcessFromBase64String(InvocationExpressionSyntax node, ref List<IVirtualVariable> values)
    {
        if (!Model.TryGetSymbol<IMethodSymbol>(node, out var nodeMethodSymbol))
        {
            return false;
        }

        if (!IsConcreteInvocation(nodeMethodSymbol, "FromBase64String", typeof(Convert).FullName))
        {
            return false;
        }

        var argExpressions = node.GetArgumentExpressions(Model);
        var argExpr = argExpressions.FirstOrDefault();

        if (argExpr == null)
        {
            return false;
        }

        StringVariable? strVar;
        if (Results.ContainsKey(argExpr) &&
            Results[argExpr].FirstOrDefault(v => v is StringVariable) is StringVariable stringVariable)
        {
            strVar = stringVariable;
        }
        else
        {
            // Once the call is matched, a missing string result for the argument still counts as
            // handled but adds no variable.
            return true;
        }

        IntegerVirtualValue? lengthValue = null;
        // Each candidate string adds its character length as an explicit constant, and the lengths
        // are unioned. For example, candidates of 8 and 12 characters give a count of {8, 12}.
        foreach (var val in strVar.Value.Values)
        {
            var tmp = new IntegerVirtualValue(SpecialType.System_Int32);
            tmp.SetConstant(val.Length, node, ContractType.Explicit, true);
            if (lengthValue == null)
            {
                lengthValue = tmp;
            }
            else
            {
                lengthValue |= tmp;
            }
        }

        // No known candidate strings leaves the count as an unconstrained Int32.
        if (lengthValue == null)
        {
            lengthValue = new IntegerVirtualValue(SpecialType.System_Int32);
        }

        var refToArr = new ReferenceVirtualValue(false, null, lengthValue);
        // The origin is anchored on the argument expression and stores a clone of the string
        // value, so later changes to the string variable do not alter what
        // ProcessByteArrayToStringInvocation reads.
        refToArr.AppendOrigin(argExpr, OriginType.StringToByteArray, strVar.Value.Clone(false));

        values.Add(VirtualValuesUtils.GetVariableForValue(refToArr, node));

        return true;
    }

    /// <summary>
    /// Handles a one-argument Type.IsInstanceOfType call that returns bool. It adds a boolean
    /// result and a clone of the argument's reference variable, which can then be narrowed.
    /// </summary>
    private bool ProcessIsInstanceOfType(InvocationExpressionSyntax node, ref List<IVirtualVariable> values)
    {
        if (!Model.TryGetSymbol<IMethodSymbol>(node, out var nodeMethodSymbol))
        {
            return false;
        }

        var retType = Model.GetTypeSymbol(node);
        if (retType is null || retType.SpecialType != SpecialType.System_Boolean)
        {
            return false;
        }

        if (!IsConcreteInvocation(nodeMethodSymbol, "IsInstanceOfType", typeof(Type).FullName))
        {
            return false;
        }

        if (node.ArgumentList.Arguments.Count != 1)
        {
            return false;
        }

        // The negation state is read before the argument is examined; it only affects the
        // narrowing at the end.
        var negated = IsNegated(node);
        var arg = node.ArgumentList.Arguments.First();
        var argExpr = arg.Expression;

        ReferenceVariable? varInside;
        if (Results.TryGetValue(argExpr, out var resVar) &&
            resVar.FirstOrDefault(v => v is ReferenceVariable) is ReferenceVariable refVar)
        {
            varInside = refVar;
        }
        else
        {
            // When the argument has no reference variable, a fresh unconstrained one is created
            // and registered in Results for the argument expression. This gives later reads of
            // that expression a variable to find.
            varInside = (ReferenceVariable)VirtualValuesUtils.GetVariableForValue(new ReferenceVirtualValue(), argExpr);
            if (!Results.ContainsKey(argExpr))
            {
                Results.Add(argExpr, new List<IVirtualVariable>());
            }

            Results[argExpr].Add(varInside);
        }

        var resVarExpr = (BooleanVariable)VirtualValuesUtils.GetVariableForValue(new BooleanVirtualValue(), node);
        // The clone, not the stored argument variable, is narrowed, so the narrowing stays tied to
        // this call's result.
        var copyVarInside = varInside.Clone();
        values.Add(resVarExpr);
        values.Add(copyVarInside);

        // An argument known to be null makes IsInstanceOfType return false, so the result is
        // pinned to the constant false.
        if (varInside.Value.IsNull == true)
        {
            resVarExpr.Value.SetConstant(false, node, ContractType.Explicit, true);
        }
        else if (negated == false)
        {
            copyVarInside.Value.ExcludeConstant(node, ContractType.Expression, true);
        }

        return true;
    }

    /// <summary>
    /// Matches a method only by its name and the full name of its containing named type. Parameters
    /// are not checked, so every overload with that name is accepted.
    /// </summary>
    private bool IsConcreteInvocation(IMethodSymbol symbol, string invocName, string containingTypeName)
    {
        if (symbol is null)
        {
            return false;
        }

        if (symbol.Name != invocName)
        {
            return false;
        }

        if (symbol.ContainingSymbol is not INamedTypeSymbol nameSym ||
            nameSym.FullName() != containingTypeName)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Handles a string IsNullOrEmpty call. It can add narrowed variables for the tested
    /// expression, a constant boolean when the argument decides the result, or both. It returns
    /// true if either step produced values.
    /// </summary>
    private bool ProcessIsNullOrEmpty(InvocationExpressionSyntax node, ref List<IVirtualVariable> values)
    {
        var fromMethod = new List<IVirtualVariable>();
        var success = false;

        if (node.IsIsNullOrEmpty())
        {
            var negated = IsNegated(node);

            // Argument narrowing runs only when the call, after skipping casts, is not an operand
            // of a binary expression, or is an operand of `&`, `&&`, `|` or `||`. Inside
            // comparisons such as `==`, it is skipped.
            if (node.ParentSkippingCasts() is not BinaryExpressionSyntax
                || node.ParentSkippingCasts().IsKind(SyntaxKind.BitwiseAndExpression)
                || node.ParentSkippingCasts().IsKind(SyntaxKind.LogicalAndExpression)
                || node.ParentSkippingCasts().IsKind(SyntaxKind.BitwiseOrExpression)
                || node.ParentSkippingCasts().IsKind(SyntaxKind.LogicalOrExpression))
            {
                success = GetIsNullOrEmptyArgumentValues(node, fromMethod, negated);
            }

            // This step runs independently of the narrowing above, and reads the argument's stored
            // variables to see whether the result is already known.
            if (node.ArgumentList.Arguments.Any())
            {
                if (Results.ContainsKey(node.ArgumentList.Arguments.First().Expression) )
                {
                    var restrictedVariables = Results[node.ArgumentList.Arguments.First().Expression];
                    var referenceVariables = restrictedVariables.OfType<ReferenceVariable>();
                    // The result is decided only when exactly one reference variable exists for
                    // the argument; several candidates leave it open.
                    if (referenceVariables.Count() == 1)
                    {
                        var referenceVariable = referenceVariables.First();
                        var referenceValue = referenceVariable.Value;

                        // A known-null argument decides the call, and a boolean built from
                        // !negated is added.
                        if (referenceValue.IsNull == true)
                        {
                            fromMethod.Add(VirtualValuesUtils.GetVariableForValue(
                                new BooleanVirtualValue(!negated), node));
                            success = true;
                        }
                        else if (referenceValue.IsNull == false)
                        {
                            // For a non-null argument, exactly one string variable is required. A
                            // single empty-string candidate decides the call like null does, and a
                            // set of candidates that are all non-empty decides the opposite, using
                            // negated.
                            var stringVariables = restrictedVariables.OfType<StringVariable>();
                            if (stringVariables.Count() == 1)
                            {
                                var stringValue = stringVariables.First().Value;
                                if (stringValue.Values.Count == 1 && stringValue.Values.First() == string.Empty)
                                {
                                    fromMethod.Add(VirtualValuesUtils.GetVariableForValue(
                                        new BooleanVirtualValue(!negated), node));
                                    success = true;
                                }
                                else if (stringValue.Values.Count > 0 && stringValue.Values.All(val => !string.IsNullOrEmpty(val)))
                                {
                                    fromMethod.Add(VirtualValuesUtils.GetVariableForValue(
                                        new BooleanVirtualValue(negated), node));
                                    success = true;
                                }
                            }
                        }
                    }
                }
            }
        }

        if (fromMethod.Count != 0)
        {
            values.AddRange(fromMethod);
        }

        return success;
    }

    /// <summary>
    /// Builds the narrowed variables for the expression tested by IsNullOrEmpty and appends them to
    /// results. It returns false only when no tested expression can be found.
    /// </summary>
    private bool GetIsNullOrEmptyArgumentValues(InvocationExpressionSyntax node, List<IVirtualVariable> results,
        bool negated)
    {
        ExpressionSyntax? firstParam = null;
        // With no arguments and a member-access callee, the receiver is the tested expression, as
        // in `s.IsNullOrEmpty()`. With exactly one argument, the argument is used; two or more
        // arguments leave it null.
        if (node.ArgumentList.Arguments.Count == 0 && node.Expression is MemberAccessExpressionSyntax visitorExpression)
        {
            firstParam = visitorExpression.Expression;
        }

        if (node.ArgumentList.Arguments.Count == 1)
        {
            firstParam = node.ArgumentList.Arguments.First().Expression;
        }

        if (firstParam != null)
        {
            StringVirtualValue? value = null;
            if (Results.TryGetValue(firstParam, out var firstParamResults))
            {
                // The first stored string variable's value is cloned, so narrowing it does not
                // change the stored entry. Without one, a fresh unconstrained string value is
                // used.
                value = firstParamResults.OfType<StringVariable>().FirstOrDefault()?.Value.Clone(false);
            }

            value ??= new StringVirtualValue();

            // When negated, null and the empty string are both excluded from the candidates;
            // otherwise both are appended as possible values.
            if (negated)
            {
                value.ExcludeConstant(null, null, ContractType.Explicit, true);
                value.ExcludeConstant(string.Empty, null, ContractType.Explicit, true);
            }
            else
            {
                value.AppendConstant(null, null, ContractType.Explicit);
                value.AppendConstant(string.Empty, null, ContractType.Explicit);
            }

            var variables = new List<IVirtualVariable>(2);
            value.SetContract(GetContractExpression(), ContractType.Expression);
            var variableFromValue = new StringVariable(firstParam, VirtualValuesUtils.GetOwner(firstParam), value);
            variables.Add(variableFromValue);
            // The null comparison supplies clones of the expression's other variables. Any string
            // variable for the same variable as the tested expression is skipped, because the
            // narrowed string variable built above already stands for it.
            var comparedWithNullExpressions = CompareWithNull(firstParam, negated, false);
            foreach (var variable in comparedWithNullExpressions)
            {
                if (variable is not StringVariable ||
                    !SyntaxNodeUtils.AreNodesTheSameVariable(Model, variable.GetNode(), firstParam,
                        SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways))
                {
                    variables.Add(variable);
                }
            }

            // Reference variables in the list also get their count narrowed. When negated, a count
            // of 0 is excluded; otherwise the count is pinned to 0 and the TaintedObject origins
            // are removed.
            foreach (var variable in variables)
            {
                if (variable is ReferenceVariable refVar)
                {
                    if (negated)
                    {
                        refVar.Value.Count.ExcludeConstant(0, GetContractExpression(), ContractType.Expression, true);
                    }
                    else
                    {
                        refVar.Value.Count.SetConstant(0, GetContractExpression(), ContractType.Expression, true);
                        variable.GetValue().RemoveAnnotations(OriginType.TaintedObject);
                    }
                }
            }

            results.AddRange(variables);
            return true;
        }

        return false;
    }
}
