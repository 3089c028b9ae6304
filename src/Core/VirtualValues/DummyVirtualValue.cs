/*
 * Provides a placeholder IVirtualValue that tracks no analysis state. Annotation, origin,
 * utilization, copy and exclusion calls do nothing, Annotations is always empty, IsDefault is
 * always true and State is always VirtualState.Empty. Only Assigned, the contract expression and
 * type, and Parent hold data. Clone, CopyAsDefault and NotOperator each return a new instance,
 * equality is by reference, and the AND and OR operators throw NotSupportedException.
 */
using System.Linq;
using System.Threading;
using System;
using System.Collections.Generic;
using Microsoft.CodeAnalysis;

namespace BelraVex.ObmeRix.Core.VirtualValues
{
    public class DummyVirtualValue: IVirtualValue
    {
        public DummyVirtualValue()
        {
        }

        public void ResetToDefault() => ResetToDefault(preserveAssignments: false);
        /// <summary>
        /// Passing false marks the value as assigned, and passing true leaves Assigned as it was.
        /// The parameterless overload passes false, so it always sets Assigned to true.
        /// </summary>
        public void ResetToDefault(bool preserveAssignments)
        {
            if (!preserveAssignments)
            {
                Assigned = true;
            }
        }
        
        public void Clear()
        {
        }

        /// <summary>
        /// Creates a copy of the current <see cref="DummyVirtualValue"/> that is in default state.
        /// </summary>
        /// <returns>A <see cref="DummyVirtualValue"/>.</returns>
        public DummyVirtualValue CopyAsDefault()
        {
            return new DummyVirtualValue();
        }

        IVirtualValue IVirtualValue.Clone() => Clone();
        /// <summary>
        /// The flag is not read here: both interface Clone overloads return a fresh instance with
        /// Assigned false and no contract or Parent, just like CopyAsDefault.
        /// </summary>
        IVirtualValue IVirtualValue.Clone(bool preserveAssigmnents) => Clone();

        public DummyVirtualValue Clone()
        {
            return new DummyVirtualValue();
        }

        /// <summary>
        /// Stores the node and kind as given. When no kind is passed, the kind is
        /// ContractType.Explicit.
        /// </summary>
        public void SetContract(SyntaxNode contractExpression,
                                ContractType contractType = ContractType.Explicit)
        {
            ContractExpression = contractExpression;
            ContractType = contractType;
        }

        public void AppendOrigin(SyntaxNode originatingNode, OriginType originType)
        {
        }

        public void AppendUtilizationEvent(SyntaxNode originatingNode, UtilizationEventType eventType, SyntaxNode? site, IVirtualValue valueAtSite)
        {
        }

        public void AppendAnnotations(IEnumerable<IVariableAnnotation> annotations)
        {
        }

        public void RemoveAnnotations(IEnumerable<IVariableAnnotation> annotations)
        {
        }

        void IVirtualValue.AppendUtilizationEvent(SyntaxNode newOriginatingNode, VariableAnnotation<UtilizationEventType> oldAnnotation)
        {
        }

        public void AppendUtilizationEvent(VariableAnnotation<UtilizationEventType> annotation)
        {
        }

        public void MergeUtilizationAnnotations(IVirtualValue other)
        {
        }
        
        public void RemoveAnnotations<T>(T type) where T : Enum
        {
        }

        public bool PreciseEquals(IVirtualValue other)
        {
            return Equals(other);
        }
        
        /// <summary>
        /// Only the same object is equal, so two separately created dummies never compare equal,
        /// such as a value and its Clone. PreciseEquals uses the same rule.
        /// </summary>
        public override bool Equals(object obj) => obj is DummyVirtualValue && ReferenceEquals(this, obj);
        
        public IVirtualValue NotOperator()
        {
            return new DummyVirtualValue();
        }
       
        /// <summary>
        /// A constant hash is consistent with reference equality, since equal objects must share a
        /// hash.
        /// </summary>
        public override int GetHashCode()
        {
            return 0;
        }

        void IVirtualValue.ExcludeConstant(IVirtualValue constant, bool needClearAnnotations)
        {
        }

        /// <summary>
        /// If both are null the result is true, and a null left with a non-null right gives false.
        /// Otherwise the left's Equals decides, and != mirrors this.
        /// </summary>
        public static bool operator ==(DummyVirtualValue a, DummyVirtualValue b)
        {
            if (a is null)
                return ReferenceEquals(a, b);

            return a.Equals(b);
        }

        public static bool operator !=(DummyVirtualValue a, DummyVirtualValue b)
        {
            if (a is null)
                return !ReferenceEquals(a, b);

            return !a.Equals(b);
        }

        public override string ToString() => "[Dummy]";
        /// <summary>
        /// Calling AND or OR on a dummy through the interface throws NotSupportedException instead
        /// of returning a value.
        /// </summary>
        IVirtualValue IVirtualValue.AndOperator(IVirtualValue other) => throw new NotSupportedException("'AND' operator is not supported for Dummy Value");

        IVirtualValue IVirtualValue.OrOperator(IVirtualValue other) => throw new NotSupportedException("'OR' operator is not supported for Dummy value.");
        public void CopyFrom(IVirtualValue other)
        {
        }

        public void CopyFrom(IVirtualValue other, bool copyAssignments, bool copyAnnotations)
        {
        }

        public bool Assigned { get; set; }

        public SyntaxNode? ContractExpression { get; private set; }

        public ContractType ContractType { get; private set; }

        public IVirtualValue? Parent { get; set; }
        /// <summary>
        /// Reads return the shared empty array, so annotations appended earlier are never visible
        /// here.
        /// </summary>
        public IReadOnlyCollection<IVariableAnnotation> Annotations => Array.Empty<IVariableAnnotation>();

        public bool IsDefault => true;
        public VirtualState State { get; } = VirtualState.Empty;
    }
}
