/*
 * Holds a settable sequence of placeholder-to-value pairs and produces a rules config object when
 * asked to resolve them.
 */
namespace BelraVex.ObmeRix.Analyzer.Core
{
    internal interface IPlaceholdersToValuesContainer
    {
        System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, string>> PlacheholdersToValues { get; set; }
        EVBENORRulesConfig TryResolvePlaceholders();
    }
}
