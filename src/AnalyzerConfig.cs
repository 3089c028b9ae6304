namespace BelraVex.ObmeRix
{
    /// <summary>
    /// How the files changed since the last run are found. NotDefined leaves the choice to the
    /// settings (and then to the full preprocessed-includes tracking when changed files are asked
    /// for).
    /// </summary>
    public enum DependencyCacheTrackingMode
    {
        NotDefined,
        Off,
        Strict,
        TrackIncludesFullPreprocessedMode,
        FileModificationTime
    }

    public enum MisraCppVersion
    {
        /// <summary>
        /// Each edition value equals its publication year, so casting to int gives 2008.
        /// </summary>
        Version2008 = 2008,
        Version2023 = 2023
    }

    public enum MisraCVersion
    {
        Version2012 = 2012,
        Version2023 = 2023
    }

    /// <summary>
    /// SuppressedMessagesAndFalseAlarms is a separate member, not a flags combination of the two
    /// before it.
    /// </summary>
    public enum FilteredOutMessagesSavingMode
    {
        None,
        OnlySuppressedMessages,
        OnlyFalseAlarms,
        SuppressedMessagesAndFalseAlarms,
        AllFilteredOutMessages
    }
}
