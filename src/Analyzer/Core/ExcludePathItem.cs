namespace BelraVex.ObmeRix.Analyzer.Core
{
    /// <summary>
    /// A file or directory mask left out of the analysis: "//V_EXCLUDE_PATH *\Generated\*". The
    /// mask is kept as written (quotes removed), like the path masks of the settings.
    /// </summary>
    public class ExcludePathItem : ConfigItemBase
    {
        public const string PathGroup = "path";

        public static readonly string ExcludePathPattern = @"^\s*//V_EXCLUDE_PATH\s+(?<" + PathGroup + @">\S.*?)\s*$";

        public override ConfigItemType TypeItem => ConfigItemType.ExcludePath;

        public string ExcludePath { get; }

        public ExcludePathItem(string excludePath)
        {
            ExcludePath = excludePath.Replace("\"", "");
            RuleCode = ExcludePath;
        }

        public override bool AddItemConfigHelper(ref ConfigItemBase? otherItem)
        {
            return false;
        }

        public override bool Equals(object? obj) => obj is ExcludePathItem otherItem && otherItem.ExcludePath == ExcludePath;

        public override int GetHashCode() => base.GetHashCode();

        public override string Dump() => "//V_EXCLUDE_PATH " + ExcludePath;
    }
}
