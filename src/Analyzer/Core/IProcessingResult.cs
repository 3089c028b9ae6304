namespace BelraVex.ObmeRix.Analyzer.Core
{
    /// <summary>
    /// Marks a config item that takes part in the processing done after a config is read:
    /// resolving relative paths and placeholders.
    /// </summary>
    interface IProcessingResult
    {
    }
}
