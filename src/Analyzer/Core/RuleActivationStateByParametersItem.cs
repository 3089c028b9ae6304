namespace BelraVex.ObmeRix.Analyzer.Core
{
    /// <summary>
    /// Turns a rule off or on only for its warnings of one level ("//-V3022:LEVEL:3") or only for
    /// those whose message contains a text ("//-V3022:MESSAGE:{always true}").
    /// </summary>
    public class RuleActivationStateByParametersItem : ConfigItemBase
    {
        public const string LevelGroup = "level";
        public const string MessageGroup = "message";

        public static readonly string RuleActivationStateByParametersPattern =
            @"^\s*//(?<" + RuleActivationStateItem.SignGroup + @">[+-])(?<" + RuleActivationStateItem.RuleCodeGroup
            + @">V\d+):(LEVEL:(?<" + LevelGroup + @">[123])|MESSAGE:\{(?<" + MessageGroup + @">[^}]*)\})\s*$";

        public override ConfigItemType TypeItem => ConfigItemType.RuleActivationStateByParameters;

        public bool IsActive { get; }

        /// <summary>
        /// The level the item applies to, or null when it matches by message.
        /// </summary>
        public uint? Level { get; }

        /// <summary>
        /// The text the message must contain, or null when the item matches by level.
        /// </summary>
        public string? Message { get; }

        public RuleActivationStateByParametersItem(string ruleCode, bool isActive, uint? level, string? message)
        {
            RuleCode = ruleCode;
            IsActive = isActive;
            Level = level;
            Message = message;
        }

        /// <summary>
        /// Message matching is case-sensitive.
        /// </summary>
        public bool Matches(string message, uint level)
        {
            if (Level.HasValue)
                return Level.Value == level;

            return message != null && message.Contains(Message ?? string.Empty);
        }

        public override bool AddItemConfigHelper(ref ConfigItemBase? otherItem)
        {
            return false;
        }

        public override bool Equals(object? obj)
        {
            return obj is RuleActivationStateByParametersItem otherItem
                   && otherItem.RuleCode == RuleCode
                   && otherItem.IsActive == IsActive
                   && otherItem.Level == Level
                   && otherItem.Message == Message;
        }

        public override int GetHashCode() => base.GetHashCode() ^ IsActive.GetHashCode();

        public override string Dump()
        {
            var parameter = Level.HasValue ? $"LEVEL:{Level}" : $"MESSAGE:{{{Message}}}";
            return (IsActive ? "//+" : "//-") + RuleCode + ":" + parameter;
        }
    }
}
