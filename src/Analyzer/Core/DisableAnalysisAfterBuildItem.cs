
/*
 * Defines flag settings that are each written as a bare marker line with no value. Every class
 * pairs a marker constant, also stored as RuleCode, with a bool set once by its constructor.
 * Equals compares only that bool, with a reference check as a shortcut. Dump writes the marker
 * when the flag is true and an empty string when it is false, so a false flag leaves no line in
 * the output. The classes do not refer to one another, so a change to one marker string affects
 * only its own item.
 */
namespace BelraVex.ObmeRix.Analyzer.Core
{
    /// <summary>
    /// The constructor's bool maps to Dump's output: true writes the marker line and false writes
    /// nothing.
    /// </summary>
    public class DisableAnalysisAfterBuildItem : ConfigItemBase
    {
        /// <summary>
        /// The marker text contains no regex metacharacters, so it works as a literal pattern, as
        /// the RuleCode and as the whole Dump output.
        /// </summary>
        public const string
            DisableAnalysisAfterBuildPattern = @"//DISABLE_ANALYSIS_AFTER_BUILD";

        public override ConfigItemType TypeItem => ConfigItemType.DisableAnalysisAfterBuild;
        public bool DisableAnalysisAfterBuild { get; }

        public DisableAnalysisAfterBuildItem(bool disable)
        {
            DisableAnalysisAfterBuild = disable;
            RuleCode = DisableAnalysisAfterBuildPattern;
        }

        public override bool AddItemConfigHelper(ref ConfigItemBase? otherItem)
        {
            return false;
        }

        public override bool Equals(object? obj)
        {
            var otherItem = obj as DisableAnalysisAfterBuildItem;
            if (otherItem == null)
                return false;

            if (ReferenceEquals(this, obj))
                return true;

            // Two separate instances holding the same flag are equal; the reference check above
            // only skips this comparison when both are the same object.
            return DisableAnalysisAfterBuild == otherItem.DisableAnalysisAfterBuild;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public override string Dump()
        {
            // A false flag produces no text rather than a negated line, so a dumped config never
            // states the flag as false.
            if (!DisableAnalysisAfterBuild)
                return "";
            return DisableAnalysisAfterBuildPattern;
        }
    }

    /// <summary>
    /// Same shape as the item above, for //DISABLE_SUPPRESS_FILE_SYNC: one bool, written back as
    /// the marker only when true.
    /// </summary>
    public class DisableSuppressFileSyncItem : ConfigItemBase
    {
        public const string
            DisableSuppressFileSyncPattern = @"//DISABLE_SUPPRESS_FILE_SYNC";

        public override ConfigItemType TypeItem => ConfigItemType.DisableSuppressFileSync;
        public bool DisableSuppressFileSync { get; }

        public DisableSuppressFileSyncItem(bool disable)
        {
            DisableSuppressFileSync = disable;
            // RuleCode is the marker itself, so it is the same for true and false items.
            RuleCode = DisableSuppressFileSyncPattern;
        }

        public override bool AddItemConfigHelper(ref ConfigItemBase? otherItem)
        {
            return false;
        }

        public override bool Equals(object? obj)
        {
            var otherItem = obj as DisableSuppressFileSyncItem;
            if (otherItem == null)
                return false;

            if (ReferenceEquals(this, obj))
                return true;

            // Equality rests on the flag alone; the marker is fixed for the type and so is not
            // compared.
            return DisableSuppressFileSync == otherItem.DisableSuppressFileSync;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public override string Dump()
        {
            // False gives an empty string, so nothing is emitted for a disabled flag.
            if (!DisableSuppressFileSync)
                return "";
            return DisableSuppressFileSyncPattern;
        }
    }

    /// <summary>
    /// Flag item for //V_SOLUTION_DIR_AS_SOURCE_TREE_ROOT; true means the marker is present.
    /// </summary>
    public class SolutionDirAsSourceTreeRootItem : ConfigItemBase
    {
        public const string SolutionDirAsSourceTreeRootPattern =
            @"//V_SOLUTION_DIR_AS_SOURCE_TREE_ROOT";

        public override ConfigItemType TypeItem => ConfigItemType.SolutionDirAsSourceTreeRoot;
        public bool SolutionDirAsSourceTreeRoot { get; }

        /// <summary>
        /// The parameter named disable is stored unchanged as SolutionDirAsSourceTreeRoot, so
        /// passing true makes Dump write the marker.
        /// </summary>
        public SolutionDirAsSourceTreeRootItem(bool disable)
        {
            SolutionDirAsSourceTreeRoot = disable;
            RuleCode = SolutionDirAsSourceTreeRootPattern;
        }

        public override bool AddItemConfigHelper(ref ConfigItemBase? otherItem)
        {
            return false;
        }

        public override bool Equals(object? obj)
        {
            var otherItem = obj as SolutionDirAsSourceTreeRootItem;
            if (otherItem == null)
                return false;

            if (ReferenceEquals(this, obj))
                return true;

            return SolutionDirAsSourceTreeRoot == otherItem.SolutionDirAsSourceTreeRoot;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Written as an expression but with the same rule: the marker when true, an empty string
        /// otherwise.
        /// </summary>
        public override string Dump() => SolutionDirAsSourceTreeRoot
            ? SolutionDirAsSourceTreeRootPattern
            : "";
    }

    /// <summary>
    /// Flag item for //V_SOLUTION_DIR_AS_DEPENDENCY_CACHE_SOURCE_TREE_ROOT. This marker is not a
    /// substring of the source-tree-root marker, nor the reverse, so neither pattern matches the
    /// other's line.
    /// </summary>
    public class SolutionDirAsDepCacheSourceTreeRootItem : ConfigItemBase
    {
        public const string SolutionDirAsDepCacheSourceTreeRootPattern =
            @"//V_SOLUTION_DIR_AS_DEPENDENCY_CACHE_SOURCE_TREE_ROOT";

        public override ConfigItemType TypeItem => ConfigItemType.SolutionDirAsDepCacheSourceTreeRoot;
        public bool SolutionDirAsDepCacheSourceTreeRoot { get; }

        /// <summary>
        /// As above, the value passed as disable becomes the flag, and true means the marker is
        /// written.
        /// </summary>
        public SolutionDirAsDepCacheSourceTreeRootItem(bool disable)
        {
            SolutionDirAsDepCacheSourceTreeRoot = disable;
            RuleCode = SolutionDirAsDepCacheSourceTreeRootPattern;
        }

        public override bool AddItemConfigHelper(ref ConfigItemBase? otherItem)
        {
            return false;
        }

        public override bool Equals(object? obj)
        {
            var otherItem = obj as SolutionDirAsDepCacheSourceTreeRootItem;
            if (otherItem == null)
                return false;

            if (ReferenceEquals(this, obj))
                return true;

            return SolutionDirAsDepCacheSourceTreeRoot == otherItem.SolutionDirAsDepCacheSourceTreeRoot;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public override string Dump()
        {
            if (!SolutionDirAsDepCacheSourceTreeRoot)
                return "";
            return SolutionDirAsDepCacheSourceTreeRootPattern;
        }
    }

    /// <summary>
    /// Flag item for //V_ENABLE_FALSE_ALARMS_WITH_HASH.
    /// </summary>
    public class EnableFalseAlarmsWithHashItem : ConfigItemBase
    {
        public const string EnableFalseAlarmsWithHashPattern =
            @"//V_ENABLE_FALSE_ALARMS_WITH_HASH";

        public override ConfigItemType TypeItem => ConfigItemType.EnableFalseAlarmsWithHash;
        public bool EnableFalseAlarmsWithHash { get; }

        /// <summary>
        /// The value passed as disable is stored as EnableFalseAlarmsWithHash, so true here enables
        /// the marker rather than disabling anything.
        /// </summary>
        public EnableFalseAlarmsWithHashItem(bool disable)
        {
            EnableFalseAlarmsWithHash = disable;
            RuleCode = EnableFalseAlarmsWithHashPattern;
        }

        public override bool AddItemConfigHelper(ref ConfigItemBase? otherItem)
        {
            return false;
        }

        public override bool Equals(object? obj)
        {
            var otherItem = obj as EnableFalseAlarmsWithHashItem;
            if (otherItem == null)
                return false;

            if (ReferenceEquals(this, obj))
                return true;

            return EnableFalseAlarmsWithHash == otherItem.EnableFalseAlarmsWithHash;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public override string Dump()
        {
            if (!EnableFalseAlarmsWithHash)
                return "";
            return EnableFalseAlarmsWithHashPattern;
        }
    }

    /// <summary>
    /// Flag item for //V_HASH_ONLY; its constructor parameter is named flag and is stored
    /// unchanged.
    /// </summary>
    public class HashOnlyItem : ConfigItemBase
    {
        public const string HashOnlyPattern =
            @"//V_HASH_ONLY";

        public override ConfigItemType TypeItem => ConfigItemType.HashOnly;
        public bool HashOnly { get; }

        public HashOnlyItem(bool flag)
        {
            HashOnly = flag;
            RuleCode = HashOnlyPattern;
        }

        public override bool AddItemConfigHelper(ref ConfigItemBase? otherItem)
        {
            return false;
        }

        public override bool Equals(object? obj)
        {
            var otherItem = obj as HashOnlyItem;
            if (otherItem == null)
                return false;

            if (ReferenceEquals(this, obj))
                return true;

            // Only the bool is compared, so two HashOnlyItem instances with the same flag are
            // interchangeable.
            return HashOnly == otherItem.HashOnly;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public override string Dump()
        {
            if (!HashOnly)
                return "";
            return HashOnlyPattern;
        }
    }

    /// <summary>
    /// Flag item for //V_DISABLE_SUPPRESS_FILE_SORTING.
    /// </summary>
    public class DisableSuppressFileSortingItem : ConfigItemBase
    {
        public const string
            DisableSuppressFileSortingPattern = @"//V_DISABLE_SUPPRESS_FILE_SORTING";

        public override ConfigItemType TypeItem => ConfigItemType.DisableSuppressFileSorting;

        public bool DisableSuppressFileSorting { get; }

        public DisableSuppressFileSortingItem(bool disable)
        {
            DisableSuppressFileSorting = disable;
            RuleCode = DisableSuppressFileSortingPattern;
        }

        public override bool AddItemConfigHelper(ref ConfigItemBase? otherItem)
        {
            return false;
        }

        public override bool Equals(object? obj)
        {
            var otherItem = obj as DisableSuppressFileSortingItem;
            if (otherItem == null)
                return false;

            if (ReferenceEquals(this, obj))
                return true;

            return DisableSuppressFileSorting == otherItem.DisableSuppressFileSorting;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public override string Dump()
        {
            // An item built with false dumps to an empty string, the same as having no item.
            if (!DisableSuppressFileSorting)
                return "";
            return DisableSuppressFileSortingPattern;
        }
    }

    /// <summary>
    /// Flag item for //ENFORCE_SUPPRESS_FILE_SYNC. It is a separate type from the
    /// DISABLE_SUPPRESS_FILE_SYNC item, and nothing here reconciles the two when both are set.
    /// </summary>
    public class EnforceSuppressFileSyncItem : ConfigItemBase
    {
        public const string
            EnforceSuppressFileSyncPattern = @"//ENFORCE_SUPPRESS_FILE_SYNC";

        public override ConfigItemType TypeItem => ConfigItemType.EnforceSuppressFileSync;
        public bool EnforceSuppressFileSync { get; }

        public EnforceSuppressFileSyncItem(bool enforce)
        {
            EnforceSuppressFileSync = enforce;
            RuleCode = EnforceSuppressFileSyncPattern;
        }

        public override bool AddItemConfigHelper(ref ConfigItemBase? otherItem)
        {
            return false;
        }

        public override bool Equals(object? obj)
        {
            var otherItem = obj as EnforceSuppressFileSyncItem;
            if (otherItem == null)
                return false;

            if (ReferenceEquals(this, obj))
                return true;

            return EnforceSuppressFileSync == otherItem.EnforceSuppressFileSync;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public override string Dump()
        {
            // A marker line is written only for true.
            if (!EnforceSuppressFileSync)
                return "";
            return EnforceSuppressFileSyncPattern;
        }
    }
}
