/*
 * Reads and writes back one config line that tweaks a rule for a single member. The pattern
 * captures the rule digits, the customization kind and the member name. The constructor keeps them
 * in a DiagnosticCustomizationCs, and Dump rebuilds a line of the same shape.
 */
namespace BelraVex.ObmeRix.Analyzer.Core
{
    /// <summary>
    /// A tweak of one rule for one member: "//V3198_IGNORE_RETURN_VALUE MyNamespace.MyType.Method".
    /// RuleCode holds the digits of the rule only, as RulesTweaker looks them up.
    /// </summary>
    public class DiagnosticSuppressionByMemberNameItem : ConfigItemBase
    {
        public const string CodeGroup = "code";
        public const string CustomizationGroup = "customization";
        public const string MemberGroup = "member";

        /// <summary>
        /// Leading and trailing spaces are allowed. The kind takes only capitals and underscores,
        /// and the member is one run with no whitespace, so a line with a second word after the
        /// member does not match.
        /// </summary>
        public static readonly string DiagnosticSuppressionByMemberNamePattern =
            @"^\s*//V(?<" + CodeGroup + @">\d+)_(?<" + CustomizationGroup + @">[A-Z_]+)\s+(?<" + MemberGroup + @">\S+)\s*$";

        public override ConfigItemType TypeItem => ConfigItemType.DiagnosticSuppressionByMemberName;

        public DiagnosticCustomizationCs Customization { get; }

        public DiagnosticSuppressionByMemberNameItem(string ruleCode, string typeOfCustomization, string memberName)
        {
            // RuleCode is the base-class value the config queries compare by; the same digits also
            // go into the customization.
            RuleCode = ruleCode;
            Customization = new DiagnosticCustomizationCs(ruleCode, typeOfCustomization, memberName);
        }

        /// <summary>
        /// Returns false for every other item and leaves otherItem untouched.
        /// </summary>
        public override bool AddItemConfigHelper(ref ConfigItemBase? otherItem)
        {
            return false;
        }

        /// <summary>
        /// Two items are equal when the rule digits, the kind and the member all match as ordinal
        /// strings.
        /// </summary>
        public override bool Equals(object? obj) =>
            obj is DiagnosticSuppressionByMemberNameItem otherItem
            && otherItem.RuleCode == RuleCode
            && otherItem.Customization.TypeOfCustomization == Customization.TypeOfCustomization
            && otherItem.Customization.AdditionalInformation == Customization.AdditionalInformation;

        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Writes the captured parts back in the pattern's order, so the output matches the pattern
        /// again and reads back to an equal item.
        /// </summary>
        public override string Dump() =>
            $"//V{RuleCode}_{Customization.TypeOfCustomization} {Customization.AdditionalInformation}";
    }
}
