using System.Collections.Generic;
using System.Linq;

namespace BelraVex.ObmeRix.Analyzer.Core
{
    /// <summary>
    /// Named switches handed to a configurable rule: "//+V3096:CONFIG:{name:true, other:false}".
    /// </summary>
    public class ConfigRuleItem : ConfigItemBase
    {
        public const string ValuesGroup = "values";

        public static readonly string ConfigRulePattern =
            @"^\s*//\+(?<" + RuleActivationStateItem.RuleCodeGroup + @">V\d+):CONFIG:\{(?<" + ValuesGroup + @">[^}]*)\}\s*$";

        public override ConfigItemType TypeItem => ConfigItemType.Config;

        public Dictionary<string, bool> Config { get; private set; }

        public ConfigRuleItem(string ruleCode, Dictionary<string, bool> config)
        {
            RuleCode = ruleCode;
            Config = config;
        }

        /// <summary>
        /// Reads "name:true, other:false"; returns false when a pair is not a name and a bool.
        /// </summary>
        internal static bool TryParseValues(string values, out Dictionary<string, bool> config)
        {
            config = new Dictionary<string, bool>();
            foreach (var pair in values.Split(',').Select(p => p.Trim()).Where(p => p.Length > 0))
            {
                var parts = pair.Split(':');
                if (parts.Length != 2 || parts[0].Trim().Length == 0 || !bool.TryParse(parts[1].Trim(), out var value))
                    return false;
                config[parts[0].Trim()] = value;
            }

            return true;
        }

        /// <summary>
        /// Takes in the switches of a later item for the same rule; the later value of a switch
        /// wins. The dictionary is copied so that the item read from the file stays as it was.
        /// </summary>
        public override bool AddItemConfigHelper(ref ConfigItemBase? otherItem)
        {
            if (otherItem is not ConfigRuleItem other || other.RuleCode != RuleCode)
                return false;

            var merged = new Dictionary<string, bool>(Config);
            foreach (var pair in other.Config)
                merged[pair.Key] = pair.Value;
            Config = merged;
            return true;
        }

        public override bool Equals(object? obj)
        {
            return obj is ConfigRuleItem otherItem
                   && otherItem.RuleCode == RuleCode
                   && otherItem.Config.Count == Config.Count
                   && !otherItem.Config.Except(Config).Any();
        }

        public override int GetHashCode() => base.GetHashCode();

        public override string Dump() =>
            $"//+{RuleCode}:CONFIG:{{{string.Join(", ", Config.Select(p => p.Key + ":" + p.Value.ToString().ToLowerInvariant()))}}}";
    }
}
