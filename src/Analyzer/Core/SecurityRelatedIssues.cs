/*
 * Holds one on/off switch for security-related marks, together with the kind of config it came
 * from. The pattern captures ON or OFF, the constructor stores the state, the config kind and a
 * fixed RuleCode, and Dump writes back only the state.
 */
namespace BelraVex.ObmeRix.Analyzer.Core
{
    /// <summary>
    /// Turns the security-related marks on warnings on or off: "//V_SECURITY_RELATED_ISSUES ON".
    /// The level of the config that holds it decides which item wins (see AnalysisResults).
    /// </summary>
    public class SecurityRelatedIssues : ConfigItemBase
    {
        public const string StateGroup = "state";

        /// <summary>
        /// The pattern lists ON and OFF in upper case only.
        /// </summary>
        public static readonly string SecurityRelatedIssuesPattern = @"^\s*//V_SECURITY_RELATED_ISSUES\s+(?<" + StateGroup + @">ON|OFF)\s*$";

        public override ConfigItemType TypeItem => ConfigItemType.SecurityRelatedIssues;

        public bool IsActive { get; }

        /// <summary>
        /// The config kind takes part in equality, so the same state read from two kinds of configs
        /// makes two distinct items.
        /// </summary>
        public readonly EVBENORRulesConfig.EVBENORConfigType TypeEVBENORConfig;

        public SecurityRelatedIssues(bool isActive, EVBENORRulesConfig.EVBENORConfigType typeEVBENORConfig)
        {
            IsActive = isActive;
            TypeEVBENORConfig = typeEVBENORConfig;
            // RuleCode is the same for every item of this type, whatever its state or config kind.
            RuleCode = "V_SECURITY_RELATED_ISSUES";
        }

        public override bool AddItemConfigHelper(ref ConfigItemBase? otherItem)
        {
            return false;
        }

        public override bool Equals(object? obj) =>
            obj is SecurityRelatedIssues otherItem && otherItem.IsActive == IsActive && otherItem.TypeEVBENORConfig == TypeEVBENORConfig;

        public override int GetHashCode() => base.GetHashCode() ^ IsActive.GetHashCode();

        /// <summary>
        /// The config kind is not written, so the dumped line keeps only ON or OFF.
        /// </summary>
        public override string Dump() => "//V_SECURITY_RELATED_ISSUES " + (IsActive ? "ON" : "OFF");
    }
}
