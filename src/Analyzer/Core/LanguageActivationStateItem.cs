/*
 * Holds one language switch from a config line. The pattern captures a sign and a word, the
 * constructor builds RuleCode from the enum value, and Dump writes the line back from IsActive and
 * Language.
 */
using BelraVex.ObmeRix.CommonTypes;

namespace BelraVex.ObmeRix.Analyzer.Core
{
    /// <summary>
    /// Turns off ("//-LANG:Cs") or on ("//+LANG:Cs") every rule of one language. The language is an
    /// AnalyzerLanguage name, in any case.
    /// </summary>
    public class LanguageActivationStateItem : ConfigItemBase
    {
        public const string LanguageGroup = "language";

        /// <summary>
        /// \w+ takes letters, digits and underscores only, so "//-LANG:C#" does not match.
        /// </summary>
        public static readonly string LanguageActivationStatePattern =
            @"^\s*//(?<" + RuleActivationStateItem.SignGroup + @">[+-])LANG:(?<" + LanguageGroup + @">\w+)\s*$";

        public override ConfigItemType TypeItem => ConfigItemType.LanguageActivationState;

        public AnalyzerLanguage Language { get; }

        public bool IsActive { get; }

        public LanguageActivationStateItem(AnalyzerLanguage language, bool isActive)
        {
            Language = language;
            IsActive = isActive;
            // The enum's own name is used, so RuleCode and Dump spell the language as the enum
            // does, not as the config line wrote it.
            RuleCode = "LANG:" + language;
        }

        public override bool AddItemConfigHelper(ref ConfigItemBase? otherItem)
        {
            return false;
        }

        public override bool Equals(object? obj)
        {
            // Equality compares language and state, so //-LANG:Cs and //+LANG:Cs are two different
            // items.
            return obj is LanguageActivationStateItem otherItem
                   && otherItem.Language == Language
                   && otherItem.IsActive == IsActive;
        }

        public override int GetHashCode() => base.GetHashCode() ^ IsActive.GetHashCode();

        public override string Dump() => (IsActive ? "//+LANG:" : "//-LANG:") + Language;
    }
}
