/*
 * Looks up cached results of evaluating a called method, and binds call arguments to the callee's
 * parameters as virtual variables. GetInterproceduralResultFromCache flattens the argument values
 * and asks the method body model's cache for entries recorded for them. It then picks one entry:
 * an empty result, a lone entry with no variables, an entry made outside recursion, or an entry
 * whose recorded recursion stack fits the thread's current evaluation stack.
 * CalculateParameterVariables pairs parameters with argument values by position or by name, and
 * falls back to constant default values. It then marks each resulting value's origins with its
 * parameter node.
 */
using System.Threading;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;

namespace BelraVex.ObmeRix.Core.VirtualValues;

public partial class VirtualValuesEvaluator : CSharpSyntaxWalker {
    private InvocationResults GetInterproceduralResultFromCache(
        ISymbol methodSymbol,
        SemanticModelAdapter methodBodyModel,
        List<(List<IVirtualValue> Item1, IdentifierNameSyntax Item2)> argumentValues,
        Stack<InvocationStackItem> evaluationsStackForThread,
        IEnumerable<InvocationStackItem> stackItemsForMethod,
        InvocationStackItem currentRecursionHead,
        MemberContainingValue thisValue,
        out ConcurrentBag<InvocationResults> cachedValue
    )
    {
        // If the method has no cache, cachedValue stays null and the default result is returned;
        // the same default comes back when no entry below is chosen.
        cachedValue = null;
        var returnValue = default(InvocationResults);

        if (methodBodyModel.GetVirtualValuesFromCache(methodSymbol, out var invocationCache))
        {
            // Argument boundaries and identifier names are dropped for the cache key, so arguments
            // [[a, b], [c]] look up [a, b, c].
            var values = argumentValues.SelectMany(argValues => argValues.Item1).ToList();

            if (!invocationCache.TryGetResultForValues(values, thisValue, out cachedValue))
                return returnValue;

            // A snapshot of the bag gives a stable array for the length checks and indexing that
            // follow.
            var cache = cachedValue.ToArray();
            // Entries without a StackToRecursionHead were recorded outside recursion; this query
            // runs lazily and only in the third branch.
            var results = cache.Where(val => val.StackToRecursionHead == null);
            // An entry that exists but holds no results yields fresh empty containers rather than
            // the default value.
            if (cache.Length == 0)
            {
                returnValue.Container = new ();
                returnValue.ParameterAnnotations = new();
                returnValue.ThrowVariables = new();
            }
            else if (cache.Length == 1 && cache[0].Container.AllVariables.Count == 0)
            {
                // A single entry with no variables is taken without checking its recursion data.
                returnValue = cache[0];
            }
            else if (results.Any())
            {
                returnValue = results.First();
            }
            else
            {
                // If this method already has frames on the stack, the entry must start at the
                // current recursion head's invoking method; otherwise it must start at the method
                // itself.
                var methodToFind = stackItemsForMethod.Any() ? currentRecursionHead.InvokingMethod : methodSymbol;
                var cacheFound = false;
                foreach (var cacheItem in cache)
                {
                    if (CompareMethodSymbols(cacheItem.StackToRecursionHead?.FirstOrDefault(), methodToFind, true))
                    {
                        // Outside recursion for this method, an entry is rejected if any frame on
                        // the thread's stack appears in its full recursion stack.
                        if (stackItemsForMethod.Any() || !evaluationsStackForThread.Any(stackItem =>
                                cacheItem.FullRecursionStack?.Contains(stackItem.InvokingMethod) == true))
                        {
                            returnValue = cacheItem;
                            cacheFound = true;
                            break;
                        }
                    }
                }

                Stack<ISymbol> evaluatedStackToRecursionHead;
                // This stack-shape match is tried only when nothing matched and no recursion head
                // is active.
                if (!cacheFound && currentRecursionHead == null)
                {
                    evaluatedStackToRecursionHead = null;
                    var result = cache.FirstOrDefault(val =>
                    {
                        // Reversing before building keeps the same top frame, so this is a copy
                        // the lambda can pop from; it is rebuilt for each candidate.
                        var currentStack = new Stack<InvocationStackItem>(evaluationsStackForThread.Reverse());
                        evaluatedStackToRecursionHead = new();
                        // A candidate fits when its recursion stack has more than one method and,
                        // in reverse order after skipping one, each method matches the next popped
                        // frame. No remaining frame may be in its full recursion stack. If the
                        // frames run out first, the candidate fails.
                        if (val.StackToRecursionHead?.Count() > 1 &&
                            !val.StackToRecursionHead.Reverse().Skip(1).Any(recursionSmb =>
                            {
                                if (!currentStack.Any())
                                    return true;
                                var currentItem = currentStack.Pop();
                                evaluatedStackToRecursionHead.Push(currentItem.InvokingMethod);
                                return !CompareMethodSymbols(currentItem.InvokingMethod, recursionSmb, true);
                            })
                            && !currentStack.Any(stackItem =>
                                val.FullRecursionStack.Contains(stackItem.InvokingMethod)))
                        {
                            return true;
                        }

                        return false;
                    });

                    if (result != default)
                    {
                        returnValue = result;
                        // The top frame gets the matched recursion data and the popped methods
                        // only when both fields are unset, so existing data is kept.
                        var headEvaluationStackItem = evaluationsStackForThread.Peek();
                        if (headEvaluationStackItem.FullRecursionStack == null &&
                            headEvaluationStackItem.StackToCurrentInvocation == null)
                        {
                            headEvaluationStackItem.FullRecursionStack = result.FullRecursionStack;
                            headEvaluationStackItem.StackToCurrentInvocation = evaluatedStackToRecursionHead;
                        }
                    }
                }
            }
        }

        return returnValue;
    }

    private IVirtualValue SubstituteNullableValue(IVirtualValue value, SyntaxNode node)
    {
        // Only DummyVirtualValue instances are replaced; every other value passes through
        // unchanged.
        if (value is not DummyVirtualValue)
            return value;

        if (!Model.GetTypeSymbol(node).IsNullable())
            return value;

        // For a nullable node type the dummy becomes a ReferenceVirtualValue that keeps its
        // contract expression and type.
        return new ReferenceVirtualValue(false, value.ContractExpression, value.ContractType);
    }

    private List<(IVirtualVariable Variable, SyntaxNode ParamNode, ExpressionSyntax ArgExpr)> CalculateParameterVariables(
        ISymbol methodSymbol,
        List<SyntaxNode> parameters,
        List<(List<IVirtualValue> Item1, IdentifierNameSyntax Item2, ExpressionSyntax Item3)> argumentValues,
        out Dictionary<SyntaxNode, List<IVirtualValue>> paramsToArgVals
    )
    {
        var parametersVariables = new List<(IVirtualVariable Variable, SyntaxNode ParamNode, ExpressionSyntax ArgExpr)>();
        paramsToArgVals = new Dictionary<SyntaxNode, List<IVirtualValue>>();
        // Binding happens only when there are at least as many parameters as arguments; otherwise
        // the result is empty.
        if (parameters?.Count >= argumentValues.Count)
        {
            for (var i = 0; i < parameters.Count; i++)
            {
                bool exitFlag = false;
                var parameterNode = parameters[i];
                // For this symbol shape, the first parameter takes argument 0 by position and
                // skips both the named-argument lookup and the default-value step.
                if (i == 0 && methodSymbol is IMethodSymbol {
                        IsExtensionMethod: true,
                        IsStatic: false
                    })
                {
                    if (!argumentValues.Any())
                        continue;

                    foreach (var value in argumentValues[i].Item1)
                    {
                        var var = VirtualValuesUtils.GetVariableForValue(SubstituteNullableValue(value, parameterNode), parameterNode);
                        if (var != null)
                            parametersVariables.Add((var, parameterNode, argumentValues[i].Item3));
                    }

                    if (!paramsToArgVals.ContainsKey(parameterNode))
                        paramsToArgVals.Add(parameterNode, argumentValues[i].Item1);

                    continue;
                }

                if (i < argumentValues.Count)
                {
                    var singleArgumentValues = argumentValues[i];
                    var paramNode = parameterNode;
                    // A named argument is matched to the parameter of the same name; if none
                    // matches, paramNode is null and the argument is skipped.
                    if (singleArgumentValues is { Item2: not null })
                    {
                        paramNode = parameters.FirstOrDefault(param => SyntaxNodeUtils.AreNodesTheSameVariable(Model, singleArgumentValues.Item2, param));
                    }
                    if (paramNode is not null)
                    {
                        foreach (var value in singleArgumentValues.Item1)
                        {
                            var var = VirtualValuesUtils.GetVariableForValue(SubstituteNullableValue(value, parameterNode), paramNode);
                            if (var != null)
                            {
                                parametersVariables.Add((var, paramNode, singleArgumentValues.Item3));
                                // A positional argument that produced a variable sets exitFlag, so
                                // the default value is not added as well.
                                exitFlag = singleArgumentValues.Item2 == null;
                            }
                        }

                        if (!paramsToArgVals.ContainsKey(paramNode))
                            paramsToArgVals.Add(paramNode, singleArgumentValues.Item1);
                    }
                }

                // A default is used only when no positional variable was bound, no named argument
                // targets this parameter, and the parameter syntax has a default value.
                if (exitFlag || argumentValues.Any(argumentValue =>
                        SyntaxNodeUtils.AreNodesTheSameVariable(Model, argumentValue.Item2, parameterNode))
                    || parameterNode is not ParameterSyntax { Default: { Value: { } defaultValue } } parameter)
                {
                    continue;
                }
                
                // For example, a parameter declared as int x = 5 with no matching argument gets
                // variables built from the constant 5.
                var variables = VirtualValuesUtils.GetVariablesFromConstantExpression(defaultValue, Model, out bool success);
                if (!success || variables is null || !variables.Any())
                    continue;

                foreach (var variable in variables)
                {
                    // Variables from defaults carry a null argument expression because no argument
                    // supplied them.
                    parametersVariables.Add((VirtualValuesUtils.GetVariableForValue(variable.GetValue(), parameter), parameter, null));
                }
            }
        }

        foreach (var (variable, parameterNode, _) in parametersVariables)
        {
            var value = variable.GetValue();
            // An OriginType annotation has its Site set to the parameter only when it is the sole
            // annotation with its TypeString.
            foreach (var grouping in value.Annotations.ToLookup(annotation => annotation.TypeString))
            {
                if (!grouping.CountEqualTo(1))
                    continue;
                if (grouping.First() is VariableAnnotation<OriginType> annotation)
                    annotation.Site = parameterNode;
            }

            // For a params parameter, the null constant is excluded from the reference value under
            // an explicit contract.
            if (Model.GetSymbol(parameterNode) is IParameterSymbol { IsParams: true } && variable.GetValue() is ReferenceVirtualValue referenceValue)
                referenceValue.ExcludeConstant(null, ContractType.Explicit, true);

            value.AppendOrigin(parameterNode, OriginType.Parameter);
            // Existing Value origins are removed first, so the parameter node becomes the only
            // Value origin; the Parameter origin is appended without any removal.
            value.RemoveAnnotations(OriginType.Value);
            value.AppendOrigin(parameterNode, OriginType.Value);
        }
        return parametersVariables;
    }
}
