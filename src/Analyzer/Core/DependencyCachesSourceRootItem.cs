/*
 * Holds the source root directory given by //V_DEPENDENCY_CACHE_SOURCE_ROOT, and mirrors the
 * cache-root item line for line. The regex match is the trimmed value itself, and the constructor
 * strips its double quotes. The stored path is mutable only through the explicit interface
 * members: ResolvePath combines it with a root directory, and TryResolvePlaceholders substitutes
 * placeholder values. Dump writes the marker followed by whatever value is current.
 */
namespace BelraVex.ObmeRix.Analyzer.Core
{
    public class DependencyCachesSourceRootItem : ConfigItemBase, IPathContainable, IProcessingResult, IPlaceholdersResolvable
    {
        private const string V_DEPENDENCY_CACHE_SOURCE_ROOT = "V_DEPENDENCY_CACHE_SOURCE_ROOT";

        private static readonly string LineInEvbenorConfig = "//" + V_DEPENDENCY_CACHE_SOURCE_ROOT;

        /// <summary>
        /// The lookbehind requires whitespace after the marker and the lookahead allows only
        /// trailing whitespace, so a value such as "src dir" keeps its inner space while the outer
        /// spaces are dropped.
        /// </summary>
        public const string RegexPattern = @"(?<=(^|\s*)\/\/" + V_DEPENDENCY_CACHE_SOURCE_ROOT + @"\s+)((\S.*\S)|\S)(?=\s*$)";

        public override ConfigItemType TypeItem => ConfigItemType.DependencyCachesSourceRoot;

        public string DependencyCachesSourceRoot { get; private set; }

        public DependencyCachesSourceRootItem(string dependencyCachesSourceRoot)
        {
            // Quotes are removed wherever they occur, so "a"b" becomes ab.
            DependencyCachesSourceRoot = dependencyCachesSourceRoot.Replace("\"", "");
        }

        public override bool AddItemConfigHelper(ref ConfigItemBase? otherItem)
        {
            return false;
        }

        public override bool Equals(object? obj)
        {
            var otherItem = obj as DependencyCachesSourceRootItem;
            if (otherItem == null)
                return false;

            if (ReferenceEquals(this, obj))
                return true;

            // The comparison is ordinal and case-sensitive.
            return DependencyCachesSourceRoot.Equals(otherItem.DependencyCachesSourceRoot);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public override string Dump()
        {
            return LineInEvbenorConfig + " " + DependencyCachesSourceRoot;
        }

        /// <summary>
        /// The resolved path replaces the stored one, so a later Dump or Equals sees the resolved
        /// form.
        /// </summary>
        void IPathContainable.ResolvePath(string rootDir) => DependencyCachesSourceRoot = PathResolver.ResolvePath(rootDir, DependencyCachesSourceRoot);

        void IPlaceholdersResolvable.TryResolvePlaceholders(IPlaceholdersToValuesContainer placeholdersToValuesContainer)
            => DependencyCachesSourceRoot = ProjectPropertiesResolver.TryResolvePlaceholders(this, DependencyCachesSourceRoot, placeholdersToValuesContainer);
    } // class DependencyCachesSourceRootItem
}
