/*
 * Contract for processing results whose placeholders can be filled in from a placeholder-to-value
 * container.
 */
using BelraVex.ObmeRix.Analyzer;

namespace BelraVex.ObmeRix.Analyzer.Core
{
    interface IPlaceholdersResolvable : IProcessingResult
    {
        void TryResolvePlaceholders(IPlaceholdersToValuesContainer placeholdersToValuesContainer);
    }
}
