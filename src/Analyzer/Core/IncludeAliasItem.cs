/*
 * Holds one //V_INCLUDE_ALIAS entry: for a source file, an original include path and the alias
 * that stands for it. RegexPattern captures the three quoted values in named groups. Dump writes
 * them back in the same layout, which lets the output match the pattern again.
 */
namespace BelraVex.ObmeRix.Analyzer.Core
{
    public class IncludeAliasItem : ConfigItemBase
    {
        /// <summary>
        /// The line must start with the marker, with no leading whitespace. Each value may be empty
        /// but cannot contain a double quote, and any text after the third value is ignored.
        /// </summary>
        public const string RegexPattern =
            @"^//V_INCLUDE_ALIAS\s+source:\s*""(?<source>[^""]*)""\s*,\s*include-original:\s*""(?<includeOriginal>[^""]*)""\s*,\s*include-alias:\s*""(?<includeAlias>[^""]*)"".*$";
        
        public string SourceFile { get; }
        public string IncludeFileOriginal { get; }
        public string IncludeFileAlias { get; }

        public override ConfigItemType TypeItem => ConfigItemType.IncludeAlias;

        public IncludeAliasItem(string source, string original, string alias)
        {
            SourceFile          = source;
            IncludeFileOriginal = original;
            IncludeFileAlias    = alias;
        }

        public override bool AddItemConfigHelper(ref ConfigItemBase? otherItem)
        {
            return false;
        }

        public override bool Equals(object? obj)
        {
            var otherItem = obj as IncludeAliasItem;
            if (otherItem == null)
                return false;

            if (ReferenceEquals(this, obj))
                return true;

            // All three strings are compared ordinally and case-sensitively, so paths differing
            // only in case form different entries.
            return (SourceFile.Equals(otherItem.SourceFile)
                    && IncludeFileOriginal.Equals(otherItem.IncludeFileOriginal)
                    && IncludeFileAlias.Equals(otherItem.IncludeFileAlias));
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public override string Dump()
        {
            // Values are placed between quotes as they are, without any escaping.
            return $"//V_INCLUDE_ALIAS source: \"{SourceFile}\", include-original: \"{IncludeFileOriginal}\", include-alias: \"{IncludeFileAlias}\"";
        }

        /// <summary>
        /// The same prefix that RegexPattern anchors on and Dump writes.
        /// </summary>
        public static string ItemName = "//V_INCLUDE_ALIAS";
    } // class IncludeAliasItem
}
