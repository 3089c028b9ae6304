/*
 * Holds one rule switch from a config line. Its group-name constants also build the patterns of
 * the other rule items, and Dump writes back the line the pattern reads.
 */
namespace BelraVex.ObmeRix.Analyzer.Core
{
    /// <summary>
    /// Turns one rule off ("//-V3022") or on ("//+V3022").
    /// </summary>
    public class RuleActivationStateItem : ConfigItemBase
    {
        /// <summary>
        /// FilterLineItem, RedefineLevelItem, RenameItem and the group, language and by-parameters
        /// items build their patterns with these names.
        /// </summary>
        public const string RuleCodeGroup = "code";
        public const string SignGroup = "sign";

        /// <summary>
        /// Nothing may follow the digits, so "//-V3022" matches while "//-V3022:LEVEL:3" does not
        /// and falls to the by-parameters pattern.
        /// </summary>
        public static readonly string RuleActivationStatePattern =
            @"^\s*//(?<" + SignGroup + @">[+-])(?<" + RuleCodeGroup + @">V\d+)\s*$";

        public override ConfigItemType TypeItem => ConfigItemType.RuleActivationState;

        public bool IsActive { get; }

        public RuleActivationStateItem(string ruleCode, bool isActive)
        {
            RuleCode = ruleCode;
            IsActive = isActive;
        }

        public override bool AddItemConfigHelper(ref ConfigItemBase? otherItem)
        {
            return false;
        }

        public override bool Equals(object? obj)
        {
            return obj is RuleActivationStateItem otherItem
                   && otherItem.RuleCode == RuleCode
                   && otherItem.IsActive == IsActive;
        }

        public override int GetHashCode() => base.GetHashCode() ^ IsActive.GetHashCode();

        public override string Dump() => (IsActive ? "//+" : "//-") + RuleCode;
    }
}
