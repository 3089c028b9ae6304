/*
 * Holds the //V_IGNORE_GLOBAL_SETTINGS switch as a bool. The pattern captures ON or OFF in the
 * group named by IgnoreStateName. Unlike the flag items, Dump writes a line for both states, so an
 * explicit OFF is kept in the output.
 */
namespace BelraVex.ObmeRix.Analyzer.Core
{
    public class IgnoreApplicationSettingsItem : ConfigItemBase
    {
        /// <summary>
        /// Only the exact words ON and OFF match, preceded by whitespace and followed by nothing
        /// but whitespace.
        /// </summary>
        public static string IgnoreApplicationSettingsPattern =
            @".*//V_IGNORE_GLOBAL_SETTINGS" +
            @"\s+\b(?<ignore>OFF|ON)\s*$";

        public const string IgnoreStateName = "ignore";

        public bool IgnoreState = false;

        public override ConfigItemType TypeItem => ConfigItemType.IgnoreApplicationSettings;

        public IgnoreApplicationSettingsItem(bool ignoreState)
        {
            IgnoreState = ignoreState;
            // RuleCode is the bare setting name, without the leading slashes or the state.
            RuleCode = "V_IGNORE_GLOBAL_SETTINGS";
        }

        public override bool AddItemConfigHelper(ref ConfigItemBase? otherItem)
        {
            return false;
        }

        public override bool Equals(object? obj)
        {
            var otherItem = obj as IgnoreApplicationSettingsItem;
            if (otherItem == null)
                return false;

            if (ReferenceEquals(this, obj))
                return true;

            return IgnoreState == otherItem.IgnoreState;
        }

        /// <summary>
        /// All instances share the type's hash, which agrees with Equals comparing only
        /// IgnoreState.
        /// </summary>
        public override int GetHashCode() => typeof(IgnoreApplicationSettingsItem).GetHashCode();

        public override string Dump()
        {
            return (IgnoreState ? "//V_IGNORE_GLOBAL_SETTINGS ON"
                                : "//V_IGNORE_GLOBAL_SETTINGS OFF");
        }
    } // class IgnoreApplicationSettingsItem
}
