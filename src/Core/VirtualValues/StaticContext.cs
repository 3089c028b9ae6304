namespace BelraVex.ObmeRix.Core.VirtualValues;

/// <summary>
/// A property of a piece of code known without running it.
/// </summary>
public enum StaticContext
{
    /// <summary>
    /// Code that runs only in rare cases (a branch taken only on failure, the right side of ??
    /// that is rarely needed).
    /// </summary>
    RarelyExecutedCode
}
