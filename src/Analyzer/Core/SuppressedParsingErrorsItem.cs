/*
 * Holds one suppressed parsing error: the error code as RuleCode plus a string dictionary of
 * details. SuppressedParsingErrorInfoPattern reads lines of the form
 * //V_EXCLUDE_PARSING_ERROR:code:{...}, capturing the code and the braced object. Dump rebuilds
 * such a line by writing the dictionary as a flat object of quoted keys and values, escaped so
 * that the braces and quotes stay balanced.
 */
using System.Collections.Generic;
using System.Text;

namespace BelraVex.ObmeRix.Analyzer.Core
{
    public class SuppressedParsingErrorsItem : ConfigItemBase
    {
        /// <summary>
        /// Group 1 is V followed by digits. Group 2 is greedy, so it runs from the first "{" to the
        /// last "}" on the line.
        /// </summary>
        public const string SuppressedParsingErrorInfoPattern =
            @"\/\/V_EXCLUDE_PARSING_ERROR:(V\d+):(\{.+\})";

        public const string SuppressedParsingErrorPattern =
            @"//V_EXCLUDE_PARSING_ERROR";

        // For suppressing of the key suppressed parsing error needed following keys:
        public const string KeyProjectName = "ProjectName";
        public const string KeyErrorCode = "ErrorCode";
        public const string KeyMessage = "Message";

        public Dictionary<string, string> SuppressionInfo { get; set; }

        public override ConfigItemType TypeItem => ConfigItemType.SuppressedParsingError;

        public SuppressedParsingErrorsItem(string ruleCode, Dictionary<string, string> suppressionInfo)
        {
            RuleCode = ruleCode;
            SuppressionInfo = suppressionInfo;
        }

        public override bool AddItemConfigHelper(ref ConfigItemBase? otherItem)
        {
            return false;
        }

        public override string Dump()
        {
            var sb = new StringBuilder("{");

            var isFirst = true;
            // Entries follow the dictionary's enumeration order, and an empty dictionary is
            // written as "{}".
            foreach (var info in SuppressionInfo)
            {
                if (!isFirst)
                    sb.Append(",");
                // Backslashes and quotes in keys and values are escaped so the written object
                // keeps its structure.
                sb.Append($"\"{Escape(info.Key)}\":\"{Escape(info.Value)}\"");
                isFirst = false;
            }

            sb.Append("}");

            // For example, RuleCode "V001" with Message mapped to a"b gives
            // //V_EXCLUDE_PARSING_ERROR:V001:{"Message":"a\"b"}.
            return $"//V_EXCLUDE_PARSING_ERROR:{RuleCode}:{sb}";
        }

        private static string Escape(string value)
        {
            // Backslashes are doubled first, so the backslash added before a quote is not doubled
            // again; a\"b becomes a\\\"b.
            return value.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }
    }
}
