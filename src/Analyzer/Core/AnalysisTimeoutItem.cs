/*
 * Holds the value of a V_ANALYSIS_TIMEOUT config line. The pattern captures the number, the
 * constructor stores it under a fixed rule code, and Dump writes the same line back. Two items are
 * equal when their values match. AddItemConfigHelper never merges one item into another.
 */
namespace BelraVex.ObmeRix.Analyzer.Core
{
    /// <summary>
    /// The time limit for the analysis of one file: "//V_ANALYSIS_TIMEOUT 600". AnalyzerOptions
    /// reads the number as seconds; 0 means no limit.
    /// </summary>
    public class AnalysisTimeoutItem : ConfigItemBase
    {
        public const string TimeoutGroup = "timeout";

        /// <summary>
        /// At most nine digits with an optional minus keep the value within int: 999999999 is below
        /// 2147483647.
        /// </summary>
        public static readonly string AnalysisTimeoutPattern = @"^\s*//V_ANALYSIS_TIMEOUT\s+(?<" + TimeoutGroup + @">-?\d{1,9})\s*$";

        public override ConfigItemType TypeItem => ConfigItemType.AnalysisTimeout;

        public int? TimeoutInMiliseconds { get; }

        public AnalysisTimeoutItem(int timeout)
        {
            TimeoutInMiliseconds = timeout;
            RuleCode = "V_ANALYSIS_TIMEOUT";
        }

        public override bool AddItemConfigHelper(ref ConfigItemBase? otherItem)
        {
            return false;
        }

        public override bool Equals(object? obj) => obj is AnalysisTimeoutItem otherItem && otherItem.TimeoutInMiliseconds == TimeoutInMiliseconds;

        public override int GetHashCode() => base.GetHashCode();

        public override string Dump() => "//V_ANALYSIS_TIMEOUT " + TimeoutInMiliseconds;
    }
}
