/*
 * Carries the results of analysing a called method back to its call site. Utilization annotations
 * on the callee's parameters are attached to the virtual values of the matching arguments, and
 * parameter member values and thrown-condition variables are re-keyed to argument expressions.
 * Instance member values are cloned and stored. Results are kept in the evaluator's dictionaries
 * keyed by the invocation node (Annotations, ArgumentMembers, ThrowVariables, InstanceValues), and
 * each section adds to them only where entries are missing or lists already exist. The LINQ
 * helpers either create or tag variables with a LazyLinqCallResult annotation so analyzers can
 * treat lazily evaluated calls separately.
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
  public partial class VirtualValuesEvaluator : CSharpSyntaxWalker
  {
    /// <summary>
    /// Parameters are matched to call arguments with AreNodesTheSameVariable using
    /// CompareByValueAlways, and paramNodesToArgVals is passed to each Restore step so that
    /// parameter-origin annotations are rewritten in terms of the caller's argument values.
    /// </summary>
    private void AppendInderectResults(SyntaxNode invocationNode
      , HashSet<VariableAnnotation<UtilizationEventType>> annotations
      , List<IVirtualVariable> throwVariables
      , List<(IVirtualVariable node, SyntaxNode paramNode, ExpressionSyntax argumentNode)> parameterVariables
      , List<(
        List<IVirtualValue> values,
        IdentifierNameSyntax argumentNode,
        ExpressionSyntax argumentValueExpression)> argumentValuePairs
      , IList<(SyntaxNode paramNode, MemberContainingValue paramMemberInstanceValues)>? paramMemberValues
      , Dictionary<ISymbol, List<IVirtualValue>>? instanceMemberVals
      , Dictionary<SyntaxNode, List<IVirtualValue>> paramNodesToArgVals)
    {
      List<IVirtualVariable>? invocationNodeVarList = null;
      // The per-invocation list is only fetched or created when there are annotations; with none
      // the loop below never runs, so a null list is never dereferenced.
      if (annotations.Count > 0)
      {
        if (Annotations.ContainsKey(invocationNode))
        {
          invocationNodeVarList = Annotations[invocationNode];
        }
        else
        {
          invocationNodeVarList = new List<IVirtualVariable>();
          Annotations.Add(invocationNode, invocationNodeVarList);
        }
      }

      foreach (var annotation in annotations)
      {
        // ComparedToZero events are not propagated to arguments.
        if (annotation.Type == UtilizationEventType.ComparedToZero)
        {
          continue;
        }

        // When no parameter matches, FirstOrDefault yields a default tuple whose argumentNode is
        // null, and the annotation is skipped.
        var annotatedArg = parameterVariables.FirstOrDefault(pair =>
          SyntaxNodeUtils.AreNodesTheSameVariable(Model, pair.paramNode, annotation.OriginatingNode,
            SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways)).argumentNode;

        if (annotatedArg is null)
        {
          continue;
        }

        List<IVirtualValue>? valuesToAppend = null;

        // Variables already recorded at this call site for the argument take priority; only when
        // none exist are the raw argument values from argumentValuePairs used, matched with == on
        // the expression node.
        var annotatedArgVars = VirtualValuesUtils.FindVirtualVariables(Model, invocationNodeVarList, annotatedArg);

        if (annotatedArgVars.Count > 0)
        {
          foreach (var argumentVariable in annotatedArgVars)
          {
            valuesToAppend ??= new List<IVirtualValue>();

            valuesToAppend.Add(argumentVariable.GetValue());
          }
        }
        else
        {
          foreach (var (values, _, argumentValueNode) in argumentValuePairs)
          {
            if (argumentValueNode == annotatedArg)
            {
              valuesToAppend ??= new List<IVirtualValue>();

              valuesToAppend.AddRange(values);
            }
          }
        }

        if (valuesToAppend == null || valuesToAppend.Count <= 0)
        {
          continue;
        }

        foreach (var valueToAppend in valuesToAppend)
        {
          valueToAppend.AppendUtilizationEvent(annotatedArg, annotation);
          // Restoring right after appending keeps the new event's origin annotations pointing at
          // the caller's argument values rather than at callee parameters.
          RestoreOriginAnnotationsForUtilizationAnnotations(valueToAppend, paramNodesToArgVals);

          // to successfully indirect the taint source we need to append annotation of the outer taint source
          // for which argument value will be appended from annotation at current method

          if (annotation is not AnnotatedArgumentAnnotation argumentAnnotation ||
              !AnnotationUtils.SecurityUtilizationAnnotations.Contains(argumentAnnotation.Type) ||
              valueToAppend.ContainsAnnotation(OriginType.Parameter))
          {
            continue;
          }

          // if tainted is this node then we can indirect it

          var taintedAnnotations = valueToAppend.FindAnnotations(OriginType.TaintedObject);
          // Only taint sources whose site is a parameter declaration can be indirected to an outer
          // variable; taint that originates elsewhere is left as is.
          var taintedParams = taintedAnnotations.OfType<TaintAnnotation>().Where(
            annotation => annotation.Site is ParameterSyntax);

          foreach (var taintedSite in taintedParams)
          {
            // The reference variable declared at the taint site is looked up in the container and
            // cloned, so the annotation is added to the clone and not to the container's own
            // variable.
            var fullRefTypedArgumentVariable =
              VirtualValuesUtils.FindVirtualVariable<ReferenceVariable>(Model, Container.ReferenceVariables,
                taintedSite.Site)?.Clone();

            if (fullRefTypedArgumentVariable is null)
            {
              continue;
            }

            // The value captured at the utilization site is cloned and rewritten to the caller's
            // argument values before it is embedded in the new annotation.
            var valueAtSite = argumentAnnotation.ValueAtSite.Clone();
            RestoreOriginAnnotations(valueAtSite.Annotations, paramNodesToArgVals);

            // The annotation is re-created with the invocation node as its originating node,
            // keeping the type, site and argument index, so the outer taint source appears
            // utilised at this call.
            fullRefTypedArgumentVariable.Value.AppendUtilizationEvent(
              new AnnotatedArgumentAnnotation(
                invocationNode,
                argumentAnnotation.Type,
                argumentAnnotation.Site,
                value: valueAtSite,
                argumentIndex: argumentAnnotation.ArgumentIndex));

            invocationNodeVarList.Add(fullRefTypedArgumentVariable);
          }
        }

        // Existing variables were already in the list, so new variables are only created for
        // values taken from argumentValuePairs.
        if (annotatedArgVars.Count > 0)
        {
          continue;
        }

        foreach (var argumentVariable in valuesToAppend)
        {
          invocationNodeVarList.Add(VirtualValuesUtils.GetVariableForValue(argumentVariable, annotatedArg));
        }
      }

      // Member values are recorded per argument expression, and an entry that is already present
      // for that expression is kept rather than overwritten.
      if (paramMemberValues != null)
      {
        var invocationParamValueNodesToMemberMap
          = ArgumentMembers.GetOrAdd(invocationNode, (key) => new Dictionary<ExpressionSyntax, MemberContainingValue>());
        var restoredParamMemberValues = GetRestoredParamMemberValues(paramMemberValues, paramNodesToArgVals);

        foreach (var (paramNode, memberInstanceValues) in restoredParamMemberValues)
        {
          var paramValueNode = parameterVariables.FirstOrDefault(pair =>
            SyntaxNodeUtils.AreNodesTheSameVariable(Model, pair.paramNode, paramNode,
              SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways)).argumentNode;

          if (paramValueNode is not null && !invocationParamValueNodesToMemberMap.ContainsKey(paramValueNode))
          {
            invocationParamValueNodesToMemberMap.Add(paramValueNode, memberInstanceValues);
          }
        }
      }

      List<IVirtualVariable>? invocationNodeThrowVarList = null;

      // As with annotations, the throw list only exists when there are throw variables, and their
      // parameter-origin annotations are restored first.
      if (throwVariables.Count > 0)
      {
        throwVariables = GetRestoredThrowVariables(throwVariables, paramNodesToArgVals);

        if (ThrowVariables.ContainsKey(invocationNode))
        {
          invocationNodeThrowVarList = ThrowVariables[invocationNode];
        }
        else
        {
          invocationNodeThrowVarList = new List<IVirtualVariable>();
          ThrowVariables.Add(invocationNode, invocationNodeThrowVarList);
        }
      }

      foreach (var throwVariable in throwVariables)
      {
        // Collects the parameter nodes the thrown value depends on; the lookup below compares them
        // with plain Contains, not the semantic comparison used earlier.
        var paramNodes = throwVariable.GetValue().Annotations
          .OfType<VariableAnnotation<OriginType>>()
          .Where(annotation => annotation.Type == OriginType.Parameter)
          .Select(annotation => annotation.OriginatingNode);

        var thrownExpressionArgument = parameterVariables.FirstOrDefault(paramVar => paramNodes.Contains(paramVar.paramNode)).argumentNode;
        if (thrownExpressionArgument is null)
        {
          continue;
        }

        var value = throwVariable.GetValue();
        // The contract is rebound to the invocation node while keeping its contract type.
        value.SetContract(invocationNode, value.ContractType);

        // if expression is binary and at least one of the results depends of the parameter then
        // argument is true => this parameter is true and take corresponding value

        IVirtualVariable? throwVariableLocal = null;

        // For a binary argument whose thrown condition is a known boolean, the argument expression
        // is evaluated separately on a clone of the first container. If the callee throws when the
        // parameter is true, the variables valid when the argument expression is true are taken;
        // for false, those valid when it is false.
        if (thrownExpressionArgument is BinaryExpressionSyntax &&
            value is BooleanVirtualValue { State: VirtualState.Set } thrownCond)
        {
          var argVarVisitor = new VirtualValuesEvaluator(Model,
            thrownExpressionArgument,
            Containers.First().Clone(),
            _cancellationToken);

          var thrownExpressionArgumentNodeVarsStub = argVarVisitor.GetTrueAndFalseContainersInternal(false, false, true, thrownCond.Value, !thrownCond.Value);
          var containerWithValidVals = thrownCond.Value
            ? thrownExpressionArgumentNodeVarsStub.Item1 // if value for parameter is true then get argument variables for condition is true
            : thrownExpressionArgumentNodeVarsStub.Item2; // else the vice versa

          foreach (var conditionVariable in containerWithValidVals)
          {
            // Only variables whose contract expression is this exact argument node (reference
            // equality) are taken, and their contract type is replaced by the thrown value's.
            if (conditionVariable.GetValue() is { ContractType: ContractType.Expression,
                ContractExpression: var expression} && ReferenceEquals(expression, thrownExpressionArgument))
            {
              conditionVariable.GetValue().SetContract(thrownExpressionArgument, value.ContractType);
              invocationNodeThrowVarList.Add(conditionVariable);
            }
          }
        }
        else
        {
          // Any other argument simply gets a variable wrapping the thrown value.
          throwVariableLocal = VirtualValuesUtils.GetVariableForValue(value, thrownExpressionArgument);
        }

        // throwVariableLocal is set only on the non-binary path; the binary path has already added
        // its variables inside the loop.
        if (throwVariableLocal is not null)
        {
          throwVariableLocal.GetValue().Assigned = true;
          invocationNodeThrowVarList.Add(throwVariableLocal);
        }
      }

      // Instance member values are stored once per invocation node, and a null map is stored as
      // well.
      if (!InstanceValues.ContainsKey(invocationNode))
      {
        if (instanceMemberVals != null)
        {
          var newInstanceMemberVals = new Dictionary<ISymbol, List<IVirtualValue>>(instanceMemberVals.Count,
            SymbolEqualityComparer.Default);
          foreach (var (symbol, values) in instanceMemberVals)
          {
            var clonedValuesList = new List<IVirtualValue>(values.Count);

            foreach (var value in values)
            {
              // Clone with context as we can have dependency between these values and parameter values
              clonedValuesList.Add(value.Clone(true));
            }

            // Origin annotations on the cloned values are rewritten to argument values, the same
            // way as for annotations and throw variables.
            RestoreOriginAnnotations(clonedValuesList, paramNodesToArgVals);
            newInstanceMemberVals.Add(symbol, clonedValuesList);
          }

          instanceMemberVals = newInstanceMemberVals;
        }

        InstanceValues.Add(invocationNode, instanceMemberVals);
      }
    }

    #region LINQ lazy extention methods handling

    /// <summary>
    /// For virtual machine we don't have information about lazy evaluation using LINQ,
    /// so we just create fake virtual variable for analyzed call with special annotation that will be handled in analyzers.
    /// </summary>
    private IVirtualVariable CreateVirtualVariableForLazyLinqCall(InvocationExpressionSyntax node)
    {
      // Unknown value and null states keep analyzers from assuming anything about the lazily
      // produced result; only the annotation marks it.
      var annotation = new VariableAnnotation<UtilizationEventType>(UtilizationEventType.LazyLinqCallResult, node, node);
      var value = new ReferenceVirtualValue(
        VirtualState.Unknown,
        NullState.Unknown,
        null,
        ContractType.Explicit,
        annotations: [annotation]);
      return VirtualValuesUtils.GetVariableForValue(value, node);
    }

    /// <summary>
    /// A null list is ignored. A non-empty list has the annotation appended to every variable's
    /// value, and an empty list gets one new placeholder variable added, which changes the caller's
    /// list.
    /// </summary>
    private void AppendVirtualVariableForLazyLinqCallResult(InvocationExpressionSyntax node,
      List<IVirtualVariable>? variables)
    {
      if (variables == null)
      {
        return;
      }

      var annotation = new VariableAnnotation<UtilizationEventType>(UtilizationEventType.LazyLinqCallResult, node, node);
      if (variables.Count != 0)
      {
        foreach (var variable in variables)
        {
          variable.GetValue().AppendUtilizationEvent(annotation);
        }
      }
      else
      {
        // need to append new variable at previous container
        var value = VirtualValuesUtils.GetVariableForValue(new ReferenceVirtualValue(
          VirtualState.Unknown,
          NullState.Unknown,
          null,
          ContractType.Explicit,
          annotations: [annotation]), node);
        // The variable is added to the caller's list so that the result is still visible in the
        // previous container.
        variables.Add(value);
      }
    }
  }
  #endregion
}
