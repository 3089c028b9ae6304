/*
 * Tracks a boolean during analysis as an abstract value: a VirtualState plus a concrete bool, an
 * optional contract expression with its ContractType, and a lazily created set of annotations.
 * Constructors, SetConstant, ExcludeConstant, ResetToDefault and Clear move the value between
 * states. The & and | operators combine two values like set intersection and union of the possible
 * bools. Clone and CopyFrom duplicate a value and link it to a Parent. Equality compares state,
 * bool and annotations.
 */
using System.Threading;
using Microsoft.CodeAnalysis;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.InteropServices;

namespace BelraVex.ObmeRix.Core.VirtualValues
{
    /// <summary>
    /// Value is only used for results when State is Set; the operators, ! and ToString read it only
    /// in that state, though CopyFrom and Equals still copy and compare it in every state.
    /// </summary>
    public class BooleanVirtualValue : IBooleanVirtualValue
    {
        public IVirtualValue Parent { get; set; }

        public VirtualState State { get; private set; }
        public bool Value { get; private set; }
        public bool Assigned { get; set; }
        public SyntaxNode ContractExpression { get; private set; }
        public ContractType ContractType { get; private set; }

        /// <summary>
        /// Stays null until a mutator needs it, and every mutator creates it with ??=. Annotations
        /// returns an empty array while it is null, so readers never see null.
        /// </summary>
        private HashSet<IVariableAnnotation> _annotations = null;
        public IReadOnlyCollection<IVariableAnnotation> Annotations => (IReadOnlyCollection<IVariableAnnotation>)_annotations ?? Array.Empty<IVariableAnnotation>();

        /// <summary>
        /// True only when State is Undefined, Assigned is false and there are no annotations.
        /// ResetToDefault moves to Unknown, so a reset value is not default.
        /// </summary>
        public bool IsDefault => State == VirtualState.Undefined && Assigned == false && (_annotations is null || _annotations.Count == 0);

        public BooleanVirtualValue(IEnumerable<IVariableAnnotation> annotations = null)
        {
            // The set is created only for a non-empty sequence, so passing an empty list leaves
            // _annotations null.
            if (annotations is not null && annotations.Any())
            {
                _annotations ??= new();
                _annotations.UnionWith(annotations);
            }
        }

        /// <summary>
        /// ContractType is taken from the argument only when an expression is given. Without one,
        /// it keeps the property's initial value even if a type is passed.
        /// </summary>
        public BooleanVirtualValue(bool value, SyntaxNode contractExpression = null, ContractType contractType = ContractType.Explicit, IEnumerable<IVariableAnnotation> annotations = null) : this(annotations)
        {
            State = VirtualState.Set;
            Value = value;

            ContractExpression = contractExpression;
            if (contractExpression is not null)
            {
                ContractType = contractType;
            }
        }

        /// <summary>
        /// Unlike the bool constructor, ContractType is assigned whether or not an expression is
        /// supplied.
        /// </summary>
        public BooleanVirtualValue(VirtualState state, SyntaxNode contractExpression = null, ContractType contractType = ContractType.Undefined, IEnumerable<IVariableAnnotation> annotations = null) : this(annotations)
        {
            State = state;

            if (contractExpression is not null)
            {
                ContractExpression = contractExpression;
            }
            ContractType = contractType;
        }

        /// <summary>
        /// The expression is always replaced. With a non-null expression, the type changes only
        /// when ContainerUtils.CanOverrideContractType allows moving from the current type to the
        /// new one. A null expression resets the type to Undefined.
        /// </summary>
        public void SetContract(SyntaxNode contractExpression, ContractType contractType = ContractType.Explicit)
        {
            ContractExpression = contractExpression;
            if (contractExpression is not null)
            {
                if (ContainerUtils.CanOverrideContractType(ContractType, contractType))
                {
                    ContractType = contractType;
                }
            }
            else
            {
                ContractType = ContractType.Undefined;
            }
        }

        /// <summary>
        /// Marks the value as assigned. Passing needClearAnnotations = false keeps annotations
        /// gathered earlier, such as origins, across the new constant.
        /// </summary>
        public void SetConstant(bool newValue, SyntaxNode contractExpression = null, ContractType contractType = ContractType.Explicit, bool needClearAnnotations = true)
        {
            State = VirtualState.Set;
            Value = newValue;
            Assigned = true;
            ContractExpression = contractExpression;
            if (contractExpression is not null)
            {
                ContractType = contractType;
            }
            if (needClearAnnotations)
            {
                _annotations?.Clear();
            }

        }

        /// <summary>
        /// Annotations live in a HashSet, so adding an annotation equal to one already stored keeps
        /// a single copy.
        /// </summary>
        public void AppendUtilizationEvent(SyntaxNode originatingNode, UtilizationEventType eventType, SyntaxNode site, IVirtualValue valueAtSite)
        {
            _annotations ??= new();
            _ = _annotations.Add(new VariableAnnotation<UtilizationEventType>(eventType, originatingNode, site, valueAtSite));
        }

        public void AppendUtilizationEvent(VariableAnnotation<UtilizationEventType> annotation)
        {
            _annotations ??= new();
            _ = _annotations.Add(annotation);
        }

        void IVirtualValue.AppendUtilizationEvent(SyntaxNode newOriginatingNode, VariableAnnotation<UtilizationEventType> oldAnnotation)
        {
            _annotations ??= new();
            AnnotationUtils.AppendUtilizationEvent(_annotations, newOriginatingNode, oldAnnotation);
        }

        public void AppendAnnotations(IEnumerable<IVariableAnnotation> annotations)
        {
            _annotations ??= new();
            _annotations.UnionWith(annotations);
        }

        /// <summary>
        /// Each stored annotation is checked with Contains against the argument, so the argument
        /// sequence is enumerated once per stored annotation.
        /// </summary>
        public void RemoveAnnotations(IEnumerable<IVariableAnnotation> annotations)
        {
            _annotations ??= new();
            _ = _annotations.RemoveWhere(a => annotations.Contains(a));
        }

        /// <summary>
        /// Copies only utilization-event annotations from the other value; origin and relation
        /// annotations are not merged.
        /// </summary>
        public void MergeUtilizationAnnotations(IVirtualValue other)
        {
            _annotations ??= new();
            foreach (VariableAnnotation<UtilizationEventType> annotation in other.Annotations.OfType<VariableAnnotation<UtilizationEventType>>())
            {
                _ = _annotations.Add(annotation);
            }
        }

        public void AppendOrigin(SyntaxNode originatingNode, OriginType originType)
        {
            _annotations ??= [];
            _ = _annotations.Add(new VariableAnnotation<OriginType>(originType, originatingNode, originatingNode, null));
        }

        /// <summary>
        /// Reads back the relations stored by AppendDependentVariable.
        /// </summary>
        public IEnumerable<BoolRelatedToVarAnnotation> GetRelations() => Annotations.OfType<BoolRelatedToVarAnnotation>();

        internal void AppendDependentVariable(bool conditionValue, IVirtualVariable variableWithCorrespondingValue, SyntaxNode relationSite)
        {
            _annotations ??= [];
            _ = _annotations.Add(new BoolRelatedToVarAnnotation(conditionValue, variableWithCorrespondingValue, relationSite));
        }

        /// <summary>
        /// Returns early when no set exists, so removing by type never allocates one.
        /// </summary>
        public void RemoveAnnotations<T>(T type) where T : Enum
        {
            if (_annotations is null)
            {
                return;
            }

            AnnotationUtils.RemoveAnnotations(_annotations, type);
        }

        /// <summary>
        /// Only BooleanVirtualValue constants are accepted; any other IVirtualValue throws
        /// ArgumentException.
        /// </summary>
        public void ExcludeConstant(IVirtualValue constant, bool needClearAnnotations = true)
        {
            if (constant is not BooleanVirtualValue castedConstant)
            {
                throw new ArgumentException("Constant should be of 'BooleanVirtualValue' type.");
            }
            else
            {
                ExcludeConstant(castedConstant, needClearAnnotations);
            }
        }

        /// <summary>
        /// Removes one possible bool from this value. A constant that is not Set changes nothing.
        /// Unknown becomes the opposite bool, e.g. excluding true from Unknown yields Set false. A
        /// Set value equal to the constant leaves nothing, so it becomes Empty; a different one
        /// stays. Empty stays Empty, and any other state throws.
        /// </summary>
        private void ExcludeConstant(BooleanVirtualValue other, bool needClearAnnotations = true)
        {
            if (other.State != VirtualState.Set)
            {
                return;
            }

            switch (State)
            {
                case VirtualState.Unknown:
                    Value = !other.Value;
                    State = VirtualState.Set;
                    ContractExpression = other.ContractExpression;
                    ContractType = other.ContractType;
                    // Annotations are touched only when the excluded constant has some. Otherwise
                    // existing annotations survive even with needClearAnnotations true.
                    if (other._annotations?.Any() ?? false)
                    {
                        _annotations ??= [];
                        if (needClearAnnotations)
                        {
                            _annotations.Clear();
                        }
                        _annotations.UnionWith(other._annotations);
                    }
                    break;
                case VirtualState.Set:
                    if (Value == other.Value)
                    {
                        State = VirtualState.Empty;
                    }
                    break;
                case VirtualState.Empty:
                    break;
                default:
                    throw new NotSupportedException();
            }
        }

        public void ResetToDefault()
        {
            ResetToDefault(false);
        }

        /// <summary>
        /// State becomes Unknown and the contract is cleared. Assigned is written only when
        /// preserveAssignments is false. Annotations are emptied, but the set object is kept.
        /// </summary>
        public void ResetToDefault(bool preserveAssignments)
        {
            State = VirtualState.Unknown;
            if (!preserveAssignments)
            {
                Assigned = true;
            }
            ContractExpression = null;
            ContractType = ContractType.Undefined;
            _annotations?.Clear();
        }

        /// <summary>
        /// Only state, contract and annotations change; Value, Assigned and Parent are left as they
        /// were.
        /// </summary>
        public void Clear()
        {
            State = VirtualState.Empty;
            ContractExpression = null;
            ContractType = ContractType.Undefined;
            _annotations?.Clear();
        }

        /// <summary>
        /// Returns a fresh value whose only link to this one is Parent; state, bool, contract and
        /// annotations are not copied.
        /// </summary>
        public BooleanVirtualValue CopyAsDefault()
        {
            return new BooleanVirtualValue() { Parent = this };
        }

        IVirtualValue IVirtualValue.Clone()
        {
            return Clone();
        }

        IVirtualValue IVirtualValue.Clone(bool preserveAssigmnents)
        {
            return Clone(preserveAssigmnents);
        }

        /// <summary>
        /// Parent must be set after CopyFrom, because CopyFrom overwrites Parent with the source's
        /// parent.
        /// </summary>
        public BooleanVirtualValue Clone(bool preserveAssignments = false)
        {
            var result = new BooleanVirtualValue();
            result.CopyFrom(this, preserveAssignments, true);
            result.Parent = this;
            return result;
        }

        public void CopyFrom(IVirtualValue other)
        {
            CopyFrom(other, false, true);
        }

        /// <summary>
        /// Parent, State, Value and the contract are always copied. Assigned is copied only with
        /// preserveAssignments. With preserveAnnotations false, this value's own annotations stay
        /// untouched.
        /// </summary>
        public void CopyFrom(IVirtualValue other, bool preserveAssignments, bool preserveAnnotations)
        {
            if (other is not BooleanVirtualValue castedOther)
            {
                throw new ArgumentException($"The value should be of 'BooleanVirtualValue' type.");
            }
            else
            {
                Parent = castedOther.Parent;

                State = castedOther.State;
                Value = castedOther.Value;
                if (preserveAssignments)
                {
                    Assigned = castedOther.Assigned;
                }
                ContractExpression = other.ContractExpression;
                ContractType = other.ContractType;

                if (preserveAnnotations)
                {
                    // Clearing first makes the result equal to the source's annotations rather
                    // than a merge of both sets.
                    _annotations?.Clear();
                    if (other.Annotations.Any())
                    {
                        _annotations ??= [];
                        _annotations.UnionWith(other.Annotations);
                    }
                }
            }
        }

        /// <summary>
        /// The cast throws InvalidCastException if other is not a BooleanVirtualValue.
        /// </summary>
        IVirtualValue IVirtualValue.AndOperator(IVirtualValue other)
        {
            return this & (BooleanVirtualValue)other;
        }

        /// <summary>
        /// The result's Parent is the left operand, unlike |, which uses the right.
        /// </summary>
        public static BooleanVirtualValue operator &(BooleanVirtualValue left, BooleanVirtualValue right)
        {
            var result = CalculateAnd(left, right);
            result.Parent = left;
            return result;
        }

        /// <summary>
        /// Intersects possible values. Empty with anything gives Empty. Unknown &amp; Unknown gives
        /// Unknown. Set &amp; Unknown keeps the Set side, e.g. true &amp; Unknown gives Set true
        /// with the left annotations. Equal Sets keep the value; true &amp; false gives Empty. The
        /// checks are separate ifs that do not overlap. A pair with Undefined and no Empty matches
        /// none and throws.
        /// </summary>
        private static BooleanVirtualValue CalculateAnd(BooleanVirtualValue left, BooleanVirtualValue right)
        {
            BooleanVirtualValue output = null;
            if (left.State == VirtualState.Empty || right.State == VirtualState.Empty)
            {
                output = new(VirtualState.Empty);
            }
            if (left.State == VirtualState.Unknown && right.State == VirtualState.Unknown)
            {
                // Annotations are not added due to no meaningful information.
                output = new(VirtualState.Unknown, left.ContractExpression, left.ContractType);
            }
            if (left.State == VirtualState.Set && right.State == VirtualState.Unknown)
            {
                // Annotations are copied due to more general results.
                output = new(left.Value, left.ContractExpression, left.ContractType, annotations: left.Annotations);
            }
            if (left.State == VirtualState.Unknown && right.State == VirtualState.Set)
            {
                // Annotations are copied due to more general results.
                output = new(right.Value, right.ContractExpression, right.ContractType, annotations: right.Annotations);
            }
            if (left.State == VirtualState.Set && right.State == VirtualState.Set)
            {
                if (left.Value == right.Value)
                {
                    // Annotations are merged due to they are equal.
                    output = new(left.Value, left.ContractExpression ?? right.ContractExpression, ContainerUtils.GetContractType(left, right), left.Annotations.Union(right.Annotations));
                }
                else
                {
                    output = new(VirtualState.Empty);
                }
            }

            // Value-origin annotations on the result are replaced by the left operand's only; the
            // right operand's value origins are dropped.
            if (output is not null)
            {
                output.RemoveAnnotations(OriginType.Value);
                output.AppendAnnotations(VirtualValueExtensions.FindAnnotations(left, OriginType.Value));

                return output;
            }

            throw new NotSupportedException();
        }

        IVirtualValue IVirtualValue.OrOperator(IVirtualValue other)
        {
            return this | (BooleanVirtualValue)other;
        }

        /// <summary>
        /// The result's Parent is the right operand.
        /// </summary>
        public static BooleanVirtualValue operator |(BooleanVirtualValue left, BooleanVirtualValue right)
        {
            var result = CalculateOr(left, right);
            result.Parent = right;
            return result;
        }

        /// <summary>
        /// Unites possible values. Unknown with anything gives Unknown, which also makes Undefined
        /// | Unknown succeed. Empty | Empty gives Empty. Set | Empty keeps the Set side. Equal Sets
        /// keep the value, and true | false gives Unknown because both bools are possible. Other
        /// pairs with Undefined throw.
        /// </summary>
        private static BooleanVirtualValue CalculateOr(BooleanVirtualValue left, BooleanVirtualValue right)
        {
            BooleanVirtualValue output = null;
            if (left.State == VirtualState.Unknown || right.State == VirtualState.Unknown)
            {
                output = new(VirtualState.Unknown);
            }
            if (left.State == VirtualState.Empty && right.State == VirtualState.Empty)
            {
                output = new(VirtualState.Empty);
            }
            if (left.State == VirtualState.Set && right.State == VirtualState.Empty)
            {
                // Annotations are copied due to more general results.
                output = new(left.Value, left.ContractExpression, left.ContractType, annotations: left.Annotations);
            }
            if (left.State == VirtualState.Empty && right.State == VirtualState.Set)
            {
                // Annotations are copied due to more general results.
                output = new(right.Value, right.ContractExpression, right.ContractType, annotations: right.Annotations);
            }
            if (left.State == VirtualState.Set && right.State == VirtualState.Set)
            {
                if (left.Value == right.Value)
                {
                    // Annotations are merged due to more general results.
                    output = new(left.Value, left.ContractExpression ?? right.ContractExpression, ContainerUtils.GetContractType(left, right), left.Annotations.Union(right.Annotations));
                }
                else
                {
                    output = new(VirtualState.Unknown);
                }
            }

            if (output is not null)
            {
                // Unlike AND, value-origin annotations are collected from both operands.
                output.RemoveAnnotations(OriginType.Value);
                output.AppendAnnotations(VirtualValueExtensions.FindAnnotations(left, OriginType.Value));
                output.AppendAnnotations(VirtualValueExtensions.FindAnnotations(right, OriginType.Value));

                return output;
            }

            throw new NotSupportedException();
        }

        public IVirtualValue NotOperator()
        {
            return !this;
        }

        /// <summary>
        /// Only Set values are flipped and keep their contract. Any other state is kept as is, the
        /// contract is dropped, and annotations are carried over in both cases.
        /// </summary>
        public static BooleanVirtualValue operator !(BooleanVirtualValue other)
        {
            if (other.State == VirtualState.Set)
            {
                return new(!other.Value, other.ContractExpression, other.ContractType, annotations: other.Annotations);
            }
            return new(other.State, annotations: other.Annotations);
        }

        /// <summary>
        /// Always performs a precise (annotations-aware) comparison.
        /// </summary>
        public bool PreciseEquals(IVirtualValue other)
        {
            return Equals(other);
        }

        /// <summary>
        /// Always performs a precise comparison.
        /// </summary>
        public override bool Equals(object obj)
        {
            // Any object that is not a BooleanVirtualValue, including null, compares unequal.
            if (obj is not BooleanVirtualValue other)
            {
                return ReferenceEquals(this, obj);
            }

            // Assigned, the contract and Parent are ignored. Value is compared even outside the
            // Set state.
            return State == other.State && Value == other.Value && AnnotationUtils.AreAnnotationsEqual(_annotations, other._annotations, false);
        }

        public override int GetHashCode()
        {
            // Hashes only the state, which stays consistent with Equals because equal values share
            // State.
            return State.GetHashCode();
        }

        /// <summary>
        /// With a null left side, the result is true only when both are null. Otherwise Equals
        /// decides, and it treats a null right side as unequal.
        /// </summary>
        public static bool operator ==(BooleanVirtualValue a, BooleanVirtualValue b)
        {
            if (a is null)
            {
                return ReferenceEquals(a, b);
            }

            return a.Equals(b);
        }

        public static bool operator !=(BooleanVirtualValue a, BooleanVirtualValue b)
        {
            if (a is null)
            {
                return !ReferenceEquals(a, b);
            }

            return !a.Equals(b);
        }

        public override string ToString()
        {
            // States not listed, such as Undefined, print "Incorrect State". For example, an
            // assigned Set true with no contract or annotations prints "[True](Asgnd)".
            string stringRepresentation = string.Empty;
            switch (State)
            {
                case VirtualState.Empty:
                    stringRepresentation = "[Empty]";
                    break;
                case VirtualState.Set:
                    stringRepresentation = $"[{Value}]";
                    break;
                case VirtualState.Unknown:
                    stringRepresentation = "[Unknown]";
                    break;
                default:
                    stringRepresentation = "Incorrect State";
                    break;
            }

            return stringRepresentation
                + (Assigned ? "(Asgnd)" : string.Empty)
                + (ContractExpression is not null ? "(Ctr:" + ContractType + ")" : string.Empty)
                + (Annotations.Any() ? ("(" + string.Join(",", Annotations.Select(item => item.TypeString)) + ")") : string.Empty);
        }
    }
}
