/*
 * Holds the //V_DEPENDENCY_CACHE_TRACKING_MODE setting as a DependencyCacheTrackingMode value. The
 * pattern captures one of four mode names in the group called groupName. The constructor converts
 * that name with Enum.Parse, and Dump writes it back through the enum's own name, so the output
 * matches the pattern again.
 */
using System;

namespace BelraVex.ObmeRix.Analyzer.Core
{
    /// <summary>
    /// The mode names in the pattern must match DependencyCacheTrackingMode member names
    /// exactly, or Enum.Parse in the constructor throws.
    /// </summary>
    public class CacheStateKeepModeItem : ConfigItemBase
    {
        /// <summary>
        /// Any text may come before the marker, at least one whitespace character must separate it
        /// from the mode, and only whitespace may follow the mode.
        /// </summary>
        public static readonly string CacheStateKeepModePattern =
            @".*//V_DEPENDENCY_CACHE_TRACKING_MODE\s+\b(?<"
            + CacheStateKeepModeItem.groupName + @">Off|Strict|TrackIncludesFullPreprocessedMode|FileModificationTime)\s*$";

        public const string groupName = "CSKMgroup";

        public DependencyCacheTrackingMode CacheStateKeepMode;

        public override ConfigItemType TypeItem => ConfigItemType.CacheStateKeepMode;

        public CacheStateKeepModeItem(string mode)
        {
            // An unknown name makes Enum.Parse throw ArgumentException, and no item is created.
            CacheStateKeepMode = (DependencyCacheTrackingMode)Enum.Parse(typeof(DependencyCacheTrackingMode), mode);
            RuleCode = CacheStateKeepModePattern;
        }

        public override bool Equals(object? obj)
        {
            var otherItem = obj as CacheStateKeepModeItem;
            if (otherItem == null)
                return false;

            if (ReferenceEquals(this, obj))
                return true;

            return CacheStateKeepMode == otherItem.CacheStateKeepMode;
        }

        /// <summary>
        /// Every instance shares one hash, which agrees with Equals comparing only the mode.
        /// </summary>
        public override int GetHashCode() => typeof(CacheStateKeepModeItem).GetHashCode();

        public override bool AddItemConfigHelper(ref ConfigItemBase? otherItem)
        {
            return false;
        }

        public override string Dump()
        {
            return $"//V_DEPENDENCY_CACHE_TRACKING_MODE {CacheStateKeepMode}";
        }
    } // class CacheStateKeepModeItem
}
