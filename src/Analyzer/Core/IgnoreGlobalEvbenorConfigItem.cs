namespace BelraVex.ObmeRix.Analyzer.Core
{
    /// <summary>
    /// In a command-line, solution or project config, leaves the global configs out of the merged
    /// config: "//V_IGNORE_GLOBAL_EVBENOR_CONFIG".
    /// </summary>
    public class IgnoreGlobalEvbenorConfigItem : ConfigItemBase
    {
        public const string IgnoreGlobalEvbenorConfigPattern = @"//V_IGNORE_GLOBAL_EVBENOR_CONFIG";

        public override ConfigItemType TypeItem => ConfigItemType.IgnoreGlobalPvsConfig;

        public IgnoreGlobalEvbenorConfigItem()
        {
            RuleCode = IgnoreGlobalEvbenorConfigPattern;
        }

        public override bool AddItemConfigHelper(ref ConfigItemBase? otherItem)
        {
            return false;
        }

        public override bool Equals(object? obj) => obj is IgnoreGlobalEvbenorConfigItem;

        public override int GetHashCode() => typeof(IgnoreGlobalEvbenorConfigItem).GetHashCode();

        public override string Dump() => IgnoreGlobalEvbenorConfigPattern;
    }
}
