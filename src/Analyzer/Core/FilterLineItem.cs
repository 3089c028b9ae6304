namespace BelraVex.ObmeRix.Analyzer.Core
{
    /// <summary>
    /// Marks the warnings of a rule as false alarms when their source line contains a text:
    /// "//-V3022:FILTER:{Debug.Assert(}". Whitespace in the text is dropped, because the source
    /// line is compared with its whitespace removed.
    /// </summary>
    public class FilterLineItem : ConfigItemBase
    {
        public const string TextGroup = "text";

        public static readonly string FilterLinePattern =
            @"^\s*//-(?<" + RuleActivationStateItem.RuleCodeGroup + @">V\d+):FILTER:\{(?<" + TextGroup + @">[^}]+)\}\s*$";

        public override ConfigItemType TypeItem => ConfigItemType.FilterLine;

        public string Text { get; }

        public FilterLineItem(string ruleCode, string text)
        {
            RuleCode = ruleCode;
            Text = text.Replace(" ", "").Replace("\t", "");
        }

        public override bool AddItemConfigHelper(ref ConfigItemBase? otherItem)
        {
            return false;
        }

        public override bool Equals(object? obj)
        {
            return obj is FilterLineItem otherItem
                   && otherItem.RuleCode == RuleCode
                   && otherItem.Text == Text;
        }

        public override int GetHashCode() => base.GetHashCode() ^ Text.GetHashCode();

        public override string Dump() => $"//-{RuleCode}:FILTER:{{{Text}}}";
    }
}
