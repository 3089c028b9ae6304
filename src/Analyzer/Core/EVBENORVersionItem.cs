/*
 * Holds the version declared by //EVBENOR_VERSION:: together with the path of the config file that
 * declared it. The pattern captures a major.minor number in the Version group. Equality needs both
 * the version and the path to match. Dump writes only the version, so the path does not appear in
 * the output.
 */
using System;
using BelraVex.ObmeRix.CommonTypes;

namespace BelraVex.ObmeRix.Analyzer.Core
{
    public class EVBENORVersionItem : ConfigItemBase
    {
        /// <summary>
        /// For example, "//EVBENOR_VERSION:: 3.1" captures "3.1", while "3" and "3.1.2" do not
        /// match, because only whitespace may follow the two numbers.
        /// </summary>
        public static readonly string UseVersionPattern = @".*//EVBENOR_VERSION::\s*\b(?<Version>\d+\.\d+)\s*$";

        public const string SettingsName = "EVBENOR_VERSION";

        public override ConfigItemType TypeItem => ConfigItemType.UseVersion;

        public string EVBENORVersion { get; } = String.Empty;
        public string EvbenorConfigFilePath { get; } = String.Empty;

        public const string groupName = "Version";

        public EVBENORVersionItem(string useVersion,
                              string evbenorConfigFilePath)
        {
            EVBENORVersion = useVersion;
            EvbenorConfigFilePath = evbenorConfigFilePath;
            RuleCode = UseVersionPattern;
        }

        public override bool AddItemConfigHelper(ref ConfigItemBase? otherItem)
        {
            return false;
        }

        public override bool Equals(object? obj)
        {
            var otherItem = obj as EVBENORVersionItem;
            if (otherItem == null)
                return false;

            if (ReferenceEquals(this, obj))
                return true;

            // The version is compared ordinally, and the path with the platform-dependent
            // comparison option from EnvironmentUtils.
            return EVBENORVersion == otherItem.EVBENORVersion &&
                   EvbenorConfigFilePath.Equals(otherItem.EvbenorConfigFilePath, EnvironmentUtils.OSDependentPathComparisonOption);
        }

        public override int GetHashCode() =>
            EVBENORVersion.GetHashCode() ^ EvbenorConfigFilePath.GetHashCode();

        /// <summary>
        /// No space is written after "::"; the pattern accepts the line either way.
        /// </summary>
        public override string Dump() => "//EVBENOR_VERSION::" + EVBENORVersion;
    }
}
