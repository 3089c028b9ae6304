/*
 * Works out virtual values for a fixed set of framework calls met while walking syntax:
 * string.IsNullOrWhiteSpace, ReferenceEquals against null, ToString, ToUpper/ToLower,
 * string.Concat, Marshal.ThrowExceptionForHR, String.Split, Path.GetExtension and
 * Enumerable.Empty. Each handler first checks, by syntax or by the semantic model's symbol,
 * whether the invocation is the one it models, and returns false otherwise. Handlers then read
 * variables already computed for the argument or receiver nodes from Results, so those nodes must
 * be evaluated before the invocation. Most handlers append new variables to the caller's list and
 * return true. ThrowExceptionForHR instead records the node in HaltInvocations.
 */
using System.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using BelraVex.ObmeRix.Analyzer.Core.Annotations;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace BelraVex.ObmeRix.Core.VirtualValues;

public partial class VirtualValuesEvaluator : CSharpSyntaxWalker
{
    /// <summary>
    /// Produces two kinds of output: constraint variables on the checked expression, and a concrete
    /// boolean for the call when the argument's value decides it. The boolean stored is !negated
    /// when the string is null or whitespace and negated when it is not; for example, a
    /// definitely-null argument under a non-negated call yields true.
    /// </summary>
    private bool ProcessIsNullOrWhiteSpace(InvocationExpressionSyntax node,
        ref List<IVirtualVariable> values)
    {
        bool result = false;
        // Output is gathered locally and copied into values only at the end, so nothing is added
        // when no case applies.
        List<IVirtualVariable> variableList = new List<IVirtualVariable>();
        if (SyntaxNodeUtils.IsIsNullOrWhiteSpace(node))
        {
            bool negated = this.IsNegated(node);
            // Constraints are built only when the call is not an operand of a binary expression,
            // or its parent is &, &&, | or ||; inside a comparison such as IsNullOrWhiteSpace(s)
            // == flag they are skipped.
            if (!(node.ParentSkippingCasts() is BinaryExpressionSyntax) || node.ParentSkippingCasts().IsKind(SyntaxKind.BitwiseAndExpression) || node.ParentSkippingCasts().IsKind(SyntaxKind.LogicalAndExpression) || node.ParentSkippingCasts().IsKind(SyntaxKind.BitwiseOrExpression) || node.ParentSkippingCasts().IsKind(SyntaxKind.LogicalOrExpression))
                result = this.GetIsNullOrWhitespaceArgumentValues(node, variableList, negated);
            if (node.ArgumentList.Arguments.Any())
            {
                // Without a recorded result for the first argument no concrete boolean can be
                // derived, though constraints from above may already have set result.
                if (this.Results.ContainsKey(node.ArgumentList.Arguments.First().Expression))
                {
                    List<IVirtualVariable> argumentVariables = this.Results[node.ArgumentList.Arguments.First().Expression];
                    IEnumerable<ReferenceVariable> referenceVariables = argumentVariables.OfType<ReferenceVariable>();
                    // Exactly one reference variable is required; several candidates leave the
                    // answer unknown.
                    if (referenceVariables.Count<ReferenceVariable>() == 1)
                    {
                        ReferenceVirtualValue referenceVirtualValue = referenceVariables.First<ReferenceVariable>().Value;
                        // IsNull is nullable, so GetValueOrDefault treats an unknown null state as
                        // not null and falls through to the next check.
                        if (referenceVirtualValue.IsNull.GetValueOrDefault())
                        {
                            variableList.Add(VirtualValuesUtils.GetVariableForValue(new BooleanVirtualValue(!negated), node));
                            result = true;
                        }
                        else if (referenceVirtualValue.IsNull == false)
                        {
                            IEnumerable<StringVariable> stringVariables = argumentVariables.OfType<StringVariable>();
                            if (stringVariables.Count<StringVariable>() == 1)
                            {
                                StringVirtualValue stringVirtualValue = stringVariables.First<StringVariable>().Value;
                                // A single known candidate that is blank, such as "  ", makes the
                                // call true.
                                if (stringVirtualValue.Values.Count == 1 && string.IsNullOrWhiteSpace(stringVirtualValue.Values.First<string>()))
                                {
                                    variableList.Add(VirtualValuesUtils.GetVariableForValue(new BooleanVirtualValue(!negated), node));
                                    result = true;
                                }
                                else if (stringVirtualValue.Values.Count > 0 && stringVirtualValue.Values.All<string>(val => !string.IsNullOrWhiteSpace(val)))
                                {
                                    variableList.Add(VirtualValuesUtils.GetVariableForValue(new BooleanVirtualValue(negated), node));
                                    result = true;
                                }
                                else if (stringVirtualValue.NotAWhitespace)
                                {
                                    variableList.Add(VirtualValuesUtils.GetVariableForValue(new BooleanVirtualValue(negated), node));
                                    result = true;
                                }
                            }
                        }
                    }
                }
            }
        }
        if (variableList.Count > 0)
            values.AddRange((IEnumerable<IVirtualVariable>)variableList);
        return result;
    }

    /// <summary>
    /// Builds the narrowing for the branch where the check holds or fails: the checked string is
    /// either limited to null, empty or one of the listed single whitespace characters, or has all
    /// of those excluded. It returns false only when no checked expression can be found.
    /// </summary>
    private bool GetIsNullOrWhitespaceArgumentValues(
        InvocationExpressionSyntax node,
        List<IVirtualVariable> results,
        bool negated)
    {
        ExpressionSyntax expressionSyntax = (ExpressionSyntax)null;
        // With no arguments the call is in extension form, so the checked string is the receiver
        // of the member access; any other argument count except one leaves expressionSyntax null.
        if (node.ArgumentList.Arguments.Count == 0)
        {
            if (node.Expression is MemberAccessExpressionSyntax memberAccess)
                expressionSyntax = memberAccess.Expression;
        }
        if (node.ArgumentList.Arguments.Count == 1)
            expressionSyntax = node.ArgumentList.Arguments.First().Expression;
        if (expressionSyntax != null)
        {
            StringVirtualValue virtualValue = new StringVirtualValue();
            // A compile-time constant gives exactly that value, and the whitespace candidates are
            // not added.
            if (this.Model.GetConstantValue(expressionSyntax).HasValue)
                virtualValue.AppendConstant(this.Model.GetConstantValue(expressionSyntax).Value?.ToString());
            else if (negated)
            {
                virtualValue.ExcludeConstant((string)null);
                virtualValue.ExcludeConstant(string.Empty);
                virtualValue.ExcludeConstant(" ");
                virtualValue.ExcludeConstant("\t");
                virtualValue.ExcludeConstant("\n");
                virtualValue.ExcludeConstant("\v");
                virtualValue.ExcludeConstant("\f");
                virtualValue.ExcludeConstant("\r");
            }
            else
            {
                virtualValue.AppendConstant((string)null);
                virtualValue.AppendConstant(string.Empty);
                virtualValue.AppendConstant(" ");
                virtualValue.AppendConstant("\t");
                virtualValue.AppendConstant("\n");
                virtualValue.AppendConstant("\v");
                virtualValue.AppendConstant("\f");
                virtualValue.AppendConstant("\r");
            }
            List<IVirtualVariable> virtualVariableList = new List<IVirtualVariable>(2);
            // Ties the string constraint to the current contract expression so it applies only
            // where that condition holds.
            virtualValue.SetContract(this.GetContractExpression(), ContractType.Expression);
            StringVariable stringVariable = new StringVariable((SyntaxNode)expressionSyntax, VirtualValuesUtils.GetOwner(expressionSyntax), virtualValue);
            virtualVariableList.Add((IVirtualVariable)stringVariable);
            // The null comparison's results are merged in, except string variables for the same
            // variable, which would duplicate the string constraint built above.
            foreach (IVirtualVariable variable in this.CompareWithNull(expressionSyntax, negated, false))
            {
                if (!(variable is StringVariable) || !SyntaxNodeUtils.AreNodesTheSameVariable(this.Model, variable.GetNode(), (SyntaxNode)expressionSyntax, SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways, (Dictionary<SyntaxNode, SyntaxNodeUtils.NodeComparisonAnnotation>)null, (Dictionary<SyntaxNode, SyntaxNodeUtils.NodeComparisonAnnotation>)null, true))
                    virtualVariableList.Add(variable);
            }
            foreach (IVirtualVariable virtualVariable in virtualVariableList)
            {
                // For reference variables, the negated case excludes a count of zero, so the
                // string is known to be non-empty; otherwise the TaintedObject origin is removed
                // from the value.
                if (virtualVariable is ReferenceVariable referenceVariable)
                {
                    if (negated)
                        referenceVariable.Value.Count.ExcludeConstant(BigInteger.Zero, this.GetContractExpression());
                    else
                        virtualVariable.GetValue().RemoveAnnotations<OriginType>(OriginType.TaintedObject);
                }
            }
            results.AddRange((IEnumerable<IVirtualVariable>)virtualVariableList);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Only the form ReferenceEquals(x, null) or ReferenceEquals(null, x) is modelled, by
    /// delegating to CompareWithNull on the non-literal argument; comparing two non-null
    /// expressions returns false and adds nothing.
    /// </summary>
    private bool ProcessReferenceEquals(
        InvocationExpressionSyntax node,
        ref List<IVirtualVariable> values)
    {
        if (VirtualValuesUtils.IsReferenceEquals(node))
        {
            bool negated = this.IsNegated(node);
            ExpressionSyntax expression1 = node.ArgumentList.Arguments[0].Expression;
            ExpressionSyntax expression2 = node.ArgumentList.Arguments[1].Expression;
            if (expression1.Kind() == SyntaxKind.NullLiteralExpression)
            {
                values.AddRange((IEnumerable<IVirtualVariable>)this.CompareWithNull(expression2, negated, true));
                return true;
            }
            if (expression2.Kind() == SyntaxKind.NullLiteralExpression)
            {
                values.AddRange((IEnumerable<IVirtualVariable>)this.CompareWithNull(expression1, negated, true));
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// A recognised ToString call is modelled as a non-null reference; when the method's return
    /// annotation says it may contain sensitive data, the call node is added as a SensitiveData
    /// origin.
    /// </summary>
    private bool ProcessToString(
        InvocationExpressionSyntax node,
        ref List<IVirtualVariable> values)
    {
        if (VirtualValuesUtils.IsSystemToString(this.Model, node))
        {
            ReferenceVariable referenceVariable = new ReferenceVariable((SyntaxNode)node, (ExpressionSyntax)null, new ReferenceVirtualValue(false));
            CSharpMethodReturnTypeAnnotation returnTypeAnnotation = this.Model.GetMethodAnnotation(node)?.ReturnValue;
            if (returnTypeAnnotation != null && returnTypeAnnotation.MayContainSensitiveData)
                referenceVariable.Value.AppendOrigin((SyntaxNode)node, OriginType.SensitiveData);
            values.Add((IVirtualVariable)referenceVariable);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Models ToUpper and ToLower by copying the receiver's values with the requested case applied;
    /// valueCase must match the actual call, so a ToLower call passed Upper returns false.
    /// </summary>
    private bool ProcessToUpperOrProcessToLower(
        InvocationExpressionSyntax node,
        StringVirtualValueCase valueCase,
        ref List<IVirtualVariable> values)
    {
        ExpressionSyntax owner = VirtualValuesUtils.GetOwner(node);
        // Without a receiver expression there is nothing to derive from, so the call is not
        // handled.
        if (owner == null)
            return false;
        switch (valueCase)
        {
            case StringVirtualValueCase.Upper:
            case StringVirtualValueCase.Lower:
                if (valueCase == StringVirtualValueCase.Lower && !VirtualValuesUtils.IsToLower(node) || valueCase == StringVirtualValueCase.Upper && !VirtualValuesUtils.IsToUpper(node))
                    return false;
                // With no known receiver values the result is a string known only by its case,
                // plus a non-null reference.
                if (!this.Results.ContainsKey((SyntaxNode)owner) || !this.Results[(SyntaxNode)owner].Any<IVirtualVariable>())
                {
                    values.Add((IVirtualVariable)new StringVariable((SyntaxNode)node, (ExpressionSyntax)null, new StringVirtualValue(valueCase)));
                    values.Add((IVirtualVariable)new ReferenceVariable((SyntaxNode)node, (ExpressionSyntax)null, new ReferenceVirtualValue(false)));
                    return true;
                }
                List<IVirtualVariable> caseVariables = new List<IVirtualVariable>();
                foreach (IVirtualVariable ownerVariable in this.Results[(SyntaxNode)owner])
                {
                    if (ownerVariable is StringVariable stringVariable)
                    {
                        // The case is applied to a new value filled by CopyFrom rather than to the
                        // receiver's recorded value itself.
                        StringVirtualValue virtualValue = new StringVirtualValue();
                        virtualValue.CopyFrom((IVirtualValue)stringVariable.Value);
                        virtualValue.SetCaseForAllValues(valueCase);
                        caseVariables.Add((IVirtualVariable)new StringVariable((SyntaxNode)node, owner, virtualValue, stringVariable.IsConstant));
                    }
                    if (ownerVariable is ReferenceVariable referenceVariable)
                    {
                        ReferenceVirtualValue virtualValue = new ReferenceVirtualValue();
                        virtualValue.CopyFrom((IVirtualValue)referenceVariable.Value);
                        // Excluding the null constant marks the result as non-null, since the call
                        // returns a string whenever it completes.
                        virtualValue.ExcludeConstant((SyntaxNode)null);
                        caseVariables.Add((IVirtualVariable)new ReferenceVariable((SyntaxNode)node, owner, virtualValue, referenceVariable.IsConstant));
                    }
                    // A dummy receiver gives only a non-null reference, keeping its constant flag.
                    if (ownerVariable is DummyVariable dummyVariable)
                        caseVariables.Add((IVirtualVariable)new ReferenceVariable((SyntaxNode)node, owner, new ReferenceVirtualValue(false), dummyVariable.IsConstant));
                }
                values.AddRange((IEnumerable<IVirtualVariable>)caseVariables);
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Concat's result is always a non-null reference; a string value is attached only when every
    /// argument has a recorded string variable, built by folding the first string variable of each
    /// argument with the StringVirtualValue + operator.
    /// </summary>
    private bool ProcessConcat(InvocationExpressionSyntax node, ref List<IVirtualVariable> values)
    {
        if (!VirtualValuesUtils.IsConcat(node, this.Model))
            return false;
        // Any argument missing from Results makes the contents unknown, leaving just the non-null
        // reference.
        if (!node.ArgumentList.Arguments.All<ArgumentSyntax>((Func<ArgumentSyntax, bool>)(argument => this.Results.ContainsKey((SyntaxNode)argument.Expression))))
        {
            values.Add((IVirtualVariable)new ReferenceVariable((SyntaxNode)node, (ExpressionSyntax)null, new ReferenceVirtualValue(false)));
            return true;
        }
        StringVirtualValue stringVirtualValue = (StringVirtualValue)null;
        foreach (ExpressionSyntax expression in node.ArgumentList.Arguments.Select<ArgumentSyntax, ExpressionSyntax>((Func<ArgumentSyntax, ExpressionSyntax>)(argument => argument.Expression)))
        {
            // One argument without a string variable discards the partial fold, so for Concat(a,
            // b) with b unknown only the reference is added.
            if (!this.Results[(SyntaxNode)expression].Any<IVirtualVariable>((Func<IVirtualVariable, bool>)(variable => variable is StringVariable)))
            {
                stringVirtualValue = (StringVirtualValue)null;
                break;
            }
            foreach (IVirtualVariable virtualVariable in this.Results[(SyntaxNode)expression])
            {
                if (virtualVariable is StringVariable stringVariable)
                {
                    if (stringVirtualValue == (StringVirtualValue)null)
                    {
                        stringVirtualValue = stringVariable.Value;
                        break;
                    }
                    stringVirtualValue += stringVariable.Value;
                    break;
                }
            }
        }
        if (stringVirtualValue == (StringVirtualValue)null)
        {
            values.Add((IVirtualVariable)new ReferenceVariable((SyntaxNode)node, (ExpressionSyntax)null, new ReferenceVirtualValue(false)));
            return true;
        }
        values.Add((IVirtualVariable)new StringVariable((SyntaxNode)node, (ExpressionSyntax)null, stringVirtualValue));
        values.Add((IVirtualVariable)new ReferenceVariable((SyntaxNode)node, (ExpressionSyntax)null, new ReferenceVirtualValue(false)));
        return true;
    }

    /// <summary>
    /// Marks Marshal.ThrowExceptionForHR calls as halting when the first argument's lower bound is
    /// precisely known and negative; for example a range of [-5, -1] gives a minimum of -5 and the
    /// node is added to HaltInvocations. The symbol name and the containing type's full name must
    /// both match.
    /// </summary>
    private bool ProcessThrowExceptionForHR(InvocationExpressionSyntax node)
    {
        bool halts = false;
        ISymbol symbol = this.Model.GetSymbol((SyntaxNode)node.Expression);
        if (symbol?.Name != "ThrowExceptionForHR")
            return false;
        if (SymbolNameCache.GetCachedSymbolString(symbol.ContainingSymbol) != typeof(Marshal).FullName)
            return false;
        ArgumentListSyntax argumentList = node.ArgumentList;
        if (argumentList == null || !argumentList.Arguments.Any())
            return false;
        ArgumentSyntax argument = node.ArgumentList.Arguments[0];
        // Only the first variable for the argument is looked at; anything other than an
        // IntegerVariable leaves halts false.
        IntegerVariable integerVariable = this.GetVirtualVariables(argument.Expression, true, false, true).FirstOrDefault() as IntegerVariable;
        if (integerVariable?.Value.GetIsMinBoundPrecise() == true)
            halts = (int)integerVariable.Value.GetMinBound() < 0;
        if (halts)
            this.HaltInvocations.Add((SyntaxNode)node);
        return halts;
    }

    /// <summary>
    /// Models String.Split as a non-null array whose element count is bounded by the options and
    /// the count argument.
    /// </summary>
    private bool ProcessSplit(InvocationExpressionSyntax node, ref List<IVirtualVariable> values)
    {
        IMethodSymbol symbol;
        if (this.Model.TryGetSymbol<IMethodSymbol>((SyntaxNode)node, out symbol) && ((ISymbol)symbol.ContainingNamespace).Name == "System" && symbol.ContainingSymbol.Name == "String" && symbol.Name == "Split")
        {
            ReferenceVariable referenceVariable = new ReferenceVariable((SyntaxNode)node, (ExpressionSyntax)null, new ReferenceVirtualValue(false));
            SeparatedSyntaxList<ArgumentSyntax> arguments = node.ArgumentList.Arguments;
            if (arguments.Count == 0)
            {
                // Split with no arguments returns at least one element, so a count of zero is
                // excluded.
                referenceVariable.Value.Count.ExcludeConstant(BigInteger.Zero, this.GetContractExpression(), ContractType.Invocation);
            }
            else
            {
                // Defaults: at least one element and no practical upper limit; long.MaxValue here
                // means the maximum is unknown.
                BigInteger minCount = BigInteger.One;
                BigInteger maxCount = long.MaxValue;
                foreach (ArgumentSyntax argument in arguments)
                {
                    // RemoveEmptyEntries can drop every element, so the minimum falls to zero.
                    if (ContainsRemoveEmptyEntries(argument))
                    {
                        minCount = BigInteger.Zero;
                    }
                    else
                    {
                        ITypeSymbol argumentType = this.Model.GetTypeSymbol(argument.Expression);
                        bool isInt32 = argumentType != null && argumentType.SpecialType == SpecialType.System_Int32;
                        List<IVirtualVariable> argumentVariables;
                        // An int argument with one known value is taken as the maximum count; if
                        // several int arguments qualify, the last one wins.
                        if (isInt32 && this.Results.TryGetValue((SyntaxNode)argument.Expression, out argumentVariables))
                        {
                            IntegerVariable countVariable = argumentVariables.FirstOrDefault() as IntegerVariable;
                            if (countVariable != null && countVariable.Value.IsSingleValue)
                                maxCount = countVariable.Value.GetRanges().First<IntegerRange>().High;
                        }
                    }
                }
                // A count limit of zero yields an empty array, so for s.Split(',', 0) the range
                // becomes [0, 0] instead of the inconsistent [1, 0]; s.Split(',', 2) gives [1, 2].
                if (minCount == BigInteger.One && maxCount == BigInteger.Zero)
                    minCount = BigInteger.Zero;
                // The maximum is flagged precise only when a count argument actually set it.
                referenceVariable.Value.Count.SetRange(minCount, maxCount, false, maxCount != long.MaxValue);
                referenceVariable.Value.Count.SetContract(this.GetContractExpression(), ContractType.Invocation);
            }
            values.Add((IVirtualVariable)referenceVariable);
            return true;
        }
        return false;

        // Tests whether an argument is a StringSplitOptions value with one known integer whose
        // lowest bit is set, the RemoveEmptyEntries flag; RemoveEmptyEntries | TrimEntries, value
        // 3, also counts.
        bool ContainsRemoveEmptyEntries(ArgumentSyntax argument)
        {
            ISymbol optionsSymbol;
            List<IVirtualVariable> optionsVariables;
            if (this.Model.TryGetSymbol<ISymbol>(argument.Expression, out optionsSymbol) && ((ISymbol)optionsSymbol.ContainingNamespace).Name == "System" && optionsSymbol.ContainingSymbol.Name == "StringSplitOptions" && this.Results.TryGetValue((SyntaxNode)argument.Expression, out optionsVariables))
            {
                IntegerVariable integerVariable = optionsVariables.FirstOrDefault() as IntegerVariable;
                if (integerVariable != null && integerVariable.Value.IsSingleValue)
                    return (integerVariable.Value.GetRanges().First<IntegerRange>().High & BigInteger.One) != 0;
            }
            return false;
        }
    }

    /// <summary>
    /// Handles the one-parameter Path.GetExtension, matched by the innermost namespace name "IO",
    /// when the argument already has recorded results; string and reference variables are created
    /// by separate helpers, each optional.
    /// </summary>
    private bool ProcessGetExtension(InvocationExpressionSyntax node, ref List<IVirtualVariable> values)
    {
        IMethodSymbol symbol;
        if (this.Model.TryGetSymbol<IMethodSymbol>((SyntaxNode)node, out symbol) && ((ISymbol)symbol.ContainingNamespace).Name == "IO" && symbol.ContainingSymbol.Name == "Path" && symbol.Name == "GetExtension" && symbol.Parameters.Length == 1)
        {
            ArgumentSyntax argument = node.ArgumentList.Arguments[0];
            if (this.Results.ContainsKey((SyntaxNode)argument.Expression))
            {
                StringVariable virtualVariable;
                if (this.TryCreateStringVariableForGetExtension(node, argument, out virtualVariable))
                    values.Add((IVirtualVariable)virtualVariable);
                ReferenceVariable referenceVariable;
                if (this.TryCreateReferenceVariableForGetExtension(node, argument, out referenceVariable))
                    values.Add((IVirtualVariable)referenceVariable);
                // The check counts the whole list, so entries present before the call also make
                // this return true.
                return values.Count != 0;
            }
        }
        return false;
    }

    /// <summary>
    /// Enumerable.Empty is modelled as a non-null reference whose count is exactly zero.
    /// </summary>
    private bool ProcessEnumerableEmpty(InvocationExpressionSyntax node, ref List<IVirtualVariable> values)
    {
        IMethodSymbol symbol;
        if (this.Model.TryGetSymbol<IMethodSymbol>((SyntaxNode)node, out symbol) && TypeUtils.AreMethodsEqual(symbol, typeof(Enumerable), "Empty"))
        {
            ReferenceVirtualValue virtualValue = new ReferenceVirtualValue(false);
            virtualValue.Count.SetConstant(BigInteger.Zero);
            values.Add((IVirtualVariable)new ReferenceVariable((SyntaxNode)node, (ExpressionSyntax)null, virtualValue));
            return true;
        }
        return false;
    }
}
