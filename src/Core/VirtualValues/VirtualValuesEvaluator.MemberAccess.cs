/*
 * Evaluates virtual values for interpolated strings, `is` patterns, identifiers, member accesses
 * and member bindings, and stores each node's variables in `Results` for enclosing expressions to
 * read. Each visitor evaluates its child expression first, so the child's entry is present before
 * the node's own value is derived from it. Member accesses are then passed through a chain of
 * handlers that attach origins and annotation groups (taint, sensitive data, file path,
 * weak-reference target) to reference or integer variables. These handlers may store an entry for
 * the node themselves, so the fallback store at the end only happens when no handler stored one.
 * The shared `AppendAnnotationsGroupToResults` and `TryAppendOriginAnnotation` prefer results
 * already stored for a node over the caller's list.
 */
using System.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Annotations;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Core.Utils;

namespace BelraVex.ObmeRix.Core.VirtualValues
{
    public partial class VirtualValuesEvaluator : CSharpSyntaxWalker
    {
        /// <summary>
        /// Produces two variables for the interpolated string: a string value built by
        /// concatenating the pieces left to right, and a reference value that gathers origins and
        /// annotations from the interpolated objects.
        /// </summary>
        public override void VisitInterpolatedStringExpression(InterpolatedStringExpressionSyntax node)
        {
            // The contents are walked first, so each hole's expression is evaluated before its
            // variables are requested below.
            base.VisitInterpolatedStringExpression(node);
            
            // Stays null only when there are no contents, as in `$""`; that case is handled after
            // the loop.
            StringVirtualValue accumValue = null;
            //в любом случае у нас будет reference - признак того, что это объект, и 
            var referenceVirtualValue = new ReferenceVirtualValue(false, node);
            foreach (var c in node.Contents)
            {
                StringVirtualValue currentValue = null;
                if (c is InterpolatedStringTextSyntax text)
                {
                    //раз в строке реально есть символик {, то это должно означать то, что он экранирован {{
                    //и после грамотной обработки все это разэкранируется в {
                    var stringBuilder = new StringBuilder(text.TextToken.Text);
                    stringBuilder.Replace("{{", "{").Replace("}}", "}");
                    currentValue = new StringVirtualValue();
                    currentValue.AppendConstant(stringBuilder.ToString());
                }
                else if (c is InterpolationSyntax interpolation)
                {
                    // A hole with an alignment or format, such as `{x,5}` or `{x:F2}`, leaves
                    // `currentValue` null. That makes the whole string Unknown.
                    if (interpolation.AlignmentClause == null && interpolation.FormatClause == null)
                    {
                        var interpolationVariables = GetVirtualVariables(interpolation.Expression, true, false, true);
                        // When a hole has several variables, each one that yields a value
                        // overwrites `currentValue`, so the last one wins. A string variable is
                        // taken as it is; other kinds contribute only when they resolve to a
                        // single constant.
                        foreach (var variable in interpolationVariables)
                        {
                            string valueToAppend = null;
                            if (variable is StringVariable stringVariable)
                            {
                                currentValue = stringVariable.Value;
                            }
                            else if (variable is IntegerVariable integerVariable)
                            {
                                var value = integerVariable.Value;
                                if (value.IsSingleValue)
                                {
                                    // Only an integer known to have exactly one value gives text.
                                    // For example, a value known to be 5 appends "5"; a range such
                                    // as 1..3 appends nothing.
                                    valueToAppend = value.GetMaxBound().ToString();
                                }
                            }
                            else if (variable is BooleanVariable)
                            {
                                // The condition is evaluated again on a clone of the first
                                // container. `bool.ToString()` gives "True" or "False", which is
                                // the text C# interpolation produces.
                                var emptyContainer = Containers.First().Clone(false);
                                var booleanEvaluator = new BooleanVirtualValuesEvaluator(Model, interpolation.Expression, emptyContainer,
                                    default, default, _cancellationToken);
                                var value = booleanEvaluator.Evaluate();
                                if (value.HasValue)
                                {
                                    valueToAppend = value.Value.ToString();
                                }
                            }
                            else if (variable is ReferenceVariable referenceVariable)
                            {
                                // The string object carries the annotations of every object
                                // interpolated into it.
                                if (referenceVariable.Value != null)
                                    VirtualValuesUtils.TransferAnnotationsBetweenValues(referenceVariable.Value, referenceVirtualValue);

                                var typeSymbol = Model.GetTypeSymbol(referenceVariable.Node);
                                // Interpolating an exception, as in `$"{ex}"`, marks the resulting
                                // string as sensitive data.
                                if (typeSymbol != null &&
                                    typeSymbol.IsSubclassOf(Model, typeof(System.Exception)))
                                {
                                    referenceVirtualValue.AppendOrigin(referenceVariable.Node, OriginType.SensitiveData);
                                }

                                // A reference proven null interpolates as an empty string, which
                                // matches C# behaviour for a null hole.
                                if (referenceVariable.Value?.IsNull == true)
                                {
                                    valueToAppend = string.Empty;
                                }
                            }

                            if (valueToAppend != null)
                            {
                                currentValue = new StringVirtualValue();
                                currentValue.AppendConstant(valueToAppend);
                            }
                        }
                    }
                }

                // One undeterminable piece makes the whole concatenation unknowable, so the loop
                // stops and the string becomes Unknown with this node as its source.
                if (currentValue == null)
                {
                    accumValue = new StringVirtualValue(VirtualState.Unknown, StringVirtualValueCase.Unknown, node);
                    break;
                }
                
                // The first piece is cloned so that the accumulator is not the same object as a
                // string variable's stored value taken from a hole.
                accumValue = accumValue == null ? (StringVirtualValue)currentValue.Clone() : accumValue + currentValue;
            }

            if (accumValue == null)
            {
                // Empty contents give a Set value whose case is Unknown.
                accumValue = new StringVirtualValue(VirtualState.Set, StringVirtualValueCase.Unknown, node);
            }

            var variables = new List<IVirtualVariable>(2)
            {
                new StringVariable(node, null, accumValue), 
                new ReferenceVariable(node, null, referenceVirtualValue )
            };

            // The check reads the values of other nodes through `GetValueFromResults`. When it
            // fires, the object value is marked as a concatenation without a separator.
            if (IncorrectConcatenationUtils.IsIncorrectInterpolation(node, GetValueFromResults<StringVirtualValue>))
            {
                foreach (var referenceVariable in variables.OfType<ReferenceVariable>())
                {
                    referenceVariable.Value.AppendOrigin(node, OriginType.ConcatenationWithoutSeparator);
                }
            }
            
            // An entry stored earlier for this node is kept and not replaced.
            if (!Results.ContainsKey(node))
            {
                Results.Add(node, variables);
            }
        }

        /// <summary>
        /// The variables of the tested expression are narrowed by the pattern, taking negation into
        /// account, and the narrowed set is stored under the `is` node itself.
        /// </summary>
        public override void VisitIsPatternExpression(IsPatternExpressionSyntax node)
        {
            node.Expression.Accept(this);
            if (Results.TryGetValue(node.Expression, out var variables))
            {
                var restrictedVariables =
                    PatternSyntaxEvaluator.RestrictVariablesWithPattern(variables, node.Expression, node.Pattern, IsNegated(node), Model, GetContractExpression());

                ProcessVariablesConnectedWithAs(restrictedVariables, node);
                
                Results.Add(node, restrictedVariables);
            }
            else
            {
                // An empty list still gives the node an entry when its operand produced none.
                Results.Add(node, new List<IVirtualVariable>());
            }
        }

        public override void VisitIdentifierName(IdentifierNameSyntax node)
        {
            // When `GetConstant` returns true, nothing else is done for this node.
            if (GetConstant(node))
            {
                return;
            }

            var symbolInfo = Model.GetSymbol(node);
            // A property whose declaration exists in source is analysed interprocedurally before
            // the identifier's own variables are stored.
            if (symbolInfo is { Kind: SymbolKind.Property } && symbolInfo.DeclaringSyntaxReferences.Any())
            {
                ProcessInterproceduralNode(node, node, null);
            }
            
            CheckStopNode(node);

            if (!Results.ContainsKey(node))
            {
                Results.Add(node, GetVirtualVariables(node));
            }
        }

        public override void VisitMemberAccessExpression(MemberAccessExpressionSyntax node)
        {
            // When `GetConstant` returns true, nothing else is done for this node.
            if (GetConstant(node))
            {
                return;
            }
            
            // `String.Empty` and `string.Empty` are recognised from the syntax text alone. A
            // qualified form such as `System.String.Empty` has a member-access expression on its
            // left, so it does not match here.
            if (node.Expression is IdentifierNameSyntax { Identifier.Text: "String" } &&
                node.Name.Identifier.Text == "Empty"
                ||
                node.Expression is PredefinedTypeSyntax { Keyword.Text: "string" } &&
                node.Name.Identifier.Text == "Empty"
               )
            {
                // Both variables are flagged constant: the string is "" and the reference is
                // non-null with an integer value of 0 attached.
                StringVirtualValue stringValue = new StringVirtualValue();
                stringValue.AppendConstant(string.Empty);
                IntegerVirtualValue integerVirtualValue = new IntegerVirtualValue(SpecialType.System_Int32);
                integerVirtualValue.AppendConstant(0);
                ReferenceVirtualValue referenceVirtualValue = new ReferenceVirtualValue(false, GetContractExpression(), integerVirtualValue);
                Results.Add(node,
                    new List<IVirtualVariable>
                    {
                        new StringVariable(node, null, stringValue, true),
                        new ReferenceVariable(node, null, referenceVirtualValue, true)
                    });
                return;
            }

            // For `Nullable<T>`, `.Value` keeps the non-reference variables of the operand.
            // `.HasValue` turns each reference variable into a contract-expression value, negated
            // when the access is used in a negated context.
            var isNullableValue = Model.IsNullableMember(node, "Value");
            var isNullableHasValue = Model.IsNullableMember(node, "HasValue");
            if (isNullableValue || isNullableHasValue)
            {
                node.Expression.Accept(this);
                var variablesList = new List<IVirtualVariable>();
                if (Results.ContainsKey(node.Expression))
                {
                    foreach (var variable in Results[node.Expression])
                    {
                        var referenceVariable = variable as ReferenceVariable;
                        if (isNullableValue && referenceVariable == null)
                        {
                            variablesList.Add(variable);
                        }

                        if (isNullableHasValue && referenceVariable != null)
                        {
                            variablesList.Add(new ReferenceVariable(referenceVariable.Node, referenceVariable.Owner,
                                new ReferenceVirtualValue(IsNegated(node), GetContractExpression(),
                                    contractType: ContractType.Expression), referenceVariable.IsConstant));
                        }
                    }
                }

                // A dummy variable ensures the node has an entry even when the operand gave
                // nothing usable.
                if (variablesList.Count == 0)
                {
                    variablesList.Add(new DummyVariable(node, null, new DummyVirtualValue()));
                }

                Results.Add(node, variablesList);
                return;
            }
            node.Expression.Accept(this);
        
            var symbol = Model.GetSymbol(node.Name);
            if (symbol != null && symbol.Kind == SymbolKind.Property &&
                symbol.DeclaringSyntaxReferences.Any())
            {
                ProcessInterproceduralNode(node, node, null);
            }
            
            var virtualVariables = GetVirtualVariables(node, out var isConstant, true, true);
            // When the member is not constant and the object is a reference or nullable type, the
            // member's value is looked up in the object's value. This is done only when exactly
            // one of the object's variables holds a `MemberContainingValue`. A second match sets
            // the lookup to null, because the object is then ambiguous.
            if (!isConstant && Model.GetSymbol(node.Expression).GetTypeSymbol().IsReferenceTypeOrNullable())
            {
                MemberContainingValue memberContainingValue = null;
                bool virtualValueFound = false;
                foreach (var virtualVariable in GetVirtualVariables(node.Expression))
                {
                    var variableValue = virtualVariable.GetValue();
                    if (variableValue is MemberContainingValue memberContainingValueFromVariable)
                    {
                        if (virtualValueFound)
                        {
                            memberContainingValue = null;
                            break;
                        }

                        virtualValueFound = true;
                        memberContainingValue = memberContainingValueFromVariable;
                    }
                }

                if (memberContainingValue != null)
                {
                    // Each value stored for the member becomes a variable of this node. These
                    // results take precedence, because the fallback store below is skipped once an
                    // entry exists.
                    var memberValue = memberContainingValue.GetMemberValue(node, Model);
                    if (memberValue != null)
                    {
                        var memberResults = new List<IVirtualVariable>();
                        foreach (var virtualValue in memberValue)
                        {
                            memberResults.Add(VirtualValuesFactory.CreateVirtualVariable<IVirtualVariable, IVirtualValue>(virtualValue, node, node.Expression));
                        }

                        if (!Results.ContainsKey(node))
                        {
                            Results.Add(node, memberResults);
                        }
                    }
                }
            }

            // The handlers run in this order on the same `virtualVariables` list. Several of them
            // may store that list, or a replacement, as the node's entry.
            var weakTargetStored = CheckWeakReference(node, virtualVariables);
            AppendTaintAnnotation(node, virtualVariables);
            HandleSensitiveDataAnnotationOnMemberAccess(node, virtualVariables);
            HandleReturnFilePath(node, virtualVariables);
            
            TransferAnnotationInsideMemberAccess(node, virtualVariables);

            // A stop node keeps the entry that a handler above stored (a weak-reference target, a
            // taint or a mark passed from the object), rather than reading it again from the container.
            CheckStopNode(node, weakTargetStored || Results.ContainsKey(node));
            if (!Results.ContainsKey(node))
            {
                Results.Add(node, virtualVariables);
            }
            
            // Variables recorded as thrown for the object are carried over to the member access.
            // They are appended to any list the node already has.
            if (ThrowVariables.ContainsKey(node.Expression))
            {
                ThrowVariables.AddOrUpdate(node, ThrowVariables[node.Expression],
                    (oldVal, newVal) => { oldVal.AddRange(newVal); });
            }
            
            // A property annotated as a tainted-data source gives the access a fresh taint
            // annotation, transmitted in extended mode.
            void AppendTaintAnnotation(MemberAccessExpressionSyntax expr, List<IVirtualVariable> virtualVariables)
            {
                var symbol = Model.GetSymbol(expr) as IPropertySymbol;
                var propertyAnnotation = Model.GetPropertyAnnotation(symbol);
                if (propertyAnnotation?.TaintedDataSource == true)
                {
                    var taintAnnotation = new TaintAnnotation(expr);
                    AppendInitialAnnotationToResults(taintAnnotation, expr, TransmissionMode.ExtendedTransmission, virtualVariables);
                }
            }
        }

        /// <summary>
        /// Passes annotation groups from the object to the member access. Because `&amp;&amp;`
        /// binds tighter than `||`, any group passes when transfer depends on the caller. When only
        /// taint transfer depends on the caller, only TaintedObject groups pass.
        /// </summary>
        private void TransferAnnotationInsideMemberAccess(MemberAccessExpressionSyntax node, List<IVirtualVariable> virtualVariables)
        {
            var symbol = Model.GetSymbol(node) as IPropertySymbol;
            var propertyAnnotation = Model.GetPropertyAnnotation(symbol);
            
            TransferAnnotationsToResults(node.Expression, (annotationsGroup, attribute) =>
            {
                if (propertyAnnotation?.TransferAnnotationsDependsOnCaller == true ||
                    propertyAnnotation?.TaintAnnotationTransferDependsOnCaller == true &&
                    annotationsGroup.AnnotationsType == OriginType.TaintedObject)
                {
                    AppendAnnotationsGroupToResults(annotationsGroup, node, attribute.TransmissionMode, virtualVariables);
                }
            });
        }
        
        /// <summary>
        /// Wraps the single annotation in a group. It is passed as initial, so existing annotations
        /// of the same type are removed before the new one is added.
        /// </summary>
        private void AppendInitialAnnotationToResults(VariableAnnotation<OriginType> annotation,
            SyntaxNode destinationNode, TransmissionMode transmissionMode, List<IVirtualVariable> virtualVariables = null)
        {
            var annotationsGroup = new AnnotationsGroup(annotation.Type, new List<VariableAnnotation<OriginType>>() { annotation });
            AppendAnnotationsGroupToResults(annotationsGroup, destinationNode, transmissionMode, virtualVariables, true);
        }

        /// <summary>
        /// Attaches a group to a node's variables in one of three ways. If the node's stored
        /// results hold reference or integer variables, the group goes onto those. Otherwise, if
        /// the caller's list holds such variables, the group goes onto them and the list becomes
        /// the node's entry. Otherwise a new Unknown-null reference carries the group. Nothing
        /// happens without transmission or without a type for the node.
        /// </summary>
        private void AppendAnnotationsGroupToResults(AnnotationsGroup annotationsGroup,
            SyntaxNode destinationNode, TransmissionMode transmissionMode, 
            List<IVirtualVariable> virtualVariables = null, bool initialAnnotation = false,
            Type onlyForThisType = null)
        {
            if (transmissionMode == TransmissionMode.WithoutTransmission)
            {
                return;
            }
            
            var destinationNodeTypeSymbol = Model.GetTypeSymbol(destinationNode);
            if (destinationNodeTypeSymbol == null)
            {
                return;
            }
            
            var resultsContainsDestinationNode = Results.ContainsKey(destinationNode);
            if (resultsContainsDestinationNode)
            {
                var existingAnnotations = Results[destinationNode].Where(annotation => annotation is ReferenceVariable or IntegerVariable);
                
                if (existingAnnotations.Any())
                {
                    var newAnnotations = new List<IVirtualVariable>();
                    foreach (var annotation in existingAnnotations)
                    {
                        // Without a caller list, the stored variables are changed in place. With a
                        // list, clones are given back as well.
                        var variable = virtualVariables == null 
                            ? annotation 
                            : annotation.Clone();
                        
                        // remove unneeded annotations in new object
                        if (initialAnnotation)
                        {
                            // The removal runs before the type filter, so it also applies to
                            // variables that the filter then skips.
                            variable.GetValue().RemoveAnnotations(annotationsGroup.AnnotationsType);
                        }

                        // The filter compares exact runtime types; for example,
                        // `typeof(ReferenceVariable)` skips every `IntegerVariable`.
                        if (onlyForThisType != null && annotation.GetType() != onlyForThisType)
                        {
                            continue;
                        }
                        
                        // The group is added to annotation.GetValue(), the stored variable, which
                        // the node's stored results keep; the clone given back lacks it.
                        switch (annotation.GetValue())
                        {
                            case ReferenceVirtualValue referenceVirtualValue:
                                VirtualValuesUtils.AppendAnnotationsGroupToVirtualValue(annotationsGroup, referenceVirtualValue);
                                break;
                            case IntegerVirtualValue integerVirtualValue:
                                VirtualValuesUtils.AppendAnnotationsGroupToVirtualValue(annotationsGroup, integerVirtualValue);
                                break;
                            default:
                                // `continue` here moves to the next variable, so a variable whose
                                // value is neither kind is not returned.
                                continue;
                        }

                        newAnnotations.Add(variable);
                    }
                    
                    // The stored list may be the caller's own list: then it holds the group already.
                    if (!ReferenceEquals(virtualVariables, Results[destinationNode]))
                        virtualVariables?.AddRange(newAnnotations);
                    return;
                }
            }

            // Second case: the node has no usable stored variables, so the caller's reference and
            // integer variables receive the group.
            var variablesTransmittedFromChild = virtualVariables?.Where(annotation => annotation is ReferenceVariable or IntegerVariable);
            if (variablesTransmittedFromChild is not null)
            {
                var annotations = variablesTransmittedFromChild.ToArray();
                if (annotations.Any())
                {
                    foreach (var annotation in annotations)
                    {
                        // remove unneeded annotations in new object
                        if (initialAnnotation)
                        {
                            // Unlike the first case, removal and appending both act on the
                            // caller's own values.
                            annotation.GetValue().RemoveAnnotations(annotationsGroup.AnnotationsType);
                        }

                        if (onlyForThisType != null && annotation.GetType() != onlyForThisType)
                        {
                            continue;
                        }
                        
                        switch (annotation.GetValue())
                        {
                            case ReferenceVirtualValue referenceVirtualValue:
                                VirtualValuesUtils.AppendAnnotationsGroupToVirtualValue(annotationsGroup, referenceVirtualValue);

                                break;
                            case IntegerVirtualValue integerVirtualValue:
                                VirtualValuesUtils.AppendAnnotationsGroupToVirtualValue(annotationsGroup, integerVirtualValue);
                                break;
                        }
                    }
                    
                    // The node may already have results with no reference or integer variable;
                    // they are replaced by the caller's list.
                    Results[destinationNode] = virtualVariables!;
                    return;
                }
            }
            
            // Third case: a new reference variable is added to the caller's list if one was given,
            // or to a new list otherwise.
            var virtualVariablesForDestinationNode = virtualVariables ?? new List<IVirtualVariable>();
            
            if (destinationNodeTypeSymbol.IsReferenceTypeOrNullable())
            {
                var referenceVariable = new ReferenceVariable(destinationNode, null, 
                    new ReferenceVirtualValue(NullState.Unknown, destinationNode));
                VirtualValuesUtils.AppendAnnotationsGroupToVirtualValue(annotationsGroup, referenceVariable.Value);
                
                virtualVariablesForDestinationNode.Add(referenceVariable);
            }

            // An `int`-typed node with no caller list ends with an empty list, and `Results` is
            // left unchanged.
            if (virtualVariablesForDestinationNode.Count > 0)
            {
                if (!resultsContainsDestinationNode)
                {
                    Results.Add(destinationNode, virtualVariablesForDestinationNode);
                }
                else
                {
                    Results[destinationNode] = virtualVariablesForDestinationNode;
                }
            }
        }

        /// <summary>
        /// `WeakReference.Target` can become null at any time, so a result not proven null is
        /// replaced by an Unknown-null reference marked as a weak-reference target. True when that
        /// entry was stored for the node.
        /// </summary>
        private bool CheckWeakReference(MemberAccessExpressionSyntax node, List<IVirtualVariable> results)
        {
            // Only a `Target` member on an exact `WeakReference` type qualifies, and only when no
            // result is already proven null.
            if (node.Name.Identifier.Text != "Target")
            {
                return false;
            }

            if (results.OfType<ReferenceVariable>().Any(var => var.Value.IsNull == true))
            {
                return false;
            }

            if (Model.GetTypeSymbol(node.Expression)?.FullName() != typeof(WeakReference).FullName)
            {
                return false;
            }
            
            // Reassigning the parameter leaves the caller's list unchanged; the replacement exists
            // only in `Results`.
            results = new List<IVirtualVariable>();
            var value = new ReferenceVirtualValue(NullState.Unknown, node);
            value.AppendOrigin(node, OriginType.WeakReferenceTarget);
            var variable = new ReferenceVariable(node, null, value);
            results.Add(variable);
            if (!Results.ContainsKey(node))
            {
                Results.Add(node, results);
                return true;
            }

            // When the node already had an entry, nothing is stored and false is returned.
            return false;
        }
        
        /// <summary>
        /// A property annotated as returning a file path gets a FilePath origin on its reference
        /// value. If there is none and the property is a string, a new reference value is created
        /// for it.
        /// </summary>
        private void HandleReturnFilePath(MemberAccessExpressionSyntax expr, List<IVirtualVariable> virtualVariables)
        {
            var symbol = Model.GetSymbol(expr) as IPropertySymbol;
            if (symbol == null)
            {
                return;
            }
            var propertyInfo = Model.GetPropertyAnnotation(symbol);
            if (propertyInfo == null || !propertyInfo.FilePath)
            {
                return;
            }

            if (TryAppendOriginAnnotation(expr, virtualVariables, OriginType.FilePath, typeof(ReferenceVirtualValue)))
            {
                return;
            }

            // Other property types with no reference value to mark are left without the origin.
            if (symbol.Type.SpecialType != SpecialType.System_String)
            {
                return;
            }
            
            var referenceVirtualValue = new ReferenceVirtualValue();
            referenceVirtualValue.AppendOrigin(expr, OriginType.FilePath);
            virtualVariables.Add(new ReferenceVariable(expr, null, referenceVirtualValue));
            // TryAppendOriginAnnotation may already have stored this list for expr.
            if (!Results.ContainsKey(expr))
            {
                Results.Add(expr, virtualVariables);
            }
        }
        
        /// <summary>
        /// A property annotated as possibly returning sensitive data gets a SensitiveData origin.
        /// If no reference value can be marked, a new Unknown-null reference is added for reference
        /// and nullable types.
        /// </summary>
        private void HandleSensitiveDataAnnotationOnMemberAccess(MemberAccessExpressionSyntax expr,
            List<IVirtualVariable> virtualVariables)
        {
            bool HasReturnsSensitiveDataAnnotation(SemanticModelAdapter model, ExpressionSyntax c)
            {
                if (model.GetSymbol(c) is IPropertySymbol propertySymbol)
                {
                    var propertyAnnotation = model.GetPropertyAnnotation(propertySymbol);
                    if (propertyAnnotation != null)
                    {
                        return propertyAnnotation.ReturnsPossibleSensitiveData;
                    }
                }

                return false;
            }
            
            if (!HasReturnsSensitiveDataAnnotation(Model, expr))
            {
                return;
            }
            
            var typeSymbol = Model.GetTypeSymbol(expr);
            if (typeSymbol == null)
            {
                return;
            }
            
            if (TryAppendOriginAnnotation(expr, virtualVariables, OriginType.SensitiveData, typeof(ReferenceVirtualValue)))
            {
                return;
            }
            
            if (typeSymbol.IsReferenceTypeOrNullable())
            {
                var referenceVirtualValue = new ReferenceVirtualValue(NullState.Unknown, expr);
                referenceVirtualValue.AppendOrigin(expr, OriginType.SensitiveData);
                virtualVariables.Add(new ReferenceVariable(expr, null, referenceVirtualValue));
                // TryAppendOriginAnnotation may already have stored this list for expr.
                if (!Results.ContainsKey(expr))
                {
                    Results.Add(expr, virtualVariables);
                }
            }
        }

        /// <summary>
        /// Marks values with the origin and reports whether any value was marked. Values already
        /// stored for the node take precedence, and only the first one of exactly
        /// `virtualValueType` is marked; the caller's list is then ignored. Otherwise every
        /// matching value in the caller's list is marked, and the list is stored as the node's
        /// entry.
        /// </summary>
        private bool TryAppendOriginAnnotation(
            ExpressionSyntax expr,
            List<IVirtualVariable> virtualVariables,
            OriginType originType,
            Type virtualValueType)
        {
            bool originAdded = false;
            if (Results.ContainsKey(expr))
            {
                foreach (var virtualVariable in Results[expr])
                {
                    var virtualValue = virtualVariable.GetValue();
                    // Exact type equality is used, so a subclass of `virtualValueType` is not
                    // marked.
                    if (virtualValue.GetType() == virtualValueType)
                    {
                        virtualValue.AppendOrigin(expr, originType);
                        originAdded = true;
                        break;
                    }
                }
            }
            else if (virtualVariables.Count > 0)
            {
                foreach (var virtualVariable in virtualVariables)
                {
                    var value = virtualVariable.GetValue();
                    if (value.GetType() == virtualValueType)
                    {
                        value.AppendOrigin(expr, originType);
                        originAdded = true;
                    }
                }

                if (!Results.ContainsKey(expr))
                {
                    Results.Add(expr, virtualVariables);
                }
            }

            return originAdded;
        }

        /// <summary>
        /// The member part of a conditional access, such as `?.Name`, is stored with its variables
        /// after the stop-node check, with no annotation handlers applied.
        /// </summary>
        public override void VisitMemberBindingExpression(MemberBindingExpressionSyntax node)
        {
            if (GetConstant(node))
            {
                return;
            }
            
            CheckStopNode(node, false);
            Results.Add(node, GetVirtualVariables(node));
        }
    }
}
