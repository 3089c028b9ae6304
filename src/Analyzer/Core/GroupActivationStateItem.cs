using EvbenorReportsLibrary.AnalyzerReport.Enums;

namespace BelraVex.ObmeRix.Analyzer.Core
{
    /// <summary>
    /// Turns a group of rules off ("//-GROUP:MSBuildGA") or on ("//+GROUP:MisraAutosar"). The group
    /// is an AnalyzerType name, in any case.
    /// </summary>
    public class GroupActivationStateItem : ConfigItemBase
    {
        public const string GroupGroup = "group";
        public const string LevelGroup = "level";

        /// <summary>
        /// An optional ":1" to ":3" after the group limits the item to the warnings of that level
        /// (see GroupActivationStateByLevelItem).
        /// </summary>
        public static readonly string GroupActivationStatePattern =
            @"^\s*//(?<" + RuleActivationStateItem.SignGroup + @">[+-])GROUP:(?<" + GroupGroup + @">\w+)(:(?<"
            + LevelGroup + @">[123]))?\s*$";

        public override ConfigItemType TypeItem => ConfigItemType.GroupActivationState;

        public AnalyzerType AnalyzerGroup { get; }

        public bool IsActive { get; }

        public GroupActivationStateItem(AnalyzerType analyzerGroup, bool isActive)
        {
            AnalyzerGroup = analyzerGroup;
            IsActive = isActive;
            RuleCode = "GROUP:" + analyzerGroup;
        }

        public override bool AddItemConfigHelper(ref ConfigItemBase? otherItem)
        {
            return false;
        }

        public override bool Equals(object? obj)
        {
            return obj is GroupActivationStateItem otherItem
                   && otherItem.GetType() == GetType()
                   && otherItem.RuleCode == RuleCode
                   && otherItem.IsActive == IsActive;
        }

        public override int GetHashCode() => base.GetHashCode() ^ IsActive.GetHashCode();

        public override string Dump() => (IsActive ? "//+" : "//-") + RuleCode;
    }

    /// <summary>
    /// A group state limited to one level: "//-GROUP:MSBuildOP:3".
    /// </summary>
    public class GroupActivationStateByLevelItem : GroupActivationStateItem
    {
        public override ConfigItemType TypeItem => ConfigItemType.GroupActivationStateByLevel;

        public uint Level { get; }

        public GroupActivationStateByLevelItem(AnalyzerType analyzerGroup, bool isActive, uint level)
            : base(analyzerGroup, isActive)
        {
            Level = level;
            RuleCode = "GROUP:" + analyzerGroup + ":" + level;
        }
    }
}
