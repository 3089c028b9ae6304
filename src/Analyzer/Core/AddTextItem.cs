namespace BelraVex.ObmeRix.Analyzer.Core
{
    /// <summary>
    /// Appends a text to the messages of a rule: "//+V3022:ADD:{ See the team guide.}". The text is
    /// kept as written, leading spaces included.
    /// </summary>
    public class AddTextItem : ConfigItemBase
    {
        public const string TextGroup = "text";

        public static readonly string AddTextPattern =
            @"^\s*//\+(?<" + RuleActivationStateItem.RuleCodeGroup + @">V\d+):ADD:\{(?<" + TextGroup + @">[^}]+)\}\s*$";

        public override ConfigItemType TypeItem => ConfigItemType.AddText;

        public string Text { get; }

        public AddTextItem(string ruleCode, string text)
        {
            RuleCode = ruleCode;
            Text = text;
        }

        public override bool AddItemConfigHelper(ref ConfigItemBase? otherItem)
        {
            return false;
        }

        public override bool Equals(object? obj)
        {
            return obj is AddTextItem otherItem
                   && otherItem.RuleCode == RuleCode
                   && otherItem.Text == Text;
        }

        public override int GetHashCode() => base.GetHashCode() ^ Text.GetHashCode();

        public override string Dump() => $"//+{RuleCode}:ADD:{{{Text}}}";
    }
}
