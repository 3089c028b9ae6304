/*
 * Derives virtual values for invocation expressions from the invoked method's annotation and from
 * a fixed set of recognized library calls. CheckAnnotaionVisitInvocationExpression builds the
 * result variables of an annotated call: Path.Combine values, Random.Next ranges, integer lower
 * bounds (narrowed for string IndexOf and IndexOfAny), null state, taint and sensitive-data
 * origins, and copied collection counts. TransferAnnotationFromParameterToRefOrOut copies a taint
 * read from a parameter onto the variables of ref or out arguments. CheckForWellKnownInvocations
 * runs a chain of handlers and stops at the first one that claims the call. All of this reads and
 * writes the shared Results map from expressions to variables and resolves annotations and types
 * through Model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using System.Runtime.CompilerServices;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Annotations;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Core.VirtualValues;

namespace BelraVex.ObmeRix.Core.VirtualValues;

/// <summary>
/// Represents a class for evaluating virtual values in a syntax tree.
/// </summary>
public partial class VirtualValuesEvaluator : CSharpSyntaxWalker {
    /// <summary>
    /// Acts only when the call has an annotation and a taint can be read from one of its
    /// parameters. Both early returns leave Results unchanged.
    /// </summary>
    private void TransferAnnotationFromParameterToRefOrOut(InvocationExpressionSyntax node) {
        var methodAnnotation = Model.GetMethodAnnotation(node, true);
        if (methodAnnotation == null) {
            return;
        }

        if (!TryGetTaintAnnotationFromParameter(node, methodAnnotation, out var taintAnnotation)) {
            return;
        }

        AppendTaintAnnotationToRefOrOutParmeter(node, methodAnnotation, taintAnnotation);
        return;

        // Walks every argument annotation flagged RefOrOutTaint and gives the matching call-site
        // argument a tainted variable, reusing variables already held in Results where possible.
        void AppendTaintAnnotationToRefOrOutParmeter(
            InvocationExpressionSyntax o,
            CSharpMethodAnnotation methodAnnotation,
            VariableAnnotation<OriginType> taintAnnotation) {
            foreach (var argAnnotation in methodAnnotation.Arguments) {
                if (!argAnnotation.RefOrOutTaint) {
                    continue;
                }

                // Skips annotations whose index has no written argument. For example, an
                // annotation index of 2 on a call with two arguments gives 2 <= 2, so it is
                // skipped instead of indexing past the list.
                if (o.ArgumentList.Arguments.Count <= argAnnotation.ArgumentIndex) {
                    continue;
                }

                var argumentExpression = o.ArgumentList.Arguments[argAnnotation.ArgumentIndex].Expression;
                // Only the first integer or reference variable of the argument receives the taint.
                // A reference variable paired with a TaintAnnotation takes its originating node
                // and sanitization type through AppendTaintAnnotation. Any other pairing appends
                // the result of Copy() to the variable's value.
                if (Results.TryGetValue(argumentExpression, out var referedVariables)) {
                    var variable = referedVariables!.Where(variable => {
                            return variable is IntegerVariable or ReferenceVariable;
                        })
                        .FirstOrDefault();
                    if (variable != null) {
                        if (variable is ReferenceVariable refVariable &&
                            taintAnnotation is TaintAnnotation taintVariable) {
                            refVariable.Value.AppendTaintAnnotation(
                                taintVariable.OriginatingNode,
                                taintVariable.SanitizationType);
                        } else {
                            variable.GetValue()!.AppendAnnotations([taintAnnotation.Copy()!]);
                        }
                    } else {
                        // The expression has variables but none is integer or reference, so a new
                        // one is built from the argument's type and added to that same list.
                        if (TryCreateRefOrOutVariable(argumentExpression,
                                Model.GetTypeSymbol(argumentExpression), taintAnnotation, out var newVariable)) {
                            referedVariables.Add(newVariable);
                        }
                    }
                } else {
                    // The expression has no entry in Results yet, so it gets a new one-element
                    // list.
                    if (TryCreateRefOrOutVariable(argumentExpression,
                            Model.GetTypeSymbol(argumentExpression), taintAnnotation, out var newVariable)) {
                        Results.Add(argumentExpression, [newVariable]);
                    }
                }
            }
        }
    }

    /// <summary>
    /// The argument expression must already be a key in Results, because it is read by indexer
    /// rather than TryGetValue. The result keeps the State and ValueNullState of the argument's
    /// first reference value, takes an invocation contract, and is bound to the call node and its
    /// caller.
    /// </summary>
    private bool TryCreateReferenceVariableForGetExtension(InvocationExpressionSyntax node, ArgumentSyntax arg,
        out ReferenceVariable? returnedVirtualVariable) {
        var expressionVariables = Results[arg.Expression];
        var expressionReferenceVariable = expressionVariables.OfType<ReferenceVariable>().FirstOrDefault();
        var refVirtualValue = expressionReferenceVariable?.Value;
        if (refVirtualValue == null) {
            returnedVirtualVariable = null;
            return false;
        }

        var refVirtualValueTmp = new ReferenceVirtualValue(refVirtualValue.State,
            refVirtualValue.ValueNullState, GetContractExpression(), ContractType.Invocation);
        returnedVirtualVariable =
            new ReferenceVariable(node, SyntaxNodeUtils.GetCaller(node), refVirtualValueTmp);
        return true;
    }

    /// <summary>
    /// The argument must already be in Results. This fails when the argument has no string variable
    /// or when that variable holds no known values, so the caller can fall back to other handling.
    /// </summary>
    private bool TryCreateStringVariableForGetExtension(InvocationExpressionSyntax node, ArgumentSyntax arg,
        out StringVariable? returnedVirtualVariable) {
        var expressionVariables = Results[arg.Expression];
        var expressionStringVariable = expressionVariables.OfType<StringVariable>().FirstOrDefault();
        var stringVirtualValue = expressionStringVariable?.Value;
        if (stringVirtualValue == null || stringVirtualValue.Values.Count == 0) {
            returnedVirtualVariable = null;
            return false;
        }

        // The case is Unknown because an extension keeps none of the letter-case facts of the
        // source path.
        var retVal = new StringVirtualValue(stringVirtualValue.State,
            StringVirtualValueCase.Unknown, GetContractExpression(), ContractType.Invocation);

        // The following piece of code is to avoid path.GetExtension throwing error
        var invalidChars = Path.GetInvalidPathChars();
        // Each known value becomes one constant. For example, {"a.txt", "b"} yields ".txt" and "",
        // and a null value yields null. If every value is skipped, the variable is still returned
        // with no constants.
        foreach (var path in stringVirtualValue.Values) {
            if (path != null) {
                if (path.Any(x => invalidChars.Contains(x))) {
                    continue;
                }
            }

            retVal.AppendConstant(Path.GetExtension(path), node, ContractType.Invocation);
        }

        returnedVirtualVariable = new StringVariable(node, SyntaxNodeUtils.GetCaller(node), retVal);
        return true;
    }

    /// <summary>
    /// Order matters: the first handler that returns true ends the search. ToUpper is tried before
    /// ToLower. ProcessThrowExceptionForHR takes no list, so when it claims the call, variables
    /// stays empty. The list is passed by ref, so a handler may replace it.
    /// </summary>
    private bool CheckForWellKnownInvocations(InvocationExpressionSyntax node, out List<IVirtualVariable> variables) {
        variables = new List<IVirtualVariable>();
        if (ProcessGetString(node, ref variables)) {
            return true;
        }

        if (ProcessToBase64String(node, ref variables)) {
            return true;
        }

        if (ProcessFromBase64String(node, ref variables)) {
            return true;
        }

        if (ProcessIsInstanceOfType(node, ref variables)) {
            return true;
        }

        if (ProcessIsNullOrEmpty(node, ref variables)) {
            return true;
        }

        if (ProcessIsNullOrWhiteSpace(node, ref variables)) {
            return true;
        }

        if (ProcessReferenceEquals(node, ref variables)) {
            return true;
        }

        if (ProcessToString(node, ref variables)) {
            return true;
        }

        if (ProcessToUpperOrProcessToLower(node, StringVirtualValueCase.Upper, ref variables)) {
            return true;
        }

        if (ProcessToUpperOrProcessToLower(node, StringVirtualValueCase.Lower, ref variables)) {
            return true;
        }

        if (ProcessConcat(node, ref variables)) {
            return true;
        }

        if (ProcessThrowExceptionForHR(node)) {
            return true;
        }

        if (ProcessSplit(node, ref variables)) {
            return true;
        }

        if (ProcessGetExtension(node, ref variables)) {
            return true;
        }

        if (ProcessEnumerableEmpty(node, ref variables)) {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns true when at least one variable was produced. The Random.Next branch always returns
    /// true. The Path.Combine branch does not return, so annotations on its return value can still
    /// add more variables.
    /// </summary>
    public bool CheckAnnotaionVisitInvocationExpression(InvocationExpressionSyntax node,
        out List<IVirtualVariable> annotatedValues) {
        var invokedMethodAnnotation = Model.GetMethodAnnotation(node, true);
        annotatedValues = [];
        if (invokedMethodAnnotation == null)
            return false;

        if (invokedMethodAnnotation.NamespaceName == "System.IO" &&
            invokedMethodAnnotation.ClassName == nameof(Path) &&
            invokedMethodAnnotation.MethodName == "Combine") {
            EvaluatePathCombine(node, out var pathVariable);
            annotatedValues.Add(pathVariable);
        }

        // Random.Next gets a range with a lower bound of zero. Next(5, 10) gives [5, 9] from the
        // first argument's minimum and the second's maximum minus one. Next(10) gives [0, 9].
        // Next() gives [0, int.MaxValue - 1]. The lower bound counts as precise only in the
        // two-argument form.
        if (invokedMethodAnnotation.NamespaceName == "System" && invokedMethodAnnotation.ClassName == "Random" &&
            invokedMethodAnnotation.MethodName == "Next") {
            // https://msdn.microsoft.com/en-us/library/9b3ta19y(v=vs.110).aspx
            var minValue = new IntegerVirtualValue(SpecialType.System_Int64);
            minValue.SetConstant(BigInteger.Zero, null, ContractType.Explicit, true);
            IntegerVirtualValue? maxBoundInstance = null;
            if (invokedMethodAnnotation.Arguments.Count > 0 && node.ArgumentList?.Arguments.Count > 0) {
                var hasDoubleArgs = node.ArgumentList.Arguments.Count > 1;
                var arguments = node.ArgumentList.Arguments;
                var firstVariable =
                    hasDoubleArgs
                        ? VirtualValuesUtils.GetOrCreateIntegerVirtualValue(Model, Containers.Last(),
                            arguments[0].Expression, _cancellationToken)
                        : minValue;
                var secondVariable = VirtualValuesUtils.GetOrCreateIntegerVirtualValue(Model, Containers.Last(),
                    arguments[hasDoubleArgs ? 1 : 0].Expression, _cancellationToken);
                maxBoundInstance = new IntegerVirtualValue(firstVariable.Type);
                maxBoundInstance.SetRange(firstVariable.GetMinBound(),
                    secondVariable.GetMaxBound() - BigInteger.One, hasDoubleArgs && firstVariable.IsInPreciseRange(firstVariable.GetMinBound()),
                    secondVariable.IsInPreciseRange(secondVariable.GetMinBound()));
            } else if (invokedMethodAnnotation.Arguments.Count == 0) {
                maxBoundInstance = new IntegerVirtualValue(SpecialType.System_Int32);
                maxBoundInstance.SetRange(minValue.GetMinBound(), maxBoundInstance.GetMaxBound() - BigInteger.One, 
                    true, true);
            }
            
            annotatedValues.Add(new IntegerVariable(node, null, maxBoundInstance));
            return true;
        }

        // With no return-value annotation, only the Path.Combine result can make this true.
        if (invokedMethodAnnotation.ReturnValue == null)
            return annotatedValues.Any();
        var minValueAttribute = invokedMethodAnnotation.ReturnValue.MinValue;
        var retTypeSmb = Model.GetTypeSymbol(node);
        // Overrides that have declaring syntax references are skipped, so only non-overrides and
        // overrides without source take the annotated minimum. A non-integer return type falls
        // back to Int32. The range runs from the annotated minimum, for example -1, up to the
        // type's maximum. Item2 is the lower-bound precision flag, and the upper bound is marked
        // imprecise.
        if (minValueAttribute != null && Model.TryGetSymbol<ISymbol>(node, out var smb)) {
            if (!smb.IsOverride || smb.TryGetDeclaringSyntaxReferences(out _) != true) {
                var type = retTypeSmb.GetSpecialType();
                if (!type.IsIntegerType()) {
                    type = SpecialType.System_Int32;
                }
                var value = new IntegerVirtualValue(type);
                value.SetRange(new BigInteger(minValueAttribute.Item1), value.GetMaxBound(), minValueAttribute.Item2,
                    false);
                if (invokedMethodAnnotation.NamespaceName == "System" &&
                    invokedMethodAnnotation.ClassName == nameof(String) &&
                    invokedMethodAnnotation.MethodName == "IndexOf") {
                    EvaluateStringIndexOf(node, value);
                } else if (invokedMethodAnnotation.NamespaceName == "System"
                           && invokedMethodAnnotation.ClassName == nameof(String)
                           && invokedMethodAnnotation.MethodName == "IndexOfAny"
                           && node.ArgumentList?.Arguments.Count > 1) {
                    // Only the overload whose second argument is an Int32 start index narrows the
                    // range. Other second-argument types keep the annotated minimum unchanged.
                    var arguments = node.ArgumentList.Arguments;
                    var secondArgument = arguments[1].Expression;
                    var secondArgumentType = Model.GetTypeSymbol(secondArgument);
                    if (TypeUtils.GetSpecialType(secondArgumentType) == SpecialType.System_Int32) {
                        var startIndex = VirtualValuesUtils.GetOrCreateIntegerVirtualValue(Model, Containers.Last(),
                            secondArgument, _cancellationToken);
                        EvaluateIndexOfFromStartIndex(value, startIndex);
                    }
                }
                annotatedValues.Add(new IntegerVariable(node, null, value));
            }
        }
        
        // A reference or nullable result that may be a default null goes to
        // CheckAndSetDefaultAnnotation. Otherwise an IsNotNull annotation adds a fresh reference
        // variable for the call.
        if (invokedMethodAnnotation.ReturnValue.CanReturnDefaultNullValue &&
            retTypeSmb.IsReferenceTypeOrNullable()) {
            CheckAndSetDefaultAnnotation(node, annotatedValues);
        } else if (invokedMethodAnnotation.ReturnValue.IsNotNull) {
            annotatedValues.Add(new ReferenceVariable(node, null, new ReferenceVirtualValue(false)));
        }

        // Taint and sensitive origins are attached to variables already in the list when one of
        // the right kind exists. These steps therefore come after the null and minimum-bound
        // handling, so they can decorate those variables instead of adding duplicates.
        if (invokedMethodAnnotation.ReturnValue.TaintedDataSource) {
            SetTaintAnnotationsForAnnotatedInvocationRetValue(node, retTypeSmb, annotatedValues);
        }

        if (invokedMethodAnnotation.ReturnValue.MayContainSensitiveData) {
            SetSensitiveAnnotationsForAnnotatedInvocationRetValue(node, retTypeSmb, annotatedValues);
        }

        // The source collection is the argument flagged TargetCollection, or else the caller when
        // its type implements IEnumerable. Its first reference variable's count is copied into the
        // returned reference variable. If there is no returned reference variable, a clone of the
        // count goes into a new reference with unknown null state.
        if (invokedMethodAnnotation.ReturnValue.NewCollectionWithTheSameCount) {
            ExpressionSyntax? collectionExpression = null;
            var collectionArgumentAnnotation =
                invokedMethodAnnotation.Arguments.FirstOrDefault(a => a.TargetCollection);
            if (collectionArgumentAnnotation != null) {
                collectionExpression = node.ArgumentList!.Arguments[collectionArgumentAnnotation.ArgumentIndex]
                    .Expression;
            } else {
                var caller = SyntaxNodeUtils.GetCaller(node);
                if (caller != null) {
                    var callerType = Model.GetTypeSymbol(caller);
                    if (callerType != null && callerType.AllInterfaces.Any(i =>
                            i.FullName() == typeof(System.Collections.IEnumerable).FullName)) {
                        collectionExpression = caller;
                    }
                }
            }

            if (collectionExpression != null && Results.ContainsKey(collectionExpression)) {
                var collectionVariable = Results[collectionExpression].FirstOrDefault(v => v is ReferenceVariable) as ReferenceVariable;
                if (collectionVariable != null) {
                    var returnedCollectionVariable = annotatedValues.FirstOrDefault(v => v is ReferenceVariable) as ReferenceVariable;
                    if (returnedCollectionVariable == null) {
                        var unknownSizeReference = new ReferenceVirtualValue(NullState.Unknown, node,
                            collectionVariable.Value.Count.Clone(false), ContractType.Explicit);
                        var variable = unknownSizeReference.GetVariableForValue(node);
                        annotatedValues.Add(variable);
                    } else {
                        returnedCollectionVariable.Value.Count.CopyFrom(collectionVariable.Value.Count);
                    }
                }
            }
        }

        return annotatedValues.Any();
    }

    /// <summary>
    /// Handles three return kinds in turn: reference or nullable, string, and integer. Each kind
    /// reuses the first variable of that kind in the list or adds a new one carrying a
    /// TaintedObject origin at this call. Both of the first two blocks run when their conditions
    /// both hold. A new integer variable takes the return's special type.
    /// </summary>
    private void SetTaintAnnotationsForAnnotatedInvocationRetValue(InvocationExpressionSyntax node,
        ITypeSymbol? retTypeSmb, List<IVirtualVariable> annotatedValues) {
        if (retTypeSmb.IsReferenceTypeOrNullable()) {
            var expr = new ReferenceVariable(node, null, new ReferenceVirtualValue());
            var variable = annotatedValues.FirstOrDefault(v => v is ReferenceVariable);
            if (variable is ReferenceVariable referenceVariable) {
                referenceVariable.Value.AppendOrigin(node, OriginType.TaintedObject);
            } else {
                expr.Value.AppendOrigin(node, OriginType.TaintedObject);
                annotatedValues.Add(expr);
            }
        }

        if (retTypeSmb is { SpecialType: SpecialType.System_String }) {
            var expr = new StringVariable(node, null, new StringVirtualValue());
            var variable = annotatedValues.FirstOrDefault(v => v is StringVariable);
            if (variable is StringVariable referenceVariable) {
                referenceVariable.Value.AppendOrigin(node, OriginType.TaintedObject);
            } else {
                expr.Value.AppendOrigin(node, OriginType.TaintedObject);
                annotatedValues.Add(expr);
            }
        }

        if ((retTypeSmb?.SpecialType).IsIntegerType()) {
            var variable = annotatedValues.FirstOrDefault(val => val is IntegerVariable);
            if (variable != null) {
                if (variable.GetValue() is IntegerVirtualValue { } intValue) {
                    intValue.AppendOrigin(node, OriginType.TaintedObject);
                }
            } else {
                var newVar = new IntegerVirtualValue(retTypeSmb!.SpecialType);
                newVar.AppendOrigin(node, OriginType.TaintedObject);
                annotatedValues.Add(new IntegerVariable(node, null, newVar));
            }
        }
    }

    /// <summary>
    /// Same reuse-or-add pattern as the taint step, but with a SensitiveDataSource origin. Integer
    /// returns get no sensitive marking.
    /// </summary>
    private void SetSensitiveAnnotationsForAnnotatedInvocationRetValue(InvocationExpressionSyntax node,
        ITypeSymbol? retTypeSmb, List<IVirtualVariable> annotatedValues) {
        if (retTypeSmb.IsReferenceTypeOrNullable()) {
            var expr = new ReferenceVariable(node, null, new ReferenceVirtualValue());
            var variable = annotatedValues.FirstOrDefault(v => v is ReferenceVariable);
            if (variable is ReferenceVariable referenceVariable) {
                referenceVariable.Value.AppendOrigin(node, OriginType.SensitiveDataSource);
            } else {
                expr.Value.AppendOrigin(node, OriginType.SensitiveDataSource);
                annotatedValues.Add(expr);
            }
        }

        if (retTypeSmb is { SpecialType: SpecialType.System_String }) {
            var expr = new StringVariable(node, null, new StringVirtualValue());
            var variable = annotatedValues.FirstOrDefault(v => v is StringVariable);
            if (variable is StringVariable referenceVariable) {
                referenceVariable.Value.AppendOrigin(node, OriginType.SensitiveDataSource);
            } else {
                expr.Value.AppendOrigin(node, OriginType.SensitiveDataSource);
                annotatedValues.Add(expr);
            }
        }
    }

    /// <summary>
    /// Adds a reference variable with a DefaultNullValue origin only when Model finds no body for
    /// the call. The caller's known element count decides the outcome: an empty count adds nothing,
    /// and a count of exactly [0, 0] makes the result Maybe null. In every other case the result is
    /// NotNull, including when there is no caller or no known count.
    /// </summary>
    private void CheckAndSetDefaultAnnotation(InvocationExpressionSyntax node, List<IVirtualVariable> annotatedValues) {
        var body = Model.GetBodyForExpression(node, false, out _, out _, out _);
        if (body != null) {
            return;
        }

        var caller = SyntaxNodeUtils.GetCaller(node);
        var nullable = false;
        if (caller is not null) {
            var count = GetValueFromResults<ReferenceVirtualValue>(caller!)?.Count;
            if (count != null) {
                if (count.Empty()) {
                    return;
                }
                var methodName = node.GetMethodName();
                if (methodName == null) {
                    return;
                }

                // For a caller with count [2, 5], x.FirstOrDefault() returns before adding
                // anything, because an element is known to exist. x.FirstOrDefault(pred) adds a
                // NotNull reference. SingleOrDefault without arguments returns early only when the
                // count is exactly [1, 1].
                var minBound = count.GetMinBound();
                var maxBound = count.GetMaxBound();
                if (minBound == 0 && maxBound == 0) {
                    nullable = true;
                }

                if (methodName.Contains("FirstOrDefault") || methodName.Contains("LastOrDefault")) {
                    // When ArgumentList is null, the comparison with false fails, so the early
                    // return is not taken.
                    if (minBound > 0 && node.ArgumentList?.Arguments.Any() == false) {
                        return;
                    }
                } else if (methodName.Contains("SingleOrDefault") && minBound == 1 && maxBound == 1) {
                    if (node.ArgumentList?.Arguments.Any() == false) {
                        return;
                    }
                }
            }
        }

        var retVal = new ReferenceVirtualValue(
            nullable ? NullState.Maybe : NullState.NotNull,
            null, ContractType.Explicit);
        retVal.AppendOrigin(node, OriginType.DefaultNullValue);
        annotatedValues.Add(new ReferenceVariable(node, null, retVal));
    }
}
