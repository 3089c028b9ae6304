/*
 * Parses target framework monikers into a type, a version and an optional operating system, and
 * gives them value equality. Create(string) does the parsing. The two project overloads only find
 * the raw moniker, from MSBuild properties or from a Roslyn project name, and pass it on. A
 * moniker that matches no pattern becomes an Unknown entry that still keeps its raw text. Equality
 * and hashing use the type, version and OS but not the raw string, so "NET5.0" and "net5.0"
 * compare equal.
 */
using Microsoft.Build.Evaluation;
using Microsoft.CodeAnalysis;
using BelraVex.ObmeRix.CommonTypes;
using System;
using System.Linq;
using System.IO;
using System.Text.RegularExpressions;


namespace BelraVex.ObmeRix.Analyzer
{
    /// <summary>
    /// Includes information about the Operating System a given
    /// platform-dependent (Target)Framework is intended for.
    /// </summary>
    internal
    class OperatingSystem
    {
        /// <summary>
        /// OS Identifier. E.g. 'android', etc.
        /// </summary>
        public
        string Identifier { get; }
        /// <summary>
        /// OS Version. Not present for some platform-independent (Target)Frameworks
        /// </summary>
        public
        Version Version { get; }

        public
        OperatingSystem(string identifier, Version version = null)
        {
            Identifier = identifier;
            Version = version;
        }

        public override
        bool Equals(object obj)
        {
            if(ReferenceEquals(this, obj))
                return true;

            // Identifiers are compared ordinally and case-sensitively, and the static Equals lets
            // two null versions count as equal.
            return
                obj is OperatingSystem operatingSystem &&
                Identifier.Equals(operatingSystem.Identifier) &&
                Equals(Version, operatingSystem.Version);
        }

        public override
        int GetHashCode() =>
            Identifier.GetHashCode() ^ (Version?.GetHashCode() ?? 0);

        public override
        string ToString() => $"{Identifier}{Version}";
    }

    /// <summary>
    /// Stores information about the TargetFramework used in the given project
    /// </summary>
    public
    class TargetFrameworkInfo
        : IEquatable<TargetFrameworkInfo>
    {
        /// <summary>
        /// Matches an optional "-os" suffix such as "-ios" or "-windows10.0". It must be
        /// initialized before _tfPatternToTypeMap, which interpolates it, because static
        /// initializers run in textual order.
        /// </summary>
        private static readonly string _osPattern =
            @"(-(?<os>[a-z]+)(?<osVersion>[0-9.]*))?";

        /// <summary>
        /// Patterns are tried in this order and the first match wins. So "net48" is taken as legacy
        /// .NET Framework before the last pattern, which would also accept it, can read it as .NET.
        /// "net5.0" fails the legacy pattern because of its dot.
        /// </summary>
        private static readonly (string tfPattern, TargetFrameworkType type)[]
        _tfPatternToTypeMap =
        {
            // Legacy .NET Framework (match TF of the form "net45")
            (@"^net(?<version>\d{2,3})$", TargetFrameworkType.NETFramework),
            // .NET Framework (match TF of the form "v4.8")
            (@"^v(?<version>\d\.\d(\.\d)?)", TargetFrameworkType.NETFramework),
            // NET Standard (match TF of the form "netstandard2.x")
            ($@"^netstandard(?<{_versionGroupName}>\d.\d){_osPattern}$", TargetFrameworkType.NETStandard),
            // .NET Core (match TF of the form "netcoreapp3.x")
            (@"^netcoreapp(?<version>\d.\d)$", TargetFrameworkType.NETCore),
            // .NET TF (of the form "net5.0", or "net5.0-ios")
            ($@"^net(?<{_versionGroupName}>\d+(\.\d)?){_osPattern}$", TargetFrameworkType.NET),
        };

        /// <summary>
        /// Stands for an unknown framework: empty raw text, the Unknown type, the default version
        /// and no OS. The resolver treats a preference equal to it as no preference.
        /// </summary>
        internal static TargetFrameworkInfo Default { get; } =
            new TargetFrameworkInfo(string.Empty);

        private const string _versionGroupName = "version";
        private const string _operatingSystemGroupName = "os";
        private const string _operatingSystemVersionGroupName = "osVersion";

        private readonly string _originalTargetFramework;

        internal TargetFrameworkVersion Version { get; }
        internal TargetFrameworkType Type { get; }
        internal OperatingSystem OperatingSystem { get; }
        internal string Raw => _originalTargetFramework;

        protected
        TargetFrameworkInfo(string originalTF)
            : this(originalTF, TargetFrameworkType.Unknown, TargetFrameworkVersion.Default, null)
        {}

        private
        TargetFrameworkInfo(string originalTF, TargetFrameworkType tfType,
                            TargetFrameworkVersion tfVersion, OperatingSystem operatingSystem)
        {
            _originalTargetFramework = originalTF;
            Type = tfType;
            Version = tfVersion;
            OperatingSystem = operatingSystem;
        }

        internal static
        TargetFrameworkInfo Create(Microsoft.Build.Evaluation.Project evalProject)
        {
            // TargetFramework is tried before TargetFrameworkVersion. Each is expanded, and the
            // first non-blank value is used; if there is none, raw is null.
            string raw =
                new[] { "TargetFramework", "TargetFrameworkVersion" }
                    .Select(propName => evalProject.GetPropertyValue(propName))
                    .Select(propValue => MSBuildUtils.ExpandValue(propValue, evalProject))
                    .FirstOrDefault(propValue => !string.IsNullOrWhiteSpace(propValue));

            if(string.IsNullOrEmpty(raw))
            {
                string targetFrameworks =
                    MSBuildUtils.ExpandValue(evalProject.GetPropertyValue("TargetFrameworks"), evalProject);

                if(!string.IsNullOrEmpty(targetFrameworks))
                {
                    var tfs = targetFrameworks.Split(';');
                    // A multi-targeting list is used only when it names exactly one framework:
                    // "net6.0;net48" leaves raw null, which yields an Unknown result.
                    if(tfs.Length == 1)
                        raw = tfs[0];
                }
            }

            return Create(raw);
        }

        internal static
        TargetFrameworkInfo Create(Microsoft.CodeAnalysis.Project codeAnalysisProject)
        {
            string raw = string.Empty;
            // Despite its name, this holds the length of the project file's base name. For a
            // project named "Lib(net48)" with file "Lib.csproj" the length is 3, so the text after
            // it, "(net48)", is trimmed of its parentheses to "net48".
            var extensionLength = Path.GetFileNameWithoutExtension(codeAnalysisProject.FilePath).Length;
            if(codeAnalysisProject.Name.Length > extensionLength &&
                codeAnalysisProject.Name.IndexOf(Path.GetFileNameWithoutExtension(codeAnalysisProject.FilePath)) != -1)
            {
                raw = codeAnalysisProject.Name.Substring(extensionLength).Trim('(', ')');
            }

            return Create(raw);
        }

        public static
        TargetFrameworkInfo Create(string targetFramework)
        {
            TargetFrameworkInfo tfInfo = null;

            if(!string.IsNullOrWhiteSpace(targetFramework))
            {
                // Trimming happens only for non-blank input; null or blank input skips the loop
                // and reaches the Unknown fallback unchanged.
                targetFramework = targetFramework.Trim();

                foreach(var tfInfoPair in _tfPatternToTypeMap)
                {

                    var rx = Regex.Match(targetFramework, tfInfoPair.tfPattern, RegexOptions.IgnoreCase);

                    if(rx.Success)
                    {
                        var versionGroup = rx.Groups[_versionGroupName];

                        // A successful match always fills the version group, because every pattern
                        // requires it. For "net6.0-ios15.0" the last pattern yields the NET type,
                        // version "6.0", os "ios" and osVersion "15.0".
                        if(versionGroup.Success)
                        {
                            tfInfo =
                                new TargetFrameworkInfo(
                                    targetFramework,
                                    tfInfoPair.type,
                                    TargetFrameworkVersion.Parse(tfInfoPair.type, versionGroup.Value),
                                    CreateOperatingSystem(
                                        rx.Groups[_operatingSystemGroupName].Value,
                                        rx.Groups[_operatingSystemVersionGroupName].Value
                                    )
                                );

                            break;
                        }
                    }
                }
            }

            // When nothing matches, tfInfo stays null, so the moniker is kept only as raw text
            // with the Unknown type.
            return tfInfo ?? new TargetFrameworkInfo(targetFramework);
        }

        private static
        OperatingSystem CreateOperatingSystem(string osIdentifier, string osVersion)
        {
            // An empty OS group means there was no "-os" suffix, so no OperatingSystem is made.
            if(osIdentifier.Length == 0)
                return null;

            // A bare "windows" suffix is given version 7.0. A version without a dot gets ".0"
            // appended, so "ios14" becomes 14.0, because Version.TryParse needs at least two
            // parts. A version that still fails to parse leaves Version null.
            if(osIdentifier.Equals("windows", StringComparison.OrdinalIgnoreCase) &&
               osVersion.Length == 0)
                osVersion = "7.0";

            if(osVersion.Length > 0 && osVersion.IndexOf('.') == -1)
                osVersion += ".0";

            System.Version.TryParse(osVersion, out System.Version version);

            return new OperatingSystem(osIdentifier, version);
        }

        public override
        bool Equals(object obj) => Equals(obj as TargetFrameworkInfo);

        /// <summary>
        /// Uses the same three members as Equals and leaves out the raw string, so equal infos hash
        /// alike.
        /// </summary>
        public override
        int GetHashCode() =>
            Type.GetHashCode() ^ Version.GetHashCode() ^ (OperatingSystem?.GetHashCode() ?? 0);

        public
        bool Equals(TargetFrameworkInfo other)
        {
            if(other is null)
                return false;
            if(ReferenceEquals(this, other))
                return true;

            return  Type == other.Type &&
                    Version.Equals(other.Version) &&
                    Equals(OperatingSystem, other.OperatingSystem);
        }

        public
        override string ToString() => _originalTargetFramework;
    }
}
