/*
 * Return-value annotation bits in an int-backed flags enum, one bit per member from 0x1 to 0x200,
 * so any combination fits in the low ten bits.
 */
using System;

namespace BelraVex.ObmeRix.Analyzer.Core.Annotations
{
    [Flags]
    public enum ReturnFlags
    {
        None = 0,
        NotLookToSubclass = 0x1,
        NotNull = 0x2,
        CanReturnDefaultNullValue = 0x4,
        AnnotationsTransferDependsOnCaller = 0x8,
        TaintedDataSource = 0x10,
        AnnotationsTransferDependsOnAllArgs = 0x20,
        MayContainSensitiveData = 0x40,
        FilePath = 0x80,
        TaintAnnotationTransferDependsOnCaller = 0x100,
        NewCollectionWithTheSameCount = 0x200
    }
}
