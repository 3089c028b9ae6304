/*
 * Holds the directory named by //V_DEPENDENCY_CACHE_ROOT. RegexPattern matches the value itself
 * between a lookbehind and a lookahead, so the whole match is the value with the surrounding
 * whitespace trimmed. The constructor strips double quotes. The path can later be resolved against
 * a root directory through IPathContainable, or have placeholders replaced through
 * IPlaceholdersResolvable. Dump writes the current value, so it shows any resolution already done.
 */
namespace BelraVex.ObmeRix.Analyzer.Core
{
    public class DependencyCachesRootItem : ConfigItemBase, IPathContainable, IProcessingResult, IPlaceholdersResolvable
    {
        private const string V_DEPENDENCY_CACHE_ROOT = "V_DEPENDENCY_CACHE_ROOT";

        private static readonly string LineInEvbenorConfig = "//" + V_DEPENDENCY_CACHE_ROOT;

        /// <summary>
        /// For a line of "//V_DEPENDENCY_CACHE_ROOT  "C:\c"  " the match is "C:\c" with its quotes
        /// and without the outer spaces; the lone \S alternative lets a one-character value match.
        /// </summary>
        public const string RegexPattern = @"(?<=(^|\s*)\/\/" + V_DEPENDENCY_CACHE_ROOT + @"\s+)((\S.*\S)|\S)(?=\s*$)";

        public override ConfigItemType TypeItem => ConfigItemType.DependencyCachesRoot;

        public string DependencyCachesRoot { get; private set; }

        public DependencyCachesRootItem(string dependencyCachesRoot)
        {
            // Every double quote is removed, not just the ones at the ends.
            DependencyCachesRoot = dependencyCachesRoot.Replace("\"", "");
        }

        public override bool AddItemConfigHelper(ref ConfigItemBase? otherItem)
        {
            return false;
        }

        public override bool Equals(object? obj)
        {
            var otherItem = obj as DependencyCachesRootItem;
            if (otherItem == null)
                return false;

            if (ReferenceEquals(this, obj))
                return true;

            // string.Equals(string) compares ordinally, so paths that differ only in case are not
            // equal.
            return DependencyCachesRoot.Equals(otherItem.DependencyCachesRoot);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public override string Dump()
        {
            return LineInEvbenorConfig + " " + DependencyCachesRoot;
        }

        void IPathContainable.ResolvePath(string rootDir) => DependencyCachesRoot = PathResolver.ResolvePath(rootDir, DependencyCachesRoot);

        void IPlaceholdersResolvable.TryResolvePlaceholders(IPlaceholdersToValuesContainer placeholdersToValuesContainer)
            => DependencyCachesRoot = ProjectPropertiesResolver.TryResolvePlaceholders(this, DependencyCachesRoot, placeholdersToValuesContainer);
    } // class DependencyCachesRootItem
}
