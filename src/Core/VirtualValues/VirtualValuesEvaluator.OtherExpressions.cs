/*
 * Turns the remaining expression and type syntax kinds into entries in Results, and provides the
 * helpers that build reference values for member access and comparison operands. Each Visit
 * override first lets the base walker visit the children, so the children's Results entries exist
 * before the parent reads them. Nodes that the evaluator does not model get a single
 * DummyVariable, so parents always find an entry. The helpers read and write the shared Results
 * map, the Container of tracked variables, Model, and the _rootCallExpression and
 * _rootCallExpressionCaller fields.
 */
using System.Threading;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Annotations;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Core.Utils;

namespace BelraVex.ObmeRix.Core.VirtualValues;

public partial class VirtualValuesEvaluator : CSharpSyntaxWalker
{
    /// <summary>
    /// Merges the values of all arms into one list for the whole switch expression. A value
    /// survives only if every arm offers a value of the same runtime type, and matching values are
    /// combined with OrOperator. For example, arm 1 yields [Integer a, Boolean b] and arm 2 yields
    /// [Integer c]: the result is [a OR c], and b is dropped because arm 2 has no Boolean.
    /// </summary>
    public override void VisitSwitchExpression(SwitchExpressionSyntax node)
    {
        // Children are visited first so that each arm expression already has its Results entry.
        base.VisitSwitchExpression(node);

        // Arms with no Results entry map to null here, and the check below treats them as missing.
        var arms = node.Arms
            .Select(arm =>
            {
                if (!Results.ContainsKey(arm.Expression)) return null;
                return Results[arm.Expression];
            });

        List<IVirtualValue> result = null;
        // res is true only when every arm has a non-null, non-empty result list; otherwise no
        // entry is added for the switch node.
        var res = !arms.Any(res =>
        {
            if (res == null || !res.Any())
                return true;
            return false;
        });
        if (res == false)
            return;
        
        foreach (var list in arms)
        {
            // On the first arm, result is still null, so its values are taken as the seed, dummy
            // values included.
            if (result == null || !result.Any())
            {
                result = new List<IVirtualValue>();

                foreach (var variable in list)
                {
                    result.Add(variable.GetValue());
                }

                continue;
            }

            var newResult = new List<IVirtualValue>();

            foreach (var resultValue in result)
            {
                IVirtualValue value = null;

                // Takes the first non-dummy value of this arm whose runtime type equals the
                // accumulated value's type; later candidates of that type in the same arm are
                // ignored.
                foreach (var variable in list)
                {
                    var variableValue = variable.GetValue();
                    if (variableValue is DummyVirtualValue || variableValue.GetType() != resultValue.GetType())
                        continue;

                    value = variableValue;
                    break;
                }

                if (value != null)
                    newResult.Add(resultValue.OrOperator(value));
            }
            
            result = newResult;
            
            // Once no value has survived, later arms cannot add any back, so the fold stops early.
            if (result.Count == 0)
                break;
        }

        // An empty or null result leaves the switch node without a Results entry.
        if (result?.Count > 0)
        {
            Results.Add(node, result.SelectOrNull(resVal => VirtualValuesUtils.GetVariableForValue(resVal, node)));
        }
    }

    /// <summary>
    /// Array type syntax carries no value of its own; it gets a dummy placeholder so that a parent
    /// reading its Results entry finds one.
    /// </summary>
    public override void VisitArrayType(ArrayTypeSyntax node)
    {
        base.VisitArrayType(node);

        Results.Add(node, new List<IVirtualVariable>()
        {
            new DummyVariable(node, null, new DummyVirtualValue())
        });
    }

    /// <summary>
    /// Pointer type syntax gets the same dummy placeholder as array types.
    /// </summary>
    public override void VisitPointerType(PointerTypeSyntax node)
    {
        base.VisitPointerType(node);
        
        Results.Add(node, new List<IVirtualVariable>()
        {
            new DummyVariable(node, null, new DummyVirtualValue())
        });
    }

    /// <summary>
    /// The omitted size in `new int[]` has no value, so it is recorded as a dummy.
    /// </summary>
    public override void VisitOmittedArraySizeExpression(OmittedArraySizeExpressionSyntax node)
    {
        base.VisitOmittedArraySizeExpression(node);
        
        Results.Add(node, new List<IVirtualVariable>()
        {
            new DummyVariable(node, null, new DummyVirtualValue())
        });
    }

    /// <summary>
    /// An omitted type argument, as in `typeof(List&lt;&gt;)`, is recorded as a dummy.
    /// </summary>
    public override void VisitOmittedTypeArgument(OmittedTypeArgumentSyntax node)
    {
        base.VisitOmittedTypeArgument(node);
        
        Results.Add(node, new List<IVirtualVariable>()
        {
            new DummyVariable(node, null, new DummyVirtualValue())
        });
    }

    /// <summary>
    /// The awaited expression's first variable stands for the await's result, so the awaited task
    /// value is not unwrapped here.
    /// </summary>
    public override void VisitAwaitExpression(AwaitExpressionSyntax node)
    {
        base.VisitAwaitExpression(node);

        // Only the first variable is kept, even when the awaited expression has several.
        var var = GetVirtualVariables(node.Expression).FirstOrDefault();

        if (var != null)
        {
            // An entry may already exist for this node, so the variable is appended to it rather
            // than added again.
            if (!Results.ContainsKey(node))
            {
                Results.Add(node, new List<IVirtualVariable> {var});
            }
            else
            {
                Results[node].Add(var);
            }
        }
        else
        {
            // The dummy is added only when nothing else registered a result for the await node.
            if (!Results.ContainsKey(node))
            {
                Results.Add(node, new List<IVirtualVariable>
                {
                    new DummyVariable(node, null, new DummyVirtualValue())
                });
            }
        }
        
        // Call info is attached to the outermost node reached by skipping enclosing parentheses
        // and awaits, so `(await x.M())` and `await x.M()` share one root call.
        AddCallInfoForRootCallSyntax(node.SkipParentRoundBracketedAndAwaitableExpressions(), node.Expression);
    }

    /// <summary>
    /// An implicit element access such as `[0] = v` inside an initializer is recorded as a dummy;
    /// its effect is applied by the initializer handling.
    /// </summary>
    public override void VisitImplicitElementAccess(ImplicitElementAccessSyntax node)
    {
        base.VisitImplicitElementAccess(node);
        
        Results.Add(node, new List<IVirtualVariable>()
        {
            new DummyVariable(node, null, new DummyVirtualValue())
        });
    }

    /// <summary>
    /// Applies `Member = value` assignments in an object initializer to the member values of the
    /// object being created. The creation's Results entry must already exist, which holds because
    /// the parent creation expression is visited before the walker finishes this initializer. The
    /// initializer itself always ends up as a dummy entry.
    /// </summary>
    public override void VisitInitializerExpression(InitializerExpressionSyntax node)
    {
        base.VisitInitializerExpression(node);
        
        // CollectionInitializerExpression or ObjectInitializerExpression
        if (node.Parent is BaseObjectCreationExpressionSyntax baseObjectCreationExpressionSyntax
            && Results.ContainsKey(baseObjectCreationExpressionSyntax))
        {
            // Pairs of assigned member node and the variables that flow into it, collected before
            // any value is changed.
            var infos =
                new List<(SyntaxNode nodeToSet, IEnumerable<IVirtualVariable> variablesToSet)>();

            foreach (var expr in node.Expressions)
            {
                // Only assignment elements are handled; plain collection elements such as `{ 1, 2
                // }` contribute no member values.
                switch (expr)
                {
                    case AssignmentExpressionSyntax
                    {
                        Right: { } right,
                        Left: { } left
                    }:
                    {
                        // can't use SkipRoundBracketedAndAwaitableExpressions as var may be assigned to member of field
                        // e. g. obj = new Obj { WpfCrashFixEnable = { Value = true }}
                        var rightVars = GetVirtualVariables(right, true);
                            
                        // Assignments whose right side has only dummy variables are skipped, so
                        // they do not overwrite member values with placeholders.
                        if (rightVars.Any(var => var is not DummyVariable))
                            infos.Add((left, rightVars));
                    }
                        break;
                }
            }
            
            // Every value the creation expression can hold gets the same member updates, so each
            // possible object reflects the initializer.
            foreach (var v in Results[baseObjectCreationExpressionSyntax])
            {
                if (v.GetValue() is MemberContainingValue containingValue)
                {
                    // it will be overwritten with new values if exists
                    foreach (var info in infos)
                    {
                        containingValue.AddOrUpdateMemberValues(Model, info.nodeToSet, info.variablesToSet.SelectOrNull(var => var.GetValue()));
                    }
                }
            }
        }
        
        // Added after the member updates, and regardless of whether the parent was an object
        // creation.
        Results.Add(node, new List<IVirtualVariable>()
        {
            new DummyVariable(node, null, new DummyVirtualValue())
        });
    }

    /// <summary>
    /// `__makeref` is not modelled and yields a dummy.
    /// </summary>
    public override void VisitMakeRefExpression(MakeRefExpressionSyntax node)
    {
        base.VisitMakeRefExpression(node);
        
        Results.Add(node, new List<IVirtualVariable>()
        {
            new DummyVariable(node, null, new DummyVirtualValue())
        });
    }

    /// <summary>
    /// `__reftype` is not modelled and yields a dummy.
    /// </summary>
    public override void VisitRefTypeExpression(RefTypeExpressionSyntax node)
    {
        base.VisitRefTypeExpression(node);
        
        Results.Add(node, new List<IVirtualVariable>()
        {
            new DummyVariable(node, null, new DummyVirtualValue())
        });
    }

    /// <summary>
    /// `__refvalue` is not modelled and yields a dummy.
    /// </summary>
    public override void VisitRefValueExpression(RefValueExpressionSyntax node)
    {
        base.VisitRefValueExpression(node);
        
        Results.Add(node, new List<IVirtualVariable>()
        {
            new DummyVariable(node, null, new DummyVirtualValue())
        });
    }

    /// <summary>
    /// LINQ query syntax is not evaluated; the whole query yields a single dummy.
    /// </summary>
    public override void VisitQueryExpression(QueryExpressionSyntax node)
    {
        base.VisitQueryExpression(node);
        
        Results.Add(node, new List<IVirtualVariable>()
        {
            new DummyVariable(node, null, new DummyVirtualValue())
        });
    }

    /// <returns>First matched virtual value or <see langword="null"/> otherwise</returns>
    private T GetValueFromResults<T>(ExpressionSyntax expr) where T : class, IVirtualValue
    {
        // A node with no Results entry gives null, the same as a node whose entry holds no value
        // of type T.
        if (!Results.TryGetValue(expr, out var virtualVariables))
        {
            return default;
        }

        foreach (var virtualVariable in virtualVariables)
        {
            if (virtualVariable.GetValue() is T virtualValue)
            {
                return virtualValue;
            }
        }

        return default;
    }

    /// <summary>
    ///     Try to determine XmlReaderSettings' XmlSecureResolver,
    ///     XmlResolver and DtdProcessing values if expression 
    ///     creates XmlReader type object.
    /// </summary>
    /// <param name="objectCreationNode">Object creation expression node</param>
    /// <param name="objectCreationTypeSmb">Object type symbol</param>
    private void SetXmlReaderStateIfNecessary(
        BaseObjectCreationExpressionSyntax objectCreationNode,
        ITypeSymbol objectCreationTypeSmb)
    {
        // The three typed lookups are passed as callbacks, so the utility can read integer,
        // boolean and reference values of the settings expressions from Results.
        var resState = XmlParsersAnalysisUtils.GetXmlReaderState(
            Model, 
            objectCreationNode, 
            objectCreationTypeSmb, 
            GetValueFromResults<IntegerVirtualValue>, 
            GetValueFromResults<BooleanVirtualValue>,
            GetValueFromResults<ReferenceVirtualValue>);
        
        if (resState == null)
        {
            return;
        }
    
        // The state can only be attached to a reference value already recorded for the creation
        // node; otherwise it is dropped.
        if (GetValueFromResults<ReferenceVirtualValue>(objectCreationNode) is not { } referenceVirtualValue)
        {
            return;
        }
    
        // Each entry's value is appended as a separate annotation on the same reference value.
        foreach (var prop in resState)
        {
            referenceVirtualValue.AppendXmlReaderStateAnnotation(prop.Value);
        }
    }

    private void HandleMemberAccessExpressionCallerPossiblyNotDisposed(MemberAccessExpressionSyntax node, 
        CSharpPropertyAnnotation annotation)
    {
        // The annotation is acted on only when TrueIfCallerDisposed is set; a null annotation or
        // an unset flag leaves Container unchanged.
        if (annotation == null) return;
        if (!annotation.TrueIfCallerDisposed) return;
        
        
        // The existing variable is cloned rather than changed in place, and the NotDisposed origin
        // pointing at this member access is added to the clone.
        var referenceVariable = FindVariableForMemberAccessExpressionCaller(node, out var foundInVariables);
        // When no variable is found, a fresh Unknown reference owned by the receiver expression's
        // owner is created, so the origin is still recorded.
        var memberAccessMarkingVar = referenceVariable != null
            ? referenceVariable.Clone()
            : new ReferenceVariable(node.Expression, VirtualValuesUtils.GetOwner(node.Expression),
                new ReferenceVirtualValue(VirtualState.Unknown));

        memberAccessMarkingVar.Value.AppendOrigin(node, OriginType.NotDisposed);

        // A variable found in Container is replaced by its marked clone. A variable found only in
        // Results stays there unchanged, and the clone is added to Container.
        if (foundInVariables)
        {
            Container.Remove(referenceVariable);
        }

        Container.Add(memberAccessMarkingVar);
    }

    /// <summary>
    /// Finds the reference variable for the receiver of a member access, looking in Container first
    /// and then in the receiver's Results entry. foundInVariables is true only for a Container hit,
    /// so the caller knows whether to remove the old variable. Returns null if neither place has
    /// one.
    /// </summary>
    private ReferenceVariable FindVariableForMemberAccessExpressionCaller(MemberAccessExpressionSyntax node,
        out bool foundInVariables)
    {
        var memberAccessExpr = node.Expression;
        var virtualVariable =
            VirtualValuesUtils.FindVirtualVariable<IVirtualVariable>(Model, Container, memberAccessExpr,
                typeof(ReferenceVariable)) as ReferenceVariable;
        if (virtualVariable != null)
        {
            foundInVariables = true;
            return virtualVariable;
        }

        foundInVariables = false;

        if (Results.TryGetValue(memberAccessExpr, out var exprResults))
        {
            // The first ReferenceVariable in Results is returned as is, not cloned.
            virtualVariable = exprResults.OfType<ReferenceVariable>().FirstOrDefault();
        }

        return virtualVariable;
    }

    /// <summary>
    /// Does the same lookup for the receiver stored in _rootCallExpressionCaller. Unlike the
    /// overload above, it clones a variable taken from Results and never returns null: it falls
    /// back to a new reference variable with a default ReferenceVirtualValue.
    /// </summary>
    private ReferenceVariable FindVariableForMemberAccessExpressionCaller(out bool foundInVariables)
    {
        foundInVariables = false;

        var virtualVariable =
            VirtualValuesUtils.FindVirtualVariable<IVirtualVariable>(Model, Container, _rootCallExpressionCaller,
                typeof(ReferenceVariable)) as ReferenceVariable;

        if (virtualVariable == null)
        {
            if (Results.TryGetValue(_rootCallExpressionCaller, out var exprResults))
            {
                virtualVariable = exprResults.OfType<ReferenceVariable>().FirstOrDefault()?.Clone();
            }

            return virtualVariable ?? new ReferenceVariable(_rootCallExpressionCaller,
                VirtualValuesUtils.GetOwner(_rootCallExpressionCaller), new ReferenceVirtualValue());
        }

        foundInVariables = true;
        return virtualVariable;
    }

    private void HandleMemberAccessExpressionWithTaintedDataSource(
        MemberAccessExpressionSyntax node,
        List<IVirtualVariable> virtualVariables)
    {
        // Only properties whose annotation marks them as a tainted data source start a taint. A
        // symbol that is not a property is cast to null before the annotation lookup.
        if (Model.GetPropertyAnnotation(Model.GetSymbol(node) as IPropertySymbol)?.TaintedDataSource is true)
        {
            // SanitizationType.None marks the data as unsanitized at its source, and extended
            // transmission is used to append it to the given variables.
            var taintAnnotation = new TaintAnnotation(node, SanitizationType.None);
            AppendInitialAnnotationToResults(taintAnnotation, node,
                TransmissionMode.ExtendedTransmission, virtualVariables);
        }
    }

    /// <summary>
    /// Builds the reference value implied for the operand's variable when a comparison with
    /// anotherOperand holds. It handles three forms: `x.HasValue == true/false`, a conditional
    /// access compared with a reference of known null state, and an operand compared with a
    /// non-nullable value type. newOperandReferenceVirtualValue stays null when no form applies,
    /// including when anotherOperand is a complex expression.
    /// </summary>
    private void HandleBinaryOperatorWithNullableMemberAndAnotherOperand(
        ReferenceVariable operandReferenceVariable,
        bool operandIsComplexExpression,
        bool anotherOperandIsComplexExpression,
        ExpressionSyntax operand,
        ExpressionSyntax anotherOperand,
        IVirtualVariable anotherOperandVirtualVariable,
        out ReferenceVirtualValue newOperandReferenceVirtualValue)
    {
        newOperandReferenceVirtualValue = null;

        // Parentheses, casts and `as` are removed so that `((x.HasValue))` and `(bool)x.HasValue`
        // are matched like `x.HasValue`.
        operand = operand.SkipParenthesizeCastAndAs();
        if (operandReferenceVariable != null && !anotherOperandIsComplexExpression)
        {
            if (operand is MemberAccessExpressionSyntax memberAccessExpr &&
                TypeUtils.IsNullableMember(Model, memberAccessExpr, "HasValue"))
            {
                // HasValue compared with true implies the nullable has a value. The value is built
                // with false, the same form used in the comparison join below when the other side
                // is known not null, and the existing count and Value-origin annotations are kept.
                if (anotherOperand.Kind() == SyntaxKind.TrueLiteralExpression)
                {
                    newOperandReferenceVirtualValue = new ReferenceVirtualValue(false, GetContractExpression(),
                        ContractType.Expression,
                        operandReferenceVariable.Value.FindAnnotations(OriginType.Value));
                    newOperandReferenceVirtualValue.Count.CopyFrom(operandReferenceVariable.Value.Count);
                    // Only the true case copies the Unity destroy state; the false case below does
                    // not set one.
                    if (operand.IsUnityEngineObject(Model))
                    {
                        var destroyState = operandReferenceVariable.Value.GetUnityObjDestroyState(out var fNode,
                            out var fSourceType);
                        newOperandReferenceVirtualValue.SetUnityObjDestroyState(destroyState, fNode, fSourceType);
                    }
                }

                // HasValue compared with false yields a value built with true, the opposite of the
                // case above.
                if (anotherOperand.Kind() == SyntaxKind.FalseLiteralExpression)
                {
                    newOperandReferenceVirtualValue = new ReferenceVirtualValue(true, GetContractExpression(),
                        ContractType.Expression,
                        operandReferenceVariable.Value.FindAnnotations(OriginType.Value));
                    newOperandReferenceVirtualValue.Count.CopyFrom(operandReferenceVariable.Value.Count);
                }
            }
            else
            {
                if (operandIsComplexExpression && operand is ConditionalAccessExpressionSyntax condAccess && 
                    anotherOperandVirtualVariable is ReferenceVariable anotherOperandReferenceVariable)
                {
                    // The other operand's null state decides what is known about the conditional
                    // access. NotNull yields the not-null contract, Null yields NullCondition, and
                    // any other state leaves the output null.
                    var valueState = anotherOperandReferenceVariable.Value?.ValueNullState;

                    if (valueState == NullState.NotNull)
                    {
                        newOperandReferenceVirtualValue = new ReferenceVirtualValue(false, GetContractExpression(),
                            ContractType.Expression,
                            operandReferenceVariable.Value.FindAnnotations(OriginType.Value));
                        newOperandReferenceVirtualValue.Count.CopyFrom(operandReferenceVariable.Value.Count);
                    }
                    else if (valueState == NullState.Null)
                    {
                        newOperandReferenceVirtualValue = new ReferenceVirtualValue(VirtualState.NullCondition);
                        newOperandReferenceVirtualValue.Count.CopyFrom(operandReferenceVariable.Value.Count);
                    }
                    
                    // For a Unity object reached through `?.`, the destroy state is taken from the
                    // other operand when it is not null, or marked PotentialDestroyed at the root
                    // expression when it is null.
                    if (condAccess.WhenNotNull.IsUnityEngineObject(Model))
                    {
                        if (valueState == NullState.NotNull)
                        {
                            var unityObjDestroyState = anotherOperandReferenceVariable.Value.GetUnityObjDestroyState(out var fNode, out var fSourceType);
                            newOperandReferenceVirtualValue.SetUnityObjDestroyState(unityObjDestroyState, fNode, fSourceType);
                            return;
                        }

                        if (valueState == NullState.Null)
                        {
                            newOperandReferenceVirtualValue.SetUnityObjDestroyState(UnityObjectDestroyState.PotentialDestroyed, _rootCallExpression, UnityDestroyStateSourceType.Expression);
                            return;
                        }
                    }

                    // The conditional-access case always ends here and never falls through to the
                    // value-type check below.
                    return;
                }
             
                // Use when no need to work complex expressions  
                var anotherOperandType = Model.GetTypeSymbol(anotherOperand);
                // A non-nullable value type on the other side, such as the int in `x?.Count == 0`,
                // implies the operand was not null, so the not-null contract value is built. A
                // nullable value type does not imply this.
                if (anotherOperandType is { IsValueType: true } &&
                    !TypeUtils.IsReferenceTypeOrNullable(anotherOperandType))
                {
                    newOperandReferenceVirtualValue = new ReferenceVirtualValue(false, GetContractExpression(),
                        ContractType.Expression,
                        operandReferenceVariable.Value.FindAnnotations(OriginType.Value));
                    newOperandReferenceVirtualValue.Count.CopyFrom(operandReferenceVariable.Value.Count);
                }
            }
        }
    }

    /// <summary>
    /// Combines the current side's value with the other side's value for an equality-style
    /// comparison, then intersects the result with any value from the nullable-member handling.
    /// joinPrevented is set when the other side is null and the conditional-access merge exception
    /// applies; the current value is then kept instead of the joined value.
    /// </summary>
    private ReferenceVirtualValue JoinReferenceValueForComparison(
        ReferenceVariable curSideReferenceVariable,
        ReferenceVariable anotherSideReferenceVariable,
        ReferenceVirtualValue newCurSideReferenceVirtualValue,
        SyntaxKind binaryExprKind,
        out bool joinPrevented)
    {
        var value = curSideReferenceVariable.Value;
        var anotherSideValue = anotherSideReferenceVariable.Value;

        joinPrevented = anotherSideValue.IsNull == true
                     && VirtualValuesUtils.CheckConditionalAccessMergeException(curSideReferenceVariable, Model);
        // `&` joins the two sides' values, except when joinPrevented is set.
        var referenceVirtualValue =
            joinPrevented ? value : value & anotherSideValue;

        // A NullCondition value compared with a known value takes the other side's nullness: null
        // keeps NullCondition, not null gives the not-null contract. When the other side's
        // nullness is unknown, the joined value is kept, but its count is still replaced below.
        if (value is { State: VirtualState.NullCondition } && anotherSideValue is { State: VirtualState.Set })
        {
            if (anotherSideValue.IsNull == true)
            {
                referenceVirtualValue =
                    new ReferenceVirtualValue(VirtualState.NullCondition);
            }
            else if (anotherSideValue.IsNull == false)
            {
                referenceVirtualValue = new ReferenceVirtualValue(false, GetContractExpression(), ContractType.Expression);
            }

            // The count is always taken from the intersection of both sides' counts.
            referenceVirtualValue.Count.CopyFrom(value.Count & anotherSideValue.Count);
        }

        referenceVirtualValue = (newCurSideReferenceVirtualValue != null)
            ? (newCurSideReferenceVirtualValue & referenceVirtualValue)
            : referenceVirtualValue;

        #region [Unity.Special.Casts]

        // UnityEngine.Object overloads `==`, so comparing a destroyed object with null is also
        // true; a null match therefore cannot prove the reference is null.
        if (curSideReferenceVariable.Node.IsUnityEngineObject(Model))
        {
            if (anotherSideValue.IsNull == true)
            {
                var curSideDestroyState = value.GetUnityObjDestroyState(out var fNode, out var fSourceType);

                // A default or NotNull state on the current side, or a destroy state of
                // PotentialDestroyed or Destroyed, means a null match may come from destruction
                // rather than a null reference.
                if (value.ValueNullState == default(NullState) ||
                    value.ValueNullState == NullState.NotNull ||
                    curSideDestroyState == UnityObjectDestroyState.PotentialDestroyed ||
                    curSideDestroyState == UnityObjectDestroyState.Destroyed)
                {
                    // A definite null from the join is weakened to PotentialNull, keeping its
                    // contract, annotations and member values.
                    if (referenceVirtualValue.IsNull == true)
                    {
                        referenceVirtualValue =
                            new ReferenceVirtualValue(NullState.PotentialNull,
                                referenceVirtualValue.ContractExpression,
                                referenceVirtualValue.ContractType, referenceVirtualValue.Annotations,
                                referenceVirtualValue.MemberValues);
                    }

                    // A known Destroyed state keeps its original source node; any other case
                    // becomes PotentialDestroyed attributed to the root expression.
                    if (curSideDestroyState == UnityObjectDestroyState.Destroyed)
                    {
                        referenceVirtualValue.SetUnityObjDestroyState(UnityObjectDestroyState.Destroyed,
                            fNode, fSourceType);
                    }
                    else
                    {
                        referenceVirtualValue.SetUnityObjDestroyState(
                            UnityObjectDestroyState.PotentialDestroyed,
                            _rootCallExpression, UnityDestroyStateSourceType.Expression);
                    }
                }
            }
            else
            {
                // When the other side is not known to be null, its destroy state is copied, but
                // its source is replaced by the root expression, not the other side's source node.
                var anotherSideDestroyState =
                    anotherSideValue.GetUnityObjDestroyState(out var fNode, out var fSourceType);
                referenceVirtualValue.SetUnityObjDestroyState(anotherSideDestroyState,
                    _rootCallExpression, UnityDestroyStateSourceType.Expression);
            }
        }

        #endregion

        return referenceVirtualValue;
    }
    
    /// <summary>
    /// True only for an OriginType annotation whose type is NullSuppressed; annotations of other
    /// generic types never match.
    /// </summary>
    internal static bool HasNullSuppressedAnnotation(IVariableAnnotation x) =>
        x is VariableAnnotation<OriginType> 
        {
            Type: OriginType.NullSuppressed
        };
}
