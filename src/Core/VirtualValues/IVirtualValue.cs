/*
 * The abstract state tracked for a value during analysis. It holds a VirtualState, an optional
 * contract node with its ContractType, an assigned flag, a settable parent link and a read-only
 * collection of annotations. Implementations support copying, cloning with or without assignments,
 * resetting to default, and/or/not combination with another value, and precise equality.
 * Annotations can be appended, removed or merged from another value.
 */
using System;
using System.Linq;
using System.Threading;
using System.Collections.Generic;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace BelraVex.ObmeRix.Core.VirtualValues;

public interface IVirtualValue {
    bool Assigned { get; set; }

    SyntaxNode? ContractExpression { get; }
    ContractType ContractType { get; }
    VirtualState State { get; }

    void ResetToDefault(bool preserveAssignments);
    void ResetToDefault();
    void Clear();
    void CopyFrom(IVirtualValue other);
    /// <summary>
    /// The plain CopyFrom overload takes no flags. This overload lets the caller choose whether
    /// assignment state and annotations come across.
    /// </summary>
    void CopyFrom(IVirtualValue other, bool copyAssignments, bool copyAnnotations);

    bool PreciseEquals(IVirtualValue other);

    IVirtualValue OrOperator(IVirtualValue other);
    IVirtualValue AndOperator(IVirtualValue other);
    IVirtualValue NotOperator();

    /// <summary>
    /// When contractType is omitted, the contract is recorded as Explicit.
    /// </summary>
    void SetContract(SyntaxNode contractExpression, ContractType contractType = ContractType.Explicit);

    void AppendOrigin(SyntaxNode? originatingNode, OriginType originType);

    void AppendUtilizationEvent(SyntaxNode? newOriginatingNode,
        VariableAnnotation<UtilizationEventType> oldAnnotation);

    void AppendUtilizationEvent(VariableAnnotation<UtilizationEventType> annotation);

    void AppendAnnotations(IEnumerable<IVariableAnnotation> annotations);
    void RemoveAnnotations(IEnumerable<IVariableAnnotation> annotations);
    void ExcludeConstant(IVirtualValue constant, bool needClearAnnotations = true);
    IReadOnlyCollection<IVariableAnnotation> Annotations { get; }
    void MergeUtilizationAnnotations(IVirtualValue other);

    IVirtualValue Clone();
    /// <summary>
    /// This overload is keyed by an enum value, unlike the overload above that takes a collection
    /// of annotation instances.
    /// </summary>
    void RemoveAnnotations<T>(T type) where T : Enum;
    IVirtualValue Clone(bool preserveAssignments);
    IVirtualValue? Parent { get; set; }
    bool IsDefault { get; }
}
