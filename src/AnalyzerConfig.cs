namespace BelraVex.ObmeRix
{
    public enum DependencyCacheTrackingMode
    {
        Disabled,
        ModifiedFilesOnly,
        ModifiedAndWarningsContainingFiles
    }

    public enum MisraCppVersion
    {
        /// <summary>
        /// Each edition value equals its publication year, so casting to int gives 2008.
        /// </summary>
        MISRA_Cpp_2008 = 2008
    }

    public enum MisraCVersion
    {
        MISRA_C_2012 = 2012,
        MISRA_C_2023 = 2023
    }

    /// <summary>
    /// SuppressedAndFalseAlarms is a separate member, not a flags combination of the two before it.
    /// </summary>
    public enum FilteredOutMessagesSavingMode
    {
        None,
        OnlySuppressed,
        OnlyFalseAlarms,
        SuppressedAndFalseAlarms,
        All
    }
}
