using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using LoggingSystem;
using Microsoft.Build.Evaluation;
using Microsoft.Build.Execution;
using Microsoft.Build.Exceptions;
using Microsoft.Build.Framework;
using Microsoft.Build.Locator;
using Microsoft.Build.Logging;
using Microsoft.Build.Utilities;
using BelraVex.ObmeRix;
using BelraVex.ObmeRix.Analyzer;

namespace BelraVex.ObmeRix.CommonTypes
{
    /// <summary>
    /// Stateless helpers (value expansion, toolset and configuration checks, solution-header
    /// parsing) sit alongside the stateful project-loading path, which shares the static caches
    /// declared at the end of the class.
    /// </summary>
    static class MSBuildUtils
    {
        /// <summary>
        /// Name of the toolset property that IsCorrectToolset requires to be present and to point
        /// at an existing directory.
        /// </summary>
        internal const string MSBuildToolsRoot = "MSBuildToolsRoot";
        /// <summary>
        /// Fallback toolset name returned by GetPlatformToolsetsFromProject when a .vcxproj
        /// contains no PlatformToolset element at all.
        /// </summary>
        internal const string DefaultPlatformToolsets = "v100";

        /// <summary>
        /// Ranks tools-version strings by a double so toolsets can be sorted. Numeric strings parse
        /// to their value ("15.0" becomes 15.0). "Current" takes a value derived from Max, so it
        /// ranks above every numeric version. Unparsable strings take a value derived from Min, so
        /// they rank below every numeric version.
        /// </summary>
        internal sealed class ToolsetPriority: IComparable<ToolsetPriority>
        {
            /// <summary>
            /// Sentinels. GetVSVersionFromVcTargetsPath gives Max to the previously evaluated tools
            /// version so that toolset is tested first.
            /// </summary>
            public static ToolsetPriority Min { get; } = new ToolsetPriority(double.MinValue);
            public static ToolsetPriority Max { get; } = new ToolsetPriority(double.MaxValue);

            private double _value;

            /// <summary>
            /// Throws ArgumentNullException for a null tools version, because the priority is
            /// computed eagerly in the chained constructor.
            /// </summary>
            internal ToolsetPriority(string toolsVersion):
                this(GetToolsetPriority(toolsVersion))
            {
            }

            private ToolsetPriority(double value)
            {
                _value = value;
            }

            /// <summary>
            /// The checks run in a fixed order: null throws, then "Current" (any case), then a
            /// numeric parse, then the low fallback. For example, "4.0" gives 4.0, "current" gives
            /// the Max-derived value, and "dev" gives the Min-derived value.
            /// </summary>
            private static double GetToolsetPriority(string toolsVersion)
            {
                if (toolsVersion == null)
                    throw new ArgumentNullException("toolsVersion cannot be null");

                if (String.Equals(toolsVersion, "Current", StringComparison.OrdinalIgnoreCase))
                    return PrevPriority(Max._value);

                // The invariant culture keeps "12.0" parsing as twelve on machines whose culture
                // uses a comma as the decimal separator.
                if (Double.TryParse(
                    toolsVersion, 
                    NumberStyles.Any, 
                    CultureInfo.InvariantCulture.NumberFormat, 
                    out double value))
                {
                    return value;
                }
                
                return NextPriority(Min._value);
            }

            private static double PrevPriority(double priority) => priority -= 1;
            private static double NextPriority(double priority) => priority += 1;

            /// <summary>
            /// Delegates to the == operator, so a non-ToolsetPriority argument becomes null and
            /// compares unequal. The hash is taken from the same _value, which keeps hashing
            /// consistent with ==.
            /// </summary>
            public override bool Equals(object obj) => this == obj as ToolsetPriority;

            public override int GetHashCode()
            {
                return _value.GetHashCode();
            }

            /// <summary>
            /// Comparer&lt;T&gt;.Default uses this method, so the OrderByDescending calls in this
            /// class sort through it. A null argument sorts below any instance.
            /// </summary>
            public int CompareTo(ToolsetPriority other)
            {
                if (other == null)
                    return 1;

                if (ReferenceEquals(this, other))
                    return 0;

                return _value.CompareTo(other._value);
            }

            /// <summary>
            /// Returns false when either side is null, so a null is neither less than nor greater
            /// than anything.
            /// </summary>
            public static bool operator <(ToolsetPriority lhs, ToolsetPriority rhs)
            {
                if (lhs == null || rhs == null)
                    return false;

                return lhs._value.CompareTo(rhs._value) < 0;
            }

            public static bool operator >(ToolsetPriority lhs, ToolsetPriority rhs)
            {
                if (lhs == null || rhs == null)
                    return false;

                return lhs._value.CompareTo(rhs._value) > 0;
            }

            /// <summary>
            /// Built from &lt; and ==, so two nulls give true through == even though &lt; is false
            /// for them.
            /// </summary>
            public static bool operator <=(ToolsetPriority lhs, ToolsetPriority rhs)
            {
                return lhs < rhs || lhs == rhs;
            }

            public static bool operator >=(ToolsetPriority lhs, ToolsetPriority rhs)
            {
                return lhs > rhs || lhs == rhs;
            }

            /// <summary>
            /// Reference equality comes first, which also covers two nulls. For finite values, the
            /// Epsilon test passes only when the difference is exactly zero, so this is effectively
            /// exact equality.
            /// </summary>
            public static bool operator ==(ToolsetPriority lhs, ToolsetPriority rhs)
            {
                if (ReferenceEquals(lhs, rhs)) return true;

                if (lhs is null || rhs is null) return false;

                return Math.Abs(lhs._value - rhs._value) < double.Epsilon;
            }

            public static bool operator !=(ToolsetPriority lhs, ToolsetPriority rhs)
            {
                return !(lhs == rhs);
            }
        }

        /// <summary>
        /// Returns a value from VsVersions, or an empty string when the path is blank or no header
        /// line matches.
        /// </summary>
        internal static string GetToolsVersionFromSolution(string filePath)
        {
            string vsVersion = String.Empty;
            if (String.IsNullOrWhiteSpace(filePath))
                return vsVersion;

            // A .slnx file has no version header to read, so the last VsVersions entry is returned
            // without opening the file.
            if (Path.GetExtension(filePath) == ".slnx")
                return VsVersions.Last().Value;

            // The longer prefix is tried first. For "# Visual Studio Version 17", the shorter
            // prefix would also match and leave "Version 17", which fails int.Parse.
            var versionPrefixes = new[] { "# Visual Studio Version", "# Visual Studio" }
                .OrderByDescending(template => template.Length)
                .ToArray();

            // Only the first four lines are read, and File.ReadLines streams them, so the rest of
            // the solution file is never loaded.
            foreach (var line in File.ReadLines(filePath).Take(4))
            {
                var prefix = versionPrefixes.FirstOrDefault(p => line.StartsWith(p));
                // The remainder must be a plain integer and a VsVersions key. "# Visual Studio 15"
                // gives 15, which maps to "15.0". "# Visual Studio Version 17.5.3" fails the parse
                // and the next line is tried.
                if (prefix != null
                    && int.TryParse(line.Substring(prefix.Length).Trim(), out int version)
                    && VsVersions.Keys.Contains(version))
                {
                    vsVersion = VsVersions[version];
                    break;
                }
            }

            return vsVersion;
        }

        /// <summary>
        /// Drops every per-collection lock object, so the next reevaluation on any collection gets
        /// a newly created lock from GetOrAdd.
        /// </summary>
        public static void ClearProjectCollectionLockMap()
            => _projectCollectionLockMap.Clear();
        /// <summary>
        /// Resolves a derived driver toolset by looking for it on disk. Toolsets are tried in
        /// order: the one matching the previous evaluation's tools version (ranked Max), then the
        /// others by descending priority.
        /// </summary>
        private static string GetVSVersionFromVcTargetsPath(
            string toolsetName, 
            ProjectCollection projectCollection, 
            IDictionary<string, string> globalProperties,
            string previousEvaluationToolsVersion = "")
        {
            var matchingToolset = projectCollection.Toolsets.OrderByDescending(t =>
                String.Equals(t.ToolsVersion, previousEvaluationToolsVersion, StringComparison.OrdinalIgnoreCase) 
                    ? ToolsetPriority.Max
                    : new ToolsetPriority(t.ToolsVersion))
                .FirstOrDefault(t => t.Properties.FirstOrDefault(x => String.Equals(x.Key, "VCTargetsPath", StringComparison.OrdinalIgnoreCase)).Value is {} vcPathProp
                    && globalProperties.ContainsKey("Platform")
                    && Directory.Exists(Path.Combine(vcPathProp.EvaluatedValue, "Platforms", globalProperties["Platform"], "PlatformToolsets", toolsetName)));

            // Reverse lookup in VSToToolsVersionMap returns the first key whose value matches. For
            // example, tools version "4.0" matches both "10.0" and "11.0", so the earlier entry
            // the map enumerates wins. No match gives an empty string.
            return matchingToolset != null
                ? VSToToolsVersionMap.FirstOrDefault(kvp => kvp.Value.Equals(matchingToolset.ToolsVersion, StringComparison.OrdinalIgnoreCase)).Key ?? String.Empty
                : String.Empty;
        }

        internal static string GetVSVersionByToolsetName(
            string toolsetName, 
            Project project, 
            ProjectCollection projectCollection, 
            IDictionary<string, string> globalProperties,
            string previousEvaluationToolsVersion = "")
        {
            // Driver toolsets are matched case-insensitively and resolved through the file system.
            // All other names go through the static table.
            if (DerivedDriverToolsets.Contains(toolsetName))
            {
                return GetVSVersionFromVcTargetsPath(toolsetName, projectCollection, globalProperties, previousEvaluationToolsVersion);
            }
            else
            {
                // This lookup is case-sensitive, because the sets use the default comparer. "v141"
                // gives "15.0", while "V141" or an unknown name gives an empty string.
                return VSAssociatedPlatformToolsets.FirstOrDefault(x => x.Value.Contains(toolsetName)).Key ?? String.Empty;
            }
        }

        /// <summary>
        /// Splits on commas, semicolons and spaces and drops empty pieces, so "A; B,,C" becomes A,
        /// B and C. JoinDefineConstants then joins with ';', so a round trip gives "A;B;C".
        /// </summary>
        internal static IEnumerable<string> SplitDefineConstantsCsc(string originalDefineConstants)
        {
            return originalDefineConstants.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        internal static string JoinDefineConstants(IEnumerable<string> defineConstants)
        {
            return string.Join(";", defineConstants);
        }

        /// <summary>
        /// Finds ConfigurationType case-insensitively and expands it. configType stays empty and
        /// the method returns false when the property is absent. An expanded value of "Makefile" or
        /// "UTILITY" returns false.
        /// </summary>
        internal static bool IsConfigurationTypeSupported(Project project, out string configType)
        {
            configType = String.Empty;
            var configTypeProperty = project.Properties.FirstOrDefault(p => String.Equals(p.Name, "ConfigurationType", StringComparison.InvariantCultureIgnoreCase));
            if (configTypeProperty != null && configTypeProperty.EvaluatedValue != null)
            {
                var expandedConfigType = configType = ExpandValue(configTypeProperty, project);
                return !UnsupportedConfiguartionTypes.Any(conf => expandedConfigType.Equals(conf, StringComparison.InvariantCultureIgnoreCase));
            }
            return false;
        }

        /// <summary>
        /// Null or empty names are rejected outright. Otherwise a name is accepted on a
        /// case-insensitive exact match against every table toolset or driver toolset ("V142"
        /// passes), or on a case-insensitive prefix match against a mask ("Intel C++ Compiler 19.1"
        /// passes).
        /// </summary>
        internal static bool IsToolsetNameSupported(string toolsetName)
        {
            if (String.IsNullOrEmpty(toolsetName))
                return false;

            bool isToolsetInNames = VSAssociatedPlatformToolsets.Values.SelectMany(set => set.Select(setValue => setValue))
                .Concat(DerivedDriverToolsets)
                .Where(s => toolsetName.Equals(s, StringComparison.InvariantCultureIgnoreCase))
                .Any();
            bool isToolsetByMask = SupportedToolSets_Masks
                .Where(s => toolsetName.StartsWith(s, StringComparison.InvariantCultureIgnoreCase))
                .Any();

            return isToolsetInNames || isToolsetByMask;
        }

        /// <summary>
        /// A toolset counts as usable only if MSBuild.exe exists under its ToolsPath and its
        /// MSBuildToolsRoot property names an existing directory. Each call touches the file
        /// system.
        /// </summary>
        internal static bool IsCorrectToolset(Toolset toolset)
            => File.Exists(toolset.ToolsPath + Path.DirectorySeparatorChar + "MSBuild.exe") 
                && toolset.Properties.ContainsKey(MSBuildToolsRoot)
                && Directory.Exists(toolset.Properties[MSBuildToolsRoot].EvaluatedValue);

        /// <summary>
        /// The query is lazy, so each enumeration repeats the IsCorrectToolset file checks. Valid
        /// toolsets "4.0", "15.0" and "Current" come out as Current, 15.0, 4.0.
        /// </summary>
        internal static IEnumerable<Tuple<ToolsetPriority, Toolset>> GetOrderedByPriorityToolsets(ICollection<Toolset> availableToolsets)
        {
            return availableToolsets
                .Select(toolset => Tuple.Create(new ToolsetPriority(toolset.ToolsVersion), toolset))
                .Where(tsTuple => IsCorrectToolset(tsTuple.Item2))
                .OrderByDescending(tsTuple => tsTuple.Item1);
        }

        /// <summary>
        /// Counts the non-empty ';' entries of TargetFrameworks. "net6.0;net8.0" gives 2 and
        /// returns true. An empty value or ";" gives 0 and returns false.
        /// </summary>
        internal static bool IsMultiTargetProject(Project project)
        {
            return project.GetPropertyValue("TargetFrameworks")
                .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Length >= 1;
        }

        /// <summary>
        /// Chosen from the file extension in CreateProject. It decides which reevaluation helper
        /// ReevaluateProjectIfNecessary calls.
        /// </summary>
        private enum ProjectType
        {
            Undefined = 0,
            VcxProject = 1,
            DotNetProject = 2
        }

        /// <summary>
        /// A case-insensitive substring test, so "v141_clang_c2" matches. A null name throws when
        /// ToLowerInvariant is called.
        /// </summary>
        internal static bool IsMicrosoftClangToolset(string toolsetName)
        {
            return toolsetName.ToLowerInvariant().Contains("clang_c2");
        }

        /// <summary>
        /// For .vcxproj files the expanded ProjectName property is used, which is empty when the
        /// property is absent. Other project types use the file name without its extension.
        /// </summary>
        internal static string GetProjectName(Project project)
        {
            return Path.GetExtension(project.FullPath).Equals(".vcxproj", StringComparison.InvariantCultureIgnoreCase)
                ? ExpandValue(project.Properties.FirstOrDefault(p => p.Name.Equals("ProjectName", StringComparison.OrdinalIgnoreCase)), project)
                : Path.GetFileNameWithoutExtension(project.FullPath);
        }

        /// <summary>
        /// Only true, on and yes, or the negated forms !false, !off and !no, are true, in any case.
        /// Anything else, including "1", null or whitespace, gives false.
        /// </summary>
        internal static bool ConvertParameterValue(string parameterValue)
        {
            return !String.IsNullOrWhiteSpace(parameterValue) && (
                String.Equals(parameterValue, "true", StringComparison.OrdinalIgnoreCase)
                || String.Equals(parameterValue, "on", StringComparison.OrdinalIgnoreCase)
                || String.Equals(parameterValue, "yes", StringComparison.OrdinalIgnoreCase)
                || String.Equals(parameterValue, "!false", StringComparison.OrdinalIgnoreCase)
                || String.Equals(parameterValue, "!off", StringComparison.OrdinalIgnoreCase)
                || String.Equals(parameterValue, "!no", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The ExpandValue overloads all end in the string overload below. Each wrapper maps a null
        /// item, metadata or property to an empty string first.
        /// </summary>
        internal static string ExpandValue(ProjectItem projectItem, string valueName, Project parentProject)
        {
            return projectItem == null
                ? String.Empty
                : ExpandValue(projectItem.GetMetadataValue(valueName), parentProject);
        }

        internal static string ExpandValue(this ProjectMetadata projectMetadata, Project parentProject)
        {
            return projectMetadata == null
                ? String.Empty
                : ExpandValue(projectMetadata.EvaluatedValue, parentProject);
        }

        internal static string ExpandValue(this ProjectProperty projectProp, Project parentProject)
        {
            return projectProp == null
                ? String.Empty
                : ExpandValue(projectProp.EvaluatedValue, parentProject);
        }

        /// <summary>
        /// Blank input gives an empty string. Without a project the evaluated text is returned
        /// unchanged. With a project, Project.ExpandString expands the property and item references
        /// left in the text.
        /// </summary>
        internal static string ExpandValue(string evaluatedValue, Project parentProject)
        {
            return String.IsNullOrWhiteSpace(evaluatedValue)
                ? String.Empty
                : parentProject == null
                    ? evaluatedValue
                    : parentProject.ExpandString(evaluatedValue);
        }

        /// <summary>
        /// Looks the property up by name case-insensitively. A blank name or a missing property
        /// gives an empty string.
        /// </summary>
        internal static string ExpandValue(string propName, ICollection<ProjectProperty> properties, Project parentProject)
        {
            return String.IsNullOrWhiteSpace(propName)
                ? String.Empty
                : ExpandValue(properties.FirstOrDefault(p => String.Equals(p.Name, propName, StringComparison.OrdinalIgnoreCase)), parentProject);
        }

        /// <summary>
        /// No blank-name check here. A missing metadata entry falls through the null-tolerant
        /// overload and gives an empty string.
        /// </summary>
        internal static string ExpandValue(string metadataName, ICollection<ProjectMetadata> metadataItems, Project parentProject)
        {
            return ExpandValue(metadataItems.FirstOrDefault(mi => String.Equals(mi.Name, metadataName, StringComparison.OrdinalIgnoreCase)), parentProject);
        }

        internal static ProjectCollection CreateProjectCollection()
        {
            // Fails fast with InvalidOperationException when the build tools environment has not
            // been initialized, before any MSBuild type is constructed.
            ThrowIfBuildToolsEnvNotInitialized();
            return new ProjectCollection();
        }

        /// <summary>
        /// Creates a fresh collection for each call and never writes a binary log.
        /// </summary>
        internal static Project CreateProject(string projectPath, IDictionary<string, string> globalProperties)
            => CreateProject(projectPath, globalProperties, CreateProjectCollection(), false);

        /// <summary>
        /// Main loading path. It classifies the project, loads it with cached or derived build
        /// properties, and recovers from a narrow set of load errors by retrying through
        /// ReevaluateProjectIfNecessary with a null project. Every outcome is reported as
        /// ProjectEvent and ProjectEvaluationContextEvent log entries.
        /// </summary>
        internal static Project CreateProject(
            string projectPath,
            IDictionary<string, string> globalProperties, 
            ProjectCollection projectCollection,
            bool createBinaryLogs = false)
        {
            ThrowIfBuildToolsEnvNotInitialized();
            if (projectCollection is null)
                throw new ArgumentException("ProjectCollection can't be null.");

            // A non-null VisualStudioVersion pins the version. Load errors are then rethrown
            // unrecovered, and the C++ reevaluation branch is skipped.
            string vsVersionVar = Environment.GetEnvironmentVariable("VisualStudioVersion");
            Project project = null;
            var projectType = ProjectType.Undefined;
            InvalidProjectFileException projectLoadException = null;
            // Any extension other than .csproj, .vbproj or .vcxproj (compared case-insensitively)
            // throws before anything is loaded.
            string extension = Path.GetExtension(projectPath);
            if (String.Equals(extension, ".csproj", StringComparison.OrdinalIgnoreCase)
                || String.Equals(extension, ".vbproj", StringComparison.OrdinalIgnoreCase))
            {
                projectType = ProjectType.DotNetProject;
            }
            else if (String.Equals(extension, ".vcxproj", StringComparison.OrdinalIgnoreCase))
            {
                projectType = ProjectType.VcxProject;
            }
            else
                throw new ObmeRixException($"Unsupported project type: {extension}.");

            string platformToolset = null;
            // On a cache hit for this path, platform and configuration, the tools version chosen
            // by an earlier successful reevaluation is reused.
            var buildProps = GetBuildProperties(projectPath, vsVersionVar, globalProperties);
            try {
                // A binary log is written only on the first binary-log load of a path. Paths are
                // compared by exact string against projects already in _projects. A project is
                // added only after its load succeeds, so a failed load is logged again on the next
                // attempt.
                if (!createBinaryLogs || _projects.Any(x => x.FullPath == projectPath))
                {
                    project = projectCollection.LoadProject(
                        projectPath, 
                        buildProps.GlobalProperties,
                        buildProps.ToolsVersion);
                }
                else
                {
                    project = LoadProjectWithBinaryLog(projectCollection, buildProps, projectPath);
                    _projects.Add(project);
                }
            }
            catch (InvalidProjectFileException loadException) {
                // Failure events record the escaped global properties, an environment snapshot and
                // toolset paths. The toolset paths are computed once, from the first collection
                // that logs, and reused for every later event.
                LoggingSystemManager.Get().Log(new LogEventBuilder<ProjectEvent>(() =>
                            new ProjectEvent() { projectId = LoggingSystemUuidManager.GetUuidFor(projectPath), projectFile = projectPath }));
                LoggingSystemManager.Get().Log(new LogEventBuilder<ProjectEvaluationContextEvent>(() => new ProjectEvaluationContextEvent()
                {
                    projectId = LoggingSystemUuidManager.GetUuidFor(projectPath),
                    isSuccess = false,
                    properties = buildProps.GlobalProperties,
                    environment = Environment.GetEnvironmentVariables().Cast<DictionaryEntry>().ToDictionary(entry => (string)entry.Key, entry => (string)entry.Value),
                    vsPaths = _toolsetsPathsCache ??
                        (_toolsetsPathsCache = projectCollection.Toolsets
                            .Select(t => t.ToolsPath)
                            .Concat(Analyzer.BuildToolsUtils.GetInstalledVsPaths())
                            .ToList())
                }));


                // With VisualStudioVersion pinned, no recovery is attempted.
                if (vsVersionVar != null)
                    throw;

                // Only the listed error codes are recoverable. For those, project stays null and
                // the exception is kept so ReevaluateProjectIfNecessary can include its message or
                // check it for the VC targets path case.
                if (!loadException.ErrorCode.Equals("MSB4019", StringComparison.OrdinalIgnoreCase)
                    && !loadException.ErrorCode.Equals("MSB4226", StringComparison.OrdinalIgnoreCase)
                    && !loadException.ErrorCode.Equals("MSB4132", StringComparison.OrdinalIgnoreCase)
                    && !loadException.ErrorCode.Equals("MSB4019", StringComparison.OrdinalIgnoreCase)
                    )
                    throw;
                else
                    projectLoadException = loadException;

                // A .NET project skips this block and reaches the final reevaluation with a null
                // project.
                if (projectType == ProjectType.VcxProject)
                {
                    // The toolsets are read from the raw XML, because the failed load produced no
                    // evaluated PlatformToolset property.
                    var platformToolsets = GetPlatformToolsetsFromProject(projectPath).ToList();
                    // A single toolset is passed to the final reevaluation below. Several toolsets
                    // are each tried in turn.
                    if (platformToolsets.Count == 1)
                    {
                        platformToolset = platformToolsets.First();
                    }
                    else
                    {
                        //If there are multiple toolsets, then we will try to ping each one.
                        foreach (var toolset in platformToolsets)
                        {
                            // Each candidate is tried with a null project. The first success is
                            // logged and returned, while a failure is logged and the next toolset
                            // is tried.
                            try
                            {
                                var res = ReevaluateProjectIfNecessary(projectCollection, project, projectPath, buildProps.GlobalProperties,
                                        buildProps.ToolsVersion, toolset, projectLoadException, projectType, vsVersionVar);
                                LoggingSystemManager.Get().Log(new LogEventBuilder<ProjectEvent>(() =>
                                            new ProjectEvent() { projectId = LoggingSystemUuidManager.GetUuidFor(res), projectFile = res.FullPath }));
                                LoggingSystemManager.Get().Log(new LogEventBuilder<ProjectEvaluationContextEvent>(() => new ProjectEvaluationContextEvent()
                                {
                                    projectId = LoggingSystemUuidManager.GetUuidFor(res),
                                    isSuccess = true,
                                    properties = res.Properties.ToDictionary(p => p.Name, p => p.EvaluatedValue),
                                    environment = Environment.GetEnvironmentVariables().Cast<DictionaryEntry>().ToDictionary(entry => (string)entry.Key, entry => (string)entry.Value),
                                    vsPaths = _toolsetsPathsCache ??
                                        (_toolsetsPathsCache = projectCollection.Toolsets
                                            .Select(t => t.ToolsPath)
                                            .Concat(Analyzer.BuildToolsUtils.GetInstalledVsPaths())
                                            .ToList())
                                }));
                                return res;
                            }
                            catch (Exception) {
                                LoggingSystemManager.Get().Log(new LogEventBuilder<ProjectEvent>(() =>
                                            new ProjectEvent() { projectId = LoggingSystemUuidManager.GetUuidFor(projectPath), projectFile = projectPath }));
                                LoggingSystemManager.Get().Log(new LogEventBuilder<ProjectEvaluationContextEvent>(() => new ProjectEvaluationContextEvent()
                                {
                                    projectId = LoggingSystemUuidManager.GetUuidFor(projectPath),
                                    isSuccess = false,
                                    properties = buildProps.GlobalProperties,
                                    environment = Environment.GetEnvironmentVariables().Cast<DictionaryEntry>().ToDictionary(entry => (string)entry.Key, entry => (string)entry.Value),
                                    vsPaths = _toolsetsPathsCache ??
                                        (_toolsetsPathsCache = projectCollection.Toolsets
                                            .Select(t => t.ToolsPath)
                                            .Concat(Analyzer.BuildToolsUtils.GetInstalledVsPaths())
                                            .ToList())
                                }));
                            }
                        }
                        // This is still inside the outer catch clause, so the original
                        // InvalidProjectFileException from the load is rethrown, not a per-toolset
                        // error. When no non-empty toolset remains, the loop runs zero times and
                        // this line is reached directly.
                        throw;
                    }
                }
            }

            try {
                // This also runs after a successful load, so a project that loaded fine can still
                // be reloaded under a different tools version.
                var res = ReevaluateProjectIfNecessary(projectCollection, project, projectPath, buildProps.GlobalProperties, 
                    buildProps.ToolsVersion, platformToolset, projectLoadException, projectType, vsVersionVar);
                LoggingSystemManager.Get().Log(new LogEventBuilder<ProjectEvent>(() =>
                            new ProjectEvent() { projectId = LoggingSystemUuidManager.GetUuidFor(res), projectFile = res.FullPath }));
                LoggingSystemManager.Get().Log(new LogEventBuilder<ProjectEvaluationContextEvent>(() => new ProjectEvaluationContextEvent()
                {
                    projectId = LoggingSystemUuidManager.GetUuidFor(res),
                    isSuccess = true,
                    properties = res.Properties.ToDictionary(p => p.Name, p => p.EvaluatedValue),
                    environment = Environment.GetEnvironmentVariables().Cast<DictionaryEntry>().ToDictionary(entry => (string)entry.Key, entry => (string)entry.Value),
                    vsPaths = _toolsetsPathsCache ??
                            (_toolsetsPathsCache = projectCollection.Toolsets
                                .Select(t => t.ToolsPath)
                                .Concat(Analyzer.BuildToolsUtils.GetInstalledVsPaths())
                                .ToList())
                }));
                return res;
            } catch (Exception) {
                LoggingSystemManager.Get().Log(new LogEventBuilder<ProjectEvent>(() =>
                            new ProjectEvent() { projectId = LoggingSystemUuidManager.GetUuidFor(projectPath), projectFile = projectPath }));
                LoggingSystemManager.Get().Log(new LogEventBuilder<ProjectEvaluationContextEvent>(() => new ProjectEvaluationContextEvent()
                {
                    projectId = LoggingSystemUuidManager.GetUuidFor(projectPath),
                    isSuccess = false,
                    properties = buildProps.GlobalProperties,
                    environment = Environment.GetEnvironmentVariables().Cast<DictionaryEntry>().ToDictionary(entry => (string)entry.Key, entry => (string)entry.Value),
                    vsPaths = _toolsetsPathsCache ??
                            (_toolsetsPathsCache = projectCollection.Toolsets
                                .Select(t => t.ToolsPath)
                                .Concat(Analyzer.BuildToolsUtils.GetInstalledVsPaths())
                                .ToList())
                }));
                // Rethrows after logging. Callers see InvalidVCTargetsPathException,
                // InvalidProjectFileException or whatever the reevaluation threw.
                throw;
            }
        }

        //Since the Build.Logging package is not thread-safe in terms of .binlog file writing, 
        //do not call this function in multiple threads.
        private static Project LoadProjectWithBinaryLog(ProjectCollection projectCollection, BuildProperties buildProps, string projectPath)
        {
            // _locker serializes every binary-log load across threads and collections. The logger
            // is registered for this one load, embeds imported project files, and writes to the
            // path that EVBENORLogger.GetBinaryLogPathForProject returns.
            lock(_locker)
            {
                Project project = null;

                var binLog = new BinaryLogger();
                binLog.CollectProjectImports = BinaryLogger.ProjectImportsCollectionMode.Embed;
                binLog.Parameters = EVBENORLogger.GetBinaryLogPathForProject(projectPath, false);
                projectCollection.RegisterLogger(binLog);
                try
                {
                    project = projectCollection.LoadProject(projectPath,
                                                            buildProps.GlobalProperties,
                                                            buildProps.ToolsVersion);
                    return project;
                }
                catch (Exception)
                {
                    throw;
                }
                finally
                {
                    // Runs whether or not the load threw. It asks the collection to drop the
                    // logger and shuts the logger down, which finishes writing the .binlog file.
                    projectCollection.Loggers.Remove(binLog);
                    binLog.Shutdown();
                }
            }
        }

        /// <summary>
        /// Holds file names, not full paths, of projects whose evaluation failed on the VC targets
        /// path, so same-named projects in different folders count once. Writes happen under a lock
        /// on the set itself.
        /// </summary>
        private static HashSet<string> _projectsWithFailedEvaluationBecauseVCPath = new HashSet<string>();

        /// <summary>
        /// Returns false with a null message when the set is empty. With one to five entries the
        /// verbose resource names them all ("a.vcxproj, b.vcxproj"). With six or more, only the
        /// count is formatted.
        /// </summary>
        internal static bool TryGetVCPathExceptionMessage(out string message)
        {
            message = null;

            if (_projectsWithFailedEvaluationBecauseVCPath.Count != 0)
            {
                const int ExamplesToTake = 5;
                if (_projectsWithFailedEvaluationBecauseVCPath.Count <= ExamplesToTake)
                {
                    var projectExamples = String.Join(", ", _projectsWithFailedEvaluationBecauseVCPath.Take(ExamplesToTake));
                    message = string.Format(AnalyzerResources.FailedEvaluationFromVCPathMessageVerbose, 
                        _projectsWithFailedEvaluationBecauseVCPath.Count, projectExamples);
                }
                else
                {
                    message = string.Format(AnalyzerResources.FailedEvaluationFromVCPathMessage, _projectsWithFailedEvaluationBecauseVCPath.Count);
                }

                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Turns a load failure into InvalidVCTargetsPathException when several conditions all
        /// hold. VisualStudioVersion must be empty, a load exception must exist, and its message
        /// must match the "imported project was not found" pattern (anchored, case-insensitive).
        /// Finally, either BuildToolsUtils.InvalidVCTargetsPathInit or the caller's flag must be
        /// set; the non-short-circuit | binds tighter than &amp;&amp;.
        /// </summary>
        private static void ThrowIfInvalidProjFileWithInvalidVCPath(
            InvalidProjectFileException projectLoadException, 
            string vsVersionVar, 
            string projectPath, 
            bool invalidVCTargetsPathReinit)
        {
            if (String.IsNullOrEmpty(vsVersionVar)
                && projectLoadException is not null
                && Regex.IsMatch(projectLoadException.Message,
                    "^The imported project \"[^\"]*\" was not found\\. Confirm that the expression in the Import declaration \"[^\"]*\" is correct, and that the file exists on disk\\. [^\"]*$", RegexOptions.IgnoreCase)
                && Analyzer.BuildToolsUtils.InvalidVCTargetsPathInit | invalidVCTargetsPathReinit)
            {
                lock (_projectsWithFailedEvaluationBecauseVCPath)
                {
                    _projectsWithFailedEvaluationBecauseVCPath.Add(Path.GetFileName(projectPath));
                }
                // The project name is recorded before the throw so TryGetVCPathExceptionMessage
                // can report it later.
                throw new InvalidVCTargetsPathException();
            }
        }

        private static void ThrowIfBuildToolsEnvNotInitialized()
        {
            // The message names InitializeBuildToolsEnvironment, the method a caller must run
            // first.
            if (!Analyzer.BuildToolsUtils.EnvironmentIsInitialized)
                throw new InvalidOperationException(string.Format(Resources.BuildToolsEnvNotInitialized,
                            nameof(Analyzer.BuildToolsUtils.InitializeBuildToolsEnvironment)));
        }

        /// <summary>
        /// Reevaluates only when Platform and Configuration are both non-empty global properties,
        /// or when there is no project yet. .NET projects always go to their helper. C++ projects
        /// go to theirs only when VisualStudioVersion is unset.
        /// </summary>
        private static Project ReevaluateProjectIfNecessary(
            ProjectCollection projectCollection,
            Project project, 
            string projectPath, 
            Dictionary<string, string> globalProps,
            string toolsVer,
            string platformToolset, 
            InvalidProjectFileException projectLoadException,
            ProjectType projType,
            string vsVersion)
        {
            bool invalidVCTargetsPathReinit = false;
            if ((globalProps.TryGetValue("Platform", out string platform)
                && !String.IsNullOrEmpty(platform)
                && globalProps.TryGetValue("Configuration", out string config)
                && !String.IsNullOrEmpty(config))
                || project is null)
            {
                var reevaluated = false;
                if (projType == ProjectType.DotNetProject)
                {
                    project = ReevaluateDotNetProjectIfNecessary(projectCollection, project, projectPath, globalProps, ref toolsVer, out reevaluated);
                }
                else if (projType == ProjectType.VcxProject && vsVersion == null)
                {
                    try
                    {
                        project = ReevaluateCppProjectIfNecessary(projectCollection, project, projectPath, globalProps,
                                                                   platformToolset, ref toolsVer, out reevaluated, out invalidVCTargetsPathReinit);
                    }
                    catch (InvalidProjectFileException vcExc)
                    {
                        // A C++ reload that fails on the VC targets path becomes
                        // InvalidVCTargetsPathException. Any other load error is rethrown
                        // unchanged.
                        ThrowIfInvalidProjFileWithInvalidVCPath(vcExc, vsVersion, projectPath, invalidVCTargetsPathReinit);
                        throw;
                    }
                }

                if (reevaluated)
                {
                    // The key is built the same way as in GetBuildProperties, so the next
                    // CreateProject for this key gets a cache hit.
                    var projKey = new ProjectParameters()
                                    {
                                        ProjectPath = projectPath,
                                        Platform = globalProps.ContainsKey("Platform") ? globalProps["Platform"] : string.Empty,
                                        Configuration = globalProps.ContainsKey("Configuration") ? globalProps["Configuration"] : string.Empty
                                    };

                    // Stores the updated tools version and the same globalProps dictionary, which
                    // may now include a VisualStudioVersion entry the C++ helper added.
                    BuildPropertiesCache.Instance[projKey] = new BuildProperties()
                                        {
                                            ToolsVersion = toolsVer,
                                            GlobalProperties = globalProps
                                        };
                }
            }

            // Still no project: first check for the VC targets path case, then throw
            // InvalidProjectFileException. When an original load error exists, the message
            // includes the file name, the tools version, the toolset and that error's text.
            if (project == null)
            {
                ThrowIfInvalidProjFileWithInvalidVCPath(projectLoadException, vsVersion, projectPath, invalidVCTargetsPathReinit);
                var message = projectLoadException == null
                        ? string.Format(Resources.ReevaluationErrorMessage,
                                                Path.GetFileName(projectPath),
                                                toolsVer,
                                                platformToolset)
                        : string.Format(Resources.ReevaluationErrorVerboseMessage,
                                                Path.GetFileName(projectPath),
                                                toolsVer,
                                                platformToolset,
                                                projectLoadException.Message);
                throw new InvalidProjectFileException(message);
            }

            return project;
        }

        /// <summary>
        /// An evaluated project's PlatformToolset overrides the toolset argument. The toolset is
        /// then mapped to a tools version, raised to an installed valid toolset where needed, and
        /// the project reloaded if that tools version differs from the previous one. The ref
        /// parameter returns the tools version used, so the caller can cache it.
        /// </summary>
        private static Project ReevaluateCppProjectIfNecessary(
                    ProjectCollection projectCollection,
                    Project project,
                    string projectPath,
                    Dictionary<string, string> globalProps,
                    string platformToolset,
                    ref string previousEvaluationToolsVersion,
                    out bool isSuccessfulReevaluation,
                    out bool isInvalidVCTargetsPath)
        {
            isSuccessfulReevaluation = false;
            isInvalidVCTargetsPath = false;
            if (project != null)
            {
                var platformTsInDoc = project.Properties.FirstOrDefault(prop => prop.Name.Equals("PlatformToolset", StringComparison.OrdinalIgnoreCase));
                if (platformTsInDoc != null)
                    platformToolset = ExpandValue(platformTsInDoc, project);
            }


            if (platformToolset != null)
            {
                var expectedVSVersion = GetVSVersionByToolsetName(platformToolset, project, projectCollection, globalProps, previousEvaluationToolsVersion);
                // An unknown toolset, or a VS version missing from VSToToolsVersionMap (such as
                // "8.0"), leaves the project untouched.
                if (!String.IsNullOrWhiteSpace(expectedVSVersion) && VSToToolsVersionMap.ContainsKey(expectedVSVersion))
                {
                    var v2010VSVersion = VsVersions[2010];
                    var v2012VSVersion = VsVersions[2012];

                    var toolsVersionForNextEval = VSToToolsVersionMap[expectedVSVersion];

                    var v2012IsPrevVersion = String.Equals(VSToToolsVersionMap[v2012VSVersion], previousEvaluationToolsVersion, StringComparison.OrdinalIgnoreCase);
                    var v2012ContainsPlatformToolset = VSAssociatedPlatformToolsets.ContainsKey(v2012VSVersion)
                        && VSAssociatedPlatformToolsets[v2012VSVersion].Contains(platformToolset);
                    // A special case for a VS2012 toolset evaluated as "4.0" with
                    // SubToolsetVersion "10.0". It forces a reload even when the tools version is
                    // unchanged, and adds VisualStudioVersion "11.0" unless one is already set.
                    var didVC100TargetsImportFail = v2012IsPrevVersion && v2012ContainsPlatformToolset
                                                    && project != null && project.SubToolsetVersion.Equals(v2010VSVersion);
                    
                    // Example: "v141" maps to "15.0". If the only valid toolsets are "Current" and
                    // "4.0", this becomes "Current", which differs from the previous "15.0", so
                    // the project is reloaded.
                    toolsVersionForNextEval = GetIncreasedToolsVersionIfNecessary(projectCollection.Toolsets, toolsVersionForNextEval);

                    if (!String.Equals(previousEvaluationToolsVersion, toolsVersionForNextEval, StringComparison.OrdinalIgnoreCase)
                        || didVC100TargetsImportFail)
                    {
                        previousEvaluationToolsVersion = toolsVersionForNextEval;
                        if (didVC100TargetsImportFail && !globalProps.ContainsKey("VisualStudioVersion"))
                        {
                            globalProps.Add("VisualStudioVersion", v2012VSVersion);
                        }

                        // GetOrAdd hands concurrent callers on the same collection one shared lock
                        // object. The new object() passed in is discarded when an entry already
                        // exists. Only the unload is guarded; the LoadProject call that follows
                        // runs outside the lock.
                        lock(_projectCollectionLockMap.GetOrAdd(projectCollection, new object()))
                        {
                            //UnloadProject(project) checks IsRegistered(this.xmlProject, out loadSettings).
                            //That's doesn't match 100% project loaded by project.reevaluate := loadProject-for-single-[platform, configuration]
                            //and then loadedProject is compared with project.xmlProject instead full project object. 
                            //It leads to InvalidOperationException about "You cannot unload the project until all loaded references are removed".
                            //In our case we just ensure that project is unloaded before the reevaluation.
                            if (projectCollection.LoadedProjects.Contains(project))
                            {
                                projectCollection.UnloadProject(project);
                            }
                        }

                        // Reloads with the possibly extended globalProps and the new tools
                        // version.
                        project = projectCollection.LoadProject(projectPath, globalProps, previousEvaluationToolsVersion);
                        isSuccessfulReevaluation = true;
                    }
                }
            }

            return project;
        }

        /// <summary>
        /// Reloads a .NET project when there is none yet, or when the MSBuild version is "Current"
        /// and MSBUILD_EXE_PATH equals the dummy path (compared with the OS-dependent rule). The
        /// version must appear among the VSToToolsVersionMap values, or the project is returned as
        /// it was.
        /// </summary>
        private static Project ReevaluateDotNetProjectIfNecessary(
                                    ProjectCollection projectCollection,
                                    Project project,
                                    string projectPath,
                                    Dictionary<string, string> globalProps,
                                    ref string toolsVer,
                                    out bool isSucessfulReevaluation)
        {
            isSucessfulReevaluation = false;
            var msBuildVer = GetMSBuildVersion(projectCollection);
            if (project == null 
                || (String.Equals(msBuildVer, "Current", StringComparison.OrdinalIgnoreCase)
                    && String.Equals(Environment.GetEnvironmentVariable("MSBUILD_EXE_PATH"), SpecificCompilation.EnvironmentUtilsSpecific.DummyMSBuildPath, EnvironmentUtils.OSDependentPathComparisonOption))
                )
            {
                //There is no formal way to find all the available toolset versions during runtime (MSBuildLocator version prior to 1.5.6 was able to do that),
                //so this logic is based on VSToToolsVersionMap values contains toolsVersion attribute from the project evaluated by project collection.
                if (VSToToolsVersionMap.Values.Contains(msBuildVer))
                {
                    // Example: VisualStudioVersion "17.0" gives "Current", a map value, so the
                    // project loads with "Current". A version such as "9.0" is not a value, so a
                    // null project stays null and the caller throws.
                    toolsVer = msBuildVer;
                    project = projectCollection.LoadProject(projectPath, globalProps, toolsVer);
                    isSucessfulReevaluation = true;
                }
            }
            return project;
        }

        /// <summary>
        /// Without a collection, returns ToolLocationHelper.CurrentToolsVersion. With one,
        /// VisualStudioVersion "16.0", "17.0" or "18.0" becomes "Current", and any other non-empty
        /// value passes through, so "15.0" stays "15.0".
        /// </summary>
        private static string GetMSBuildVersion(ProjectCollection projectCollection = null)
        {
            string result = String.Empty;
            if (projectCollection == null)
            {
                result = ToolLocationHelper.CurrentToolsVersion;
            }
            else
            {
                string vsVersionVar = Environment.GetEnvironmentVariable("VisualStudioVersion");
                if (!String.IsNullOrEmpty(vsVersionVar))
                {
                    result = (vsVersionVar == "16.0"
                        || vsVersionVar == "17.0"
                        || vsVersionVar == "18.0")
                        ? "Current"
                        : vsVersionVar;
                }
                else
                {
                    // With no VisualStudioVersion set, uses the highest-priority valid toolset. If
                    // none passes IsCorrectToolset, it falls back to CurrentToolsVersion.
                    result = GetOrderedByPriorityToolsets(projectCollection.Toolsets)
                        .Select(tuple => tuple.Item2)
                        .FirstOrDefault()?.ToolsVersion ?? ToolLocationHelper.CurrentToolsVersion;
                }
            }
            return result;
        }

        /// <summary>
        /// Keeps the requested tools version if a valid toolset has the same priority. Otherwise it
        /// picks the lowest valid toolset above it, since LastOrDefault on a descending list yields
        /// the smallest higher one.
        /// </summary>
        private static string GetIncreasedToolsVersionIfNecessary(ICollection<Toolset> availableToolsets, string toolsVersionForNextEvaluation)
        {
            var tvForNextEvalPriority = new ToolsetPriority(toolsVersionForNextEvaluation);
            var orderedByPriorityToolsets = GetOrderedByPriorityToolsets(availableToolsets);
            if (orderedByPriorityToolsets.Any(ts => ts.Item1 == tvForNextEvalPriority))
            {
                return toolsVersionForNextEvaluation;
            }

            // Example: requested "14.0" with valid toolsets Current, 15.0 and 4.0 gives "15.0".
            // Requested "Current" with only "15.0" valid has nothing higher, so "Current" is
            // returned. The lazy list is enumerated twice here, repeating the file checks.
            var minNextToolsetTuple = orderedByPriorityToolsets.LastOrDefault(tuple => tuple.Item1 > tvForNextEvalPriority);
            //We can do it because orderedByPriorityToolsets contains only valid Toolsets
            return minNextToolsetTuple?.Item2?.ToolsVersion ?? toolsVersionForNextEvaluation;
        }

        /// <summary>
        /// Loads the whole file and collects the text of every PlatformToolset element, whatever
        /// its condition or configuration. With no elements at all, the result is ["v100"].
        /// Otherwise duplicates (compared ordinally) and empty values are removed, which can leave
        /// nothing.
        /// </summary>
        private static IEnumerable<string> GetPlatformToolsetsFromProject(string projectPath)
        {
            var documentForToolsetSearch = new XmlDocument();
            documentForToolsetSearch.Load(projectPath);

            var toolsetList = documentForToolsetSearch
                .GetElementsByTagName("PlatformToolset")
                .Cast<XmlNode>()
                .Select(node => node.InnerText)
                .ToList();

            if (toolsetList.Count == 0)
            {
                return new List<string>() { DefaultPlatformToolsets };
            }
            else
                return toolsetList.Distinct().Where(x => !String.IsNullOrEmpty(x));
        }

        /// <summary>
        /// Returns the cached entry for the path, platform and configuration when one exists.
        /// Otherwise it builds new properties without storing them; only a successful reevaluation
        /// stores an entry.
        /// </summary>
        private static BuildProperties GetBuildProperties(string projectPath, string vsVersion, IDictionary<string, string> globalProps)
        {
            var projKey = new ProjectParameters()
                            {
                                ProjectPath = projectPath,
                                Platform = globalProps.ContainsKey("Platform") ? globalProps["Platform"] : string.Empty,
                                Configuration = globalProps.ContainsKey("Configuration") ? globalProps["Configuration"] : string.Empty
                            };

            var buildProps = BuildPropertiesCache.Instance[projKey];
            if (buildProps != null)
                return buildProps;

            buildProps = new BuildProperties();
            // Without a known VisualStudioVersion, the tools version comes from the project file
            // itself. Otherwise it comes from the map, so "15.0" gives "15.0".
            if (vsVersion == null || !VSToToolsVersionMap.ContainsKey(vsVersion))
            {
                using (var projectStream = new FileStream(projectPath, FileMode.Open, FileAccess.Read))
                using (var reader = XmlReader.Create(projectStream))
                {
                    while (reader.Read())
                    {
                        // Reads the ToolsVersion attribute of the first element named exactly
                        // "Project"; an absent attribute leaves the value null. "16.0" and "17.0"
                        // are normalized to "Current".
                        if (reader.NodeType == XmlNodeType.Element && String.Equals(reader.Name, "Project"))
                        {
                            buildProps.ToolsVersion = reader.GetAttribute("ToolsVersion");
                            if (buildProps.ToolsVersion == "16.0" || buildProps.ToolsVersion == "17.0")
                                buildProps.ToolsVersion = "Current";
                            break;
                        }
                    }
                }
            }
            else
            {
                buildProps.ToolsVersion = VSToToolsVersionMap[vsVersion];
            }

            // Values are escaped with ProjectCollection.Escape, so characters MSBuild treats
            // specially, such as ';', reach the evaluation as literal text.
            buildProps.GlobalProperties = globalProps.ToDictionary(kvp => kvp.Key, kvp => ProjectCollection.Escape(kvp.Value));
            return buildProps;
        }

        /// <summary>
        /// Cache key for BuildPropertiesCache. Its equality comes from ProjectCacheComparer, not
        /// from the struct's default field comparison.
        /// </summary>
        private struct ProjectParameters
        {
            public string ProjectPath { get; set; }
            public string Platform { get; set; }
            public string Configuration { get; set; }
        }

        /// <summary>
        /// Build inputs for one cache key: the tools version to pass to LoadProject and the
        /// already-escaped global properties.
        /// </summary>
        private class BuildProperties
        {
            public string ToolsVersion { get; set; }
            public Dictionary<string, string> GlobalProperties { get; set; }
        }
    
        /// <summary>
        /// One lock object per collection, used to serialize UnloadProject calls in
        /// ReevaluateCppProjectIfNecessary.
        /// </summary>
        private static readonly ConcurrentDictionary<ProjectCollection, object> _projectCollectionLockMap = new();
        /// <summary>
        /// Process-wide singleton over a static ConcurrentDictionary. The getter returns null on a
        /// miss, and the setter overwrites any existing entry.
        /// </summary>
        private sealed class BuildPropertiesCache
        {
            private sealed class ProjectCacheComparer : IEqualityComparer<ProjectParameters>
            {
                public bool Equals(ProjectParameters x, ProjectParameters y)
                {
                    // Paths compare with the OS-dependent option. Platform and configuration
                    // ignore case, so "Debug|x64" and "debug|X64" share an entry.
                    return String.Equals(x.ProjectPath, y.ProjectPath, EnvironmentUtils.OSDependentPathComparisonOption)
                        && String.Equals(x.Platform, y.Platform, StringComparison.OrdinalIgnoreCase)
                        && String.Equals(x.Configuration, y.Configuration, StringComparison.OrdinalIgnoreCase);
                }

                public int GetHashCode(ProjectParameters obj)
                {
                    // Hashes with the same comparers as Equals, treating nulls as empty strings,
                    // so keys that Equals treats as equal hash alike.
                    return EnvironmentUtils.OSDependentPathComparer.GetHashCode(obj.ProjectPath ?? string.Empty)
                            ^ StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Platform ?? string.Empty)
                            ^ StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Configuration ?? string.Empty);
                }
            }

            private static readonly BuildPropertiesCache _instance = new ();
            public static BuildPropertiesCache Instance => _instance;
            private static readonly ConcurrentDictionary<ProjectParameters, BuildProperties> _cache = new(new ProjectCacheComparer());

            public BuildProperties this[ProjectParameters projectParams]
            {
                get
                {
                    return _cache.TryGetValue(projectParams, out var buildProps) ? buildProps : null;
                }

                set
                {
                    _cache[projectParams] = value;
                }
            }

            private BuildPropertiesCache()
            {
            }
        }

        /// <summary>
        /// Integer keys are the numbers accepted from solution headers. The string values serve as
        /// keys for VSAssociatedPlatformToolsets and VSToToolsVersionMap. For example, 2012 gives
        /// "11.0" and 15 gives "15.0".
        /// </summary>
        internal static Dictionary<int, string> VsVersions = new Dictionary<int, string>
                                    {
                                        { 2005, "8.0" },
                                        { 2008, "9.0" },
                                        { 2010, "10.0" },
                                        { 2012, "11.0" },
                                        { 2013, "12.0" },
                                        { 14, "14.0" },
                                        { 15, "15.0" },
                                        { 16, "16.0" },
                                        { 17, "17.0" },
                                        { 18, "18.0" }
                                    };

        /// <summary>
        /// Maps each VS version string to the toolset names it owns. The sets use the default
        /// case-sensitive comparer, unlike the case-insensitive scan in IsToolsetNameSupported.
        /// </summary>
        internal static readonly Dictionary<string, HashSet<string>> VSAssociatedPlatformToolsets =
                                new Dictionary<string, HashSet<string>>()
                                {
                                    { VsVersions[2010], new HashSet<string>() { "v100", "Windows7.1SDK" } },
                                    {
                                        VsVersions[2012],
                                        new HashSet<string>()
                                        {
                                            "v110",
                                            "v110_xp",
                                            "v110_wp80",
                                            "WindowsApplicationForDrivers8.0",
                                            "WindowsKernelModeDriver8.0",
                                            "WindowsUserModeDriver8.0"
                                        }
                                    },
                                    {
                                        VsVersions[2013],
                                        new HashSet<string>()
                                        {
                                            "v120",
                                            "v120_xp",
                                            "v120_wp80",
                                            "v120_wp81",
                                            "WindowsApplicationForDrivers8.1",
                                            "WindowsKernelModeDriver8.1",
                                            "WindowsUserModeDriver8.1"
                                        }
                                    },
                                    {
                                        VsVersions[14],
                                        new HashSet<string>() { "v140", "v140_xp", "v140_clang_c2" }
                                    },
                                    {
                                        VsVersions[15],
                                        new HashSet<string>() { "v141", "v141_xp", "v141_clang_c2" }
                                    },
                                    {
                                        VsVersions[16],
                                        new HashSet<string>() { "v142" }
                                    },
                                    {
                                        VsVersions[17],
                                        new HashSet<string>() { "v143" }
                                    },
                                    {
                                        VsVersions[18],
                                        new HashSet<string>() { "v145" }
                                    }
                                };

        /// <summary>
        /// Case-insensitive set. Its names have no fixed VS version, so
        /// GetVSVersionFromVcTargetsPath resolves them through the VCTargetsPath folders on disk.
        /// </summary>
        internal static readonly HashSet<string> DerivedDriverToolsets = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                                                                        {
                                                                            "WindowsApplicationForDrivers10.0",
                                                                            "WindowsKernelModeDriver10.0",
                                                                            "WindowsUserModeDriver10.0"
                                                                        };

        /// <summary>
        /// Prefixes matched case-insensitively by IsToolsetNameSupported, so any versioned name
        /// starting with a mask is accepted.
        /// </summary>
        internal static string[] SupportedToolSets_Masks = new string[] { "Intel C++ Compiler" };

        /// <summary>
        /// Several VS versions share a tools version: "10.0" and "11.0" both give "4.0", and "16.0"
        /// to "18.0" give "Current". "8.0" and "9.0" have no entry, so C++ reevaluation does
        /// nothing for them.
        /// </summary>
        internal static readonly Dictionary<string, string> VSToToolsVersionMap = new ()
                                    {
                                        { VsVersions[2010], "4.0" },
                                        { VsVersions[2012], "4.0" },
                                        { VsVersions[2013], "12.0" },
                                        { VsVersions[14], "14.0" },
                                        { VsVersions[15], "15.0" },
                                        { VsVersions[16], "Current" },
                                        { VsVersions[17], "Current" },
                                        { VsVersions[18], "Current" }
                                    };

        /// <summary>
        /// Compared case-insensitively against the expanded ConfigurationType in
        /// IsConfigurationTypeSupported.
        /// </summary>
        internal static string[] UnsupportedConfiguartionTypes = { "makefile", "utility" };
        /// <summary>
        /// Serializes LoadProjectWithBinaryLog across all threads and collections.
        /// </summary>
        private static object _locker = new Object();

        //Since the Build.Logging package is not thread-safe in terms of .binlog file writing,
        //in future these projects may be kept somewhere else to reevaluate them later.
        private static ConcurrentBag<Project> _projects = new();

        /// <summary>
        /// Filled on the first logged evaluation event and reused for every later one, even when
        /// later events come from a different collection.
        /// </summary>
        private static List<string> _toolsetsPathsCache = null;
    }
}
