/*
 * Method-level annotation bits covering return-value use, reentrancy, immutability, disposal,
 * assertion kinds, halting and collection processing. The enum is backed by long so that
 * PossibleWrongExpectedReturnValue, at bit 32, fits.
 */
using System;

namespace BelraVex.ObmeRix.Analyzer.Core.Annotations
{
    [Flags]
    public enum MethodFlags : long
    {
        None = 0,
        ArgIndifferent = 0x1,
        UseReturn = 0x2,
        IsFormat = 0x4,
        NotLookToSubclass = 0x8,
        ControlNotReturned = 0x10,
        /// <summary>
        /// IsReentrant and IsNotReentrant are separate bits, so a method can carry neither, meaning
        /// no statement either way. IsImmutableState and IsNotImmutableState below work the same
        /// way.
        /// </summary>
        IsReentrant = 0x20,
        IsNotReentrant = 0x40,

        IsImmutableState = 0x80,
        IsNotImmutableState = 0x100,
        ThreadSync      = 0x200,
        Disposing = 0x400,
        IsReturnsNewValue = 0x800,
        IsExternalModification = 0x1000,
        /// <summary>
        /// Each assert bit names one condition an assertion method checks.
        /// </summary>
        IsAssertTrue = 0x2000,
        IsAssertFalse = 0x4000,
        IsAssertNull = 0x8000,
        IsAssertNotNull = 0x10000,
        IsAssertFail = 0x20000,
        IsReturnsInternal = 0x40000,
        IsHaltMethod = 0x80000,
        IsUnspecifiedValidation = 0x100000,
        CallerIsXMLParser = 0x200000,
        CanBeUsedAfterDispose = 0x400000,
        EmptyCollectionException = 0x800000,
        FormForwardSection = 0x1000000,
        FormBackwardSection = 0x2000000,
        IsDestructionOfUnityObject = 0x4000000,
        ImmediateCollectionProcessing = 0x8000000,
        DefferedCollectionProcessing = 0x10000000,
        AddsDataToCaller = 0x20000000,
        CreatesInternalStateSnapshot = 0x40000000,
        ModifiesCollection = 0x80000000,
        PossibleWrongExpectedReturnValue = 0x100000000
    }
}
