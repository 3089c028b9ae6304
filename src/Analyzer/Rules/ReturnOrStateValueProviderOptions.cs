using System;

namespace BelraVex.ObmeRix.Analyzer.Core
{
    /// <summary>
    /// What SemanticModelAdapter.IsReturnNewValueMethod also checks: whether the method's object
    /// is immutable, and whether a plain override of an annotated method counts as annotated.
    /// </summary>
    [Flags]
    public enum ReturnOrStateValueProviderOptions
    {
        None = 0,
        CheckForImmutability = 1 << 0,
        CheckForPlainOverride = 1 << 1,
    }
}
