namespace BelraVex.ObmeRix.Analyzer.Core
{
    internal static class ProjectPropertiesResolver
    {
        /// <summary>
        /// Replaces each placeholder the container knows, such as {$Configuration}, with its value.
        /// Placeholders it does not know stay in the text.
        /// </summary>
        internal static string TryResolvePlaceholders(IPlaceholdersResolvable item, string value,
                                                      IPlaceholdersToValuesContainer placeholdersToValuesContainer)
        {
            var pairs = placeholdersToValuesContainer?.PlacheholdersToValues;
            if (string.IsNullOrEmpty(value) || pairs == null)
                return value;

            foreach (var pair in pairs)
                value = value.Replace(pair.Key, pair.Value ?? string.Empty);

            return value;
        }
    }
}
