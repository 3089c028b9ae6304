/*
 * Parses and holds the //V_ANALYSIS_THREADS setting, which is either a fixed thread count or a
 * percentage of the processors. Parse checks the captured text against ValueRegex. It rejects
 * zero, percentages above 100 and absolute counts in solution-level configs, and in each of those
 * cases it returns an item that carries an ErrorMessage instead of throwing. GetThreadCount turns
 * the stored value into a concrete count for a given processor count. Dump writes the setting back
 * in config form, or writes nothing for an item built from an error.
 */
using System;
using System.Text.RegularExpressions;

namespace BelraVex.ObmeRix.Analyzer.Core
{
    public class AnalysisThreadsItem : ConfigItemBase
    {
        public const string ItemName = "//V_ANALYSIS_THREADS";
        public const string ValueGroupName = "value";
        /// <summary>
        /// The value group is optional, so a line holding only the item name still matches, and
        /// whatever value the caller passes on is then rejected by Parse.
        /// </summary>
        public static readonly string RegexPattern = @"^\s*" + ItemName + @"(\s+(?<" + ValueGroupName + @">.*?))?\s*$";
        /// <summary>
        /// At most nine digits keeps the number below uint.MaxValue, so uint.Parse cannot overflow;
        /// the percent sign must follow the digits directly, with no space between them.
        /// </summary>
        private static readonly Regex ValueRegex = new Regex(@"^(?<number>\d{1,9})(?<percent>%?)$");

        public override ConfigItemType TypeItem => ConfigItemType.AnalysisThreads;

        public uint Value { get; }
        public bool IsPercent { get; }
        public string? ErrorMessage { get; }

        private AnalysisThreadsItem(uint value, bool isPercent, string? errorMessage)
        {
            Value = value;
            IsPercent = isPercent;
            ErrorMessage = errorMessage;
            RuleCode = ItemName;
        }

        internal static AnalysisThreadsItem Parse(
            string? value,
            EVBENORRulesConfig.EVBENORConfigType configType,
            string filePath,
            int lineNumber)
        {
            var valueMatch = ValueRegex.Match(value ?? String.Empty);
            // A failed match gives 0, which the check below treats as invalid; leading zeros are
            // accepted, so "007" becomes 7.
            var threadCount = valueMatch.Success ? uint.Parse(valueMatch.Groups["number"].Value) : 0;
            // On a failed match the group is empty, so isPercent is false.
            var isPercent = valueMatch.Groups["percent"].Value.Length > 0;

            var configLocation = $"'{filePath}' at line {lineNumber}";
            // For example, "0" and "150%" are rejected, while "100%" and "12" pass this check.
            if (!valueMatch.Success || threadCount == 0 || (isPercent && threadCount > 100))
            {
                return new AnalysisThreadsItem(0, false,
                    $"Invalid value '{value}' of the {ItemName} setting in {configLocation}. " +
                    "Specify the number of threads or a percentage of threads.");
            }

            else if (!isPercent && configType == EVBENORRulesConfig.EVBENORConfigType.SolutionLevel)
            {
                // A solution-level config accepts only percentages, so a value such as "8" there
                // is rejected even though it passed the first check.
                return new AnalysisThreadsItem(0, false,
                    $"Invalid value '{value}' of the {ItemName} setting in {configLocation}. " +
                    $"Only a percentage of threads can be specified in the " +
                    $"{EVBENORRulesConfig.GetConfigTypeName(configType)} .pvsconfig file.");
            }

            return new AnalysisThreadsItem(threadCount, isPercent, null);
        }

        /// <summary>
        /// A percentage is rounded up, so 8 processors at 30% gives ceil(2.4) = 3, and 1% of one
        /// processor still gives 1. An absolute value is returned as is, whatever processorCount
        /// is.
        /// </summary>
        public int GetThreadCount(int processorCount)
            => IsPercent ? (int)Math.Ceiling(processorCount * (double)Value / 100) : (int)Value;

        public override bool AddItemConfigHelper(ref ConfigItemBase? otherItem)
        {
            return false;
        }

        public override bool Equals(object? obj)
        {
            if (obj is not AnalysisThreadsItem item)
                return false;

            if (ReferenceEquals(this, obj))
                return true;

            return Value == item.Value
                   && IsPercent == item.IsPercent
                   && ErrorMessage == item.ErrorMessage;
        }

        /// <summary>
        /// ErrorMessage is left out of the hash; items that are equal still hash alike, because
        /// they share Value and IsPercent.
        /// </summary>
        public override int GetHashCode() => Value.GetHashCode() ^ IsPercent.GetHashCode();

        public override string Dump()
        {
            if (ErrorMessage != null)
                return ""; // Do not emit invalid line to config in the IDE

            var suffix = IsPercent ? "%" : "";
            return $"{ItemName} {Value}{suffix}";
        }
    }
}
