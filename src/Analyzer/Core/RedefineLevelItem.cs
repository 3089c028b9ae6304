/*
 * Holds one level override from a config line. The pattern takes a rule code and a level, the
 * constructor keeps both, and Dump writes the same line back.
 */
namespace BelraVex.ObmeRix.Analyzer.Core
{
    /// <summary>
    /// Gives the warnings of a rule another level, 1 to 3: "//+V3022:SET_LEVEL:1".
    /// </summary>
    public class RedefineLevelItem : ConfigItemBase
    {
        public const string LevelGroup = "level";

        /// <summary>
        /// Only the plus sign and the digits 1 to 3 match, so "//-V3022:SET_LEVEL:1" or
        /// "//+V3022:SET_LEVEL:4" is not read as this item.
        /// </summary>
        public static readonly string RedefineLevelPattern =
            @"^\s*//\+(?<" + RuleActivationStateItem.RuleCodeGroup + @">V\d+):SET_LEVEL:(?<" + LevelGroup + @">[123])\s*$";

        public override ConfigItemType TypeItem => ConfigItemType.RedefineLevel;

        public uint NewLevel { get; }

        public RedefineLevelItem(string ruleCode, uint newLevel)
        {
            RuleCode = ruleCode;
            // The constructor does not check the range; a level passed in directly is kept and
            // dumped as given.
            NewLevel = newLevel;
        }

        public override bool AddItemConfigHelper(ref ConfigItemBase? otherItem)
        {
            return false;
        }

        public override bool Equals(object? obj)
        {
            return obj is RedefineLevelItem otherItem
                   && otherItem.RuleCode == RuleCode
                   && otherItem.NewLevel == NewLevel;
        }

        public override int GetHashCode() => base.GetHashCode() ^ NewLevel.GetHashCode();

        public override string Dump() => $"//+{RuleCode}:SET_LEVEL:{NewLevel}";
    }
}
