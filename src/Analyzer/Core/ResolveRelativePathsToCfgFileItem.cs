using System.IO;

namespace BelraVex.ObmeRix.Analyzer.Core
{
    public class ResolveRelativePathsToCfgFileItem : ConfigItemBase
    {
        private const string RESOLVE_RELATIVE_PATHS = "V_DEPENDENCY_CACHE_RESOLVE_RELATIVE_PATHS";

        internal const string LineInEvbenorConfig = "//" + RESOLVE_RELATIVE_PATHS;

        /// <summary>
        /// Whitespace is allowed before and after the slashes, but nothing except whitespace may
        /// follow the name.
        /// </summary>
        internal const string RegexPattern = @"^\s*\/\/\s*" + RESOLVE_RELATIVE_PATHS + @"(?=\s*$)";

        internal static readonly ResolveRelativePathsToCfgFileItem Instance = new ResolveRelativePathsToCfgFileItem();
        /// <summary>
        /// Path.GetRandomFileName only produces a name; no file is created at that location here.
        /// </summary>
        internal static readonly RawInfo RawInfoForCliArgument = new RawInfo(LineInEvbenorConfig, 1, Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));

        public override ConfigItemType TypeItem => ConfigItemType.ResolveRelativePaths;

        private ResolveRelativePathsToCfgFileItem()
        {
        }

        public override bool AddItemConfigHelper(ref ConfigItemBase? otherItem)
        {
            return false;
        }

        public override bool Equals(object? obj)
        {
            var otherItem = obj as ResolveRelativePathsToCfgFileItem;
            if (otherItem == null)
                return false;

            // Since Instance is the only object, any two items pass this check.
            return ReferenceEquals(this, obj);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public override string Dump()
        {
            return LineInEvbenorConfig;
        }
    }
}
