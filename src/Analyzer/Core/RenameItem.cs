/*
 * Holds one message rename from a config line. The pattern captures the rule code and two braced
 * texts, the constructor keeps them as they are, and Dump writes the line back in the same shape.
 */
namespace BelraVex.ObmeRix.Analyzer.Core
{
    /// <summary>
    /// Replaces a text in the messages of a rule: "//+V3022:RENAME:{old text}{new text}".
    /// </summary>
    public class RenameItem : ConfigItemBase
    {
        public const string OldTextGroup = "old";
        public const string NewTextGroup = "new";

        /// <summary>
        /// The old text needs at least one character and the new one may be empty; neither may
        /// contain a closing brace, so "//+V3022:RENAME:{a}{}" reads as old text a and an empty new
        /// text.
        /// </summary>
        public static readonly string RenamePattern =
            @"^\s*//\+(?<" + RuleActivationStateItem.RuleCodeGroup + @">V\d+):RENAME:\{(?<" + OldTextGroup
            + @">[^}]+)\}\{(?<" + NewTextGroup + @">[^}]*)\}\s*$";

        public override ConfigItemType TypeItem => ConfigItemType.Rename;

        public string OldText { get; }
        public string NewText { get; }

        public RenameItem(string ruleCode, string oldText, string newText)
        {
            RuleCode = ruleCode;
            OldText = oldText;
            NewText = newText;
        }

        public override bool AddItemConfigHelper(ref ConfigItemBase? otherItem)
        {
            return false;
        }

        public override bool Equals(object? obj)
        {
            return obj is RenameItem otherItem
                   && otherItem.RuleCode == RuleCode
                   && otherItem.OldText == OldText
                   && otherItem.NewText == NewText;
        }

        /// <summary>
        /// NewText is left out of the hash, so items that differ only in new text share a hash
        /// while Equals still tells them apart.
        /// </summary>
        public override int GetHashCode() => base.GetHashCode() ^ OldText.GetHashCode();

        public override string Dump() => $"//+{RuleCode}:RENAME:{{{OldText}}}{{{NewText}}}";
    }
}
