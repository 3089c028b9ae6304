/*
 * Reads rules config files line by line into entries that hold the item, its file's priority, its
 * level and the source line, keeps them in merge order, and answers queries over them. ParseLine
 * tries each item pattern in a fixed order and the first match wins. ReadConfigFile gives every
 * item of a file the same priority. MergeConfig only concatenates entries. Queries first drop
 * global entries when a non-global ignore item exists, then either rank the candidates by priority
 * and position or take the last or all items of a kind. Placeholders and relative paths are
 * resolved on clones, so stored entries never change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using BelraVex.ObmeRix.CommonTypes;
using EvbenorReportsLibrary.AnalyzerReport.Enums;

namespace BelraVex.ObmeRix.Analyzer.Core
{
    /// <summary>
    /// The settings read from rules config files, one item a line. A config never changes once
    /// built: merging returns a new config holding the items of both, the later ones last.
    /// Where items disagree, the one with the highest //CONFIG_PRIORITY:: wins, and among equal
    /// priorities the last one, so a command-line config beats a project config, which beats a
    /// solution config, which beats a global one.
    /// </summary>
    public partial class EVBENORRulesConfig : IPlaceholdersToValuesContainer
    {
        /// <summary>
        /// In this file the level decides only which entries ActiveEntries drops (Global), when
        /// GetLastResolvedItem treats two entries as one source (PassedViaCommandLine), and the
        /// name shown. Precedence between levels comes from merge order, not from these values.
        /// </summary>
        public enum EVBENORConfigType
        {
            PassedViaCommandLine,
            SolutionLevel,
            ProjectLevel,
            Global
        }

        /// <summary>
        /// One item read, with its priority and level, and the line it came from.
        /// </summary>
        private sealed class Entry
        {
            /// <summary>
            /// The constructor always sets the item, so the null-forgiving read in Item holds.
            /// </summary>
            private readonly ProcessingResult _result;

            public ConfigItemBase Item => _result.Item!;
            public uint Priority => _result.Priority;
            public EVBENORConfigType ConfigType => _result.ConfigType;
            public RawInfo Raw { get; }

            public Entry(ConfigItemBase item, uint priority, EVBENORConfigType configType, RawInfo raw)
            {
                _result = new ProcessingResult { Item = item, Priority = priority, ConfigType = configType };
                Raw = raw;
            }

            /// <summary>
            /// Keeps priority, level and source line, so a resolved clone ranks and resolves
            /// exactly like the entry it replaces.
            /// </summary>
            public Entry WithItem(ConfigItemBase item) => new Entry(item, Priority, ConfigType, Raw);
        }

        /// <summary>
        /// Order is significant: ties in priority and the queries that take the last item of a kind
        /// both rely on it.
        /// </summary>
        private readonly IReadOnlyList<Entry> _entries;
        /// <summary>
        /// Full paths; MergeConfig drops repeats.
        /// </summary>
        private readonly IReadOnlyList<string> _configPaths;

        public IEnumerable<KeyValuePair<string, string>> PlacheholdersToValues { get; set; }

        /// <summary>
        /// The config files the items were read from, in merge order.
        /// </summary>
        public IEnumerable<string> EVBENORRulesConfigPaths => _configPaths;

        private EVBENORRulesConfig(IReadOnlyList<Entry> entries, IReadOnlyList<string> configPaths,
                                   IEnumerable<KeyValuePair<string, string>>? placeholdersToValues)
        {
            _entries = entries;
            _configPaths = configPaths;
            // Null becomes an empty sequence, so MergeConfig and TryResolvePlaceholders can call
            // Any and Concat without checks.
            PlacheholdersToValues = placeholdersToValues ?? Enumerable.Empty<KeyValuePair<string, string>>();
        }

        /// <summary>
        /// A new instance on each read.
        /// </summary>
        public static EVBENORRulesConfig Empty => new EVBENORRulesConfig(Array.Empty<Entry>(), Array.Empty<string>(), null);

        public static EVBENORRulesConfig GetEmptyRulesConfigWithProjectProperties(IEnumerable<KeyValuePair<string, string>>? placeholdersToValues)
            => new EVBENORRulesConfig(Array.Empty<Entry>(), Array.Empty<string>(), placeholdersToValues);

        /// <summary>
        /// Any value not listed, Global included, gives "global".
        /// </summary>
        public static string GetConfigTypeName(EVBENORConfigType configType) => configType switch
        {
            EVBENORConfigType.PassedViaCommandLine => "command-line",
            EVBENORConfigType.SolutionLevel => "solution-level",
            EVBENORConfigType.ProjectLevel => "project-level",
            _ => "global"
        };

        /// <summary>
        /// Reads one config file. A path that is not a file, such as a directory, gives an empty
        /// config.
        /// </summary>
        public static EVBENORRulesConfig GetRulesConfig(string path, EVBENORConfigType configType,
                                                        IEnumerable<KeyValuePair<string, string>>? placeholdersToValues = null)
            => GetRulesConfig(new[] { path }, configType, placeholdersToValues);

        /// <summary>
        /// Reads the config files in the order given, as one config of the given level.
        /// </summary>
        public static EVBENORRulesConfig GetRulesConfig(IEnumerable<string> paths, EVBENORConfigType configType,
                                                        IEnumerable<KeyValuePair<string, string>>? placeholdersToValues = null)
        {
            // Paths for which File.Exists is false are skipped without a message.
            var entries = new List<Entry>();
            var readPaths = new List<string>();
            foreach (var path in paths.Where(File.Exists))
            {
                // Making the path full lets the source line carry a usable directory for path
                // resolution. It also lets MergeConfig's Distinct catch one file named two ways,
                // as "a.cfg" and "./a.cfg" from the same working directory become the same string.
                var fullPath = Path.GetFullPath(path);
                entries.AddRange(ReadConfigFile(fullPath, configType));
                readPaths.Add(fullPath);
            }

            return new EVBENORRulesConfig(entries, readPaths, placeholdersToValues);
        }

        /// <summary>
        /// The config that the command-line switch for resolving relative paths stands for.
        /// </summary>
        public static EVBENORRulesConfig CreateResolveRelativePathsToCfgFileForCliArgument()
        {
            // Marking the entry as command-line lets GetLastResolvedItem apply it to any
            // command-line item, whatever file that item came from.
            var entry = new Entry(ResolveRelativePathsToCfgFileItem.Instance, 0, EVBENORConfigType.PassedViaCommandLine,
                                  ResolveRelativePathsToCfgFileItem.RawInfoForCliArgument);
            return new EVBENORRulesConfig(new[] { entry }, Array.Empty<string>(), null);
        }

        /// <summary>
        /// The items of first, then those of second. A placeholder set in both takes the value
        /// from second.
        /// </summary>
        public static EVBENORRulesConfig MergeConfig(EVBENORRulesConfig first, EVBENORRulesConfig second)
        {
            // Later pairs overwrite earlier ones, so first {Configuration: Debug} and second
            // {Configuration: Release} give Release. Keys use the default case-sensitive comparer.
            var placeholders = new Dictionary<string, string>();
            foreach (var pair in first.PlacheholdersToValues.Concat(second.PlacheholdersToValues))
                placeholders[pair.Key] = pair.Value;

            // Entries are not deduplicated, and because ties go to the later entry, MergeConfig(a,
            // b) and MergeConfig(b, a) can answer differently.
            return new EVBENORRulesConfig(first._entries.Concat(second._entries).ToList(),
                                          first._configPaths.Concat(second._configPaths).Distinct().ToList(),
                                          placeholders);
        }

        /// <summary>
        /// The config files among the items of a solution.
        /// </summary>
        public static IEnumerable<string> GetEvbenorConfigsFromSolutionItems(List<string> solutionItems)
        {
            // The extension is compared ignoring case; items not on disk are dropped.
            return solutionItems.Where(item => string.Equals(Path.GetExtension(item), AnalyzerResources.ExtensionObmeRixСonfig, StringComparison.OrdinalIgnoreCase)
                                               && File.Exists(item));
        }

        /// <summary>
        /// A copy whose items have their placeholders, such as {$Configuration}, replaced by the
        /// values this config holds.
        /// </summary>
        public EVBENORRulesConfig TryResolvePlaceholders()
        {
            // Returns this same instance when there is nothing to resolve.
            if (!PlacheholdersToValues.Any() || !_entries.Any(e => e.Item is IPlaceholdersResolvable))
                return this;

            var entries = _entries.Select(entry =>
            {
                if (entry.Item is not IPlaceholdersResolvable)
                    return entry;
                // The clone keeps the stored item unchanged; it resolves against this config's
                // placeholder values.
                var item = entry.Item.Clone();
                ((IPlaceholdersResolvable)item).TryResolvePlaceholders(this);
                return entry.WithItem(item);
            }).ToList();

            return new EVBENORRulesConfig(entries, _configPaths, PlacheholdersToValues);
        }

        #region Reading

        private static IEnumerable<Entry> ReadConfigFile(string path, EVBENORConfigType configType)
        {
            var items = new List<(ConfigItemBase item, RawInfo raw)>();
            // Stays 0 when the file has no priority line. With two priority lines, 5 and then 2,
            // every item gets 2, the priority items included.
            uint priority = 0;
            var lines = File.ReadAllLines(path);
            for (var i = 0; i < lines.Length; i++)
            {
                // Line numbers start at 1, as the messages built from RawInfo show them.
                var raw = new RawInfo(lines[i], i + 1, path);
                var item = ParseLine(raw, configType);
                if (item == null)
                    continue;
                // One priority holds for every item of the file, wherever the line stands.
                if (item is PrirorityItem priorityItem)
                    priority = priorityItem.Prirority;
                items.Add((item, raw));
            }

            // Entries are built only after the whole file is read, so each one gets the final
            // priority.
            return items.Select(pair => new Entry(pair.item, priority, configType, pair.raw)).ToList();
        }

        /// <summary>
        /// The item a line holds, or null for a blank line, a comment, or a line that no item
        /// reads (a setting with a value it cannot take is left out the same way).
        /// </summary>
        private static ConfigItemBase? ParseLine(RawInfo raw, EVBENORConfigType configType)
        {
            var line = raw.Line;
            var trimmed = line.Trim();
            // Only lines that start with // after trimming can hold an item; blank lines and any
            // other text give null.
            if (!trimmed.StartsWith("//"))
                return null;

            Match m;
            // The patterns are matched against the untrimmed line, while the switch at the end
            // compares the trimmed one. The order of the tests matters: a line that fits two
            // patterns becomes the earlier kind.
            if ((m = Regex.Match(line, RuleActivationStateItem.RuleActivationStatePattern)).Success)
                return new RuleActivationStateItem(Code(m), IsPlus(m));

            if ((m = Regex.Match(line, RuleActivationStateByParametersItem.RuleActivationStateByParametersPattern)).Success)
            {
                var level = m.Groups[RuleActivationStateByParametersItem.LevelGroup];
                // With a level group the item is limited by level and the message is null; without
                // it, the message text limits it instead.
                return new RuleActivationStateByParametersItem(Code(m), IsPlus(m),
                    level.Success ? uint.Parse(level.Value) : null,
                    level.Success ? null : m.Groups[RuleActivationStateByParametersItem.MessageGroup].Value);
            }

            if ((m = Regex.Match(line, FilterLineItem.FilterLinePattern)).Success)
                return new FilterLineItem(Code(m), m.Groups[FilterLineItem.TextGroup].Value);

            if ((m = Regex.Match(line, RenameItem.RenamePattern)).Success)
                return new RenameItem(Code(m), m.Groups[RenameItem.OldTextGroup].Value, m.Groups[RenameItem.NewTextGroup].Value);

            if ((m = Regex.Match(line, AddTextItem.AddTextPattern)).Success)
                return new AddTextItem(Code(m), m.Groups[AddTextItem.TextGroup].Value);

            if ((m = Regex.Match(line, RedefineLevelItem.RedefineLevelPattern)).Success)
                return new RedefineLevelItem(Code(m), uint.Parse(m.Groups[RedefineLevelItem.LevelGroup].Value));

            // Values that TryParseValues rejects drop the line.
            if ((m = Regex.Match(line, ConfigRuleItem.ConfigRulePattern)).Success)
                return ConfigRuleItem.TryParseValues(m.Groups[ConfigRuleItem.ValuesGroup].Value, out var config)
                    ? new ConfigRuleItem(Code(m), config)
                    : null;

            // The language name is parsed ignoring case; a name with no matching value drops the
            // line.
            if ((m = Regex.Match(line, LanguageActivationStateItem.LanguageActivationStatePattern)).Success)
                return Enum.TryParse<AnalyzerLanguage>(m.Groups[LanguageActivationStateItem.LanguageGroup].Value, true, out var language)
                    ? new LanguageActivationStateItem(language, IsPlus(m))
                    : null;

            if ((m = Regex.Match(line, GroupActivationStateItem.GroupActivationStatePattern)).Success)
            {
                if (!Enum.TryParse<AnalyzerType>(m.Groups[GroupActivationStateItem.GroupGroup].Value, true, out var group))
                    return null;
                // With a level the line becomes the by-level group item, otherwise the plain one.
                var level = m.Groups[GroupActivationStateItem.LevelGroup];
                return level.Success
                    ? new GroupActivationStateByLevelItem(group, IsPlus(m), uint.Parse(level.Value))
                    : new GroupActivationStateItem(group, IsPlus(m));
            }

            if ((m = Regex.Match(line, ExcludePathItem.ExcludePathPattern)).Success)
                return new ExcludePathItem(m.Groups[ExcludePathItem.PathGroup].Value);

            if ((m = Regex.Match(line, ExcludeProjectItem.ExcludeProjectPattern)).Success)
                return new ExcludeProjectItem(m.Groups[ExcludeProjectItem.ProjectGroup].Value);

            if ((m = Regex.Match(line, AnalysisTimeoutItem.AnalysisTimeoutPattern)).Success)
                return new AnalysisTimeoutItem(int.Parse(m.Groups[AnalysisTimeoutItem.TimeoutGroup].Value));

            if ((m = Regex.Match(line, AnalysisThreadsItem.RegexPattern)).Success)
            {
                var value = m.Groups[AnalysisThreadsItem.ValueGroupName];
                // When the value group is absent, Parse gets null; the file and line are passed
                // for its own handling.
                return AnalysisThreadsItem.Parse(value.Success ? value.Value : null, configType, raw.FilePath, raw.LineNumber);
            }

            // Only the exact text "ON" turns the state on; any other captured text gives off.
            if ((m = Regex.Match(line, SecurityRelatedIssues.SecurityRelatedIssuesPattern)).Success)
                return new SecurityRelatedIssues(m.Groups[SecurityRelatedIssues.StateGroup].Value == "ON", configType);

            if ((m = Regex.Match(line, DiagnosticSuppressionByMemberNameItem.DiagnosticSuppressionByMemberNamePattern)).Success)
                return new DiagnosticSuppressionByMemberNameItem(m.Groups[DiagnosticSuppressionByMemberNameItem.CodeGroup].Value,
                                                                 m.Groups[DiagnosticSuppressionByMemberNameItem.CustomizationGroup].Value,
                                                                 m.Groups[DiagnosticSuppressionByMemberNameItem.MemberGroup].Value);

            // The version text is kept as written and is parsed only in
            // GetUseObmeRixInstalledVersion.
            if ((m = Regex.Match(line, EVBENORVersionItem.UseVersionPattern)).Success)
                return new EVBENORVersionItem(m.Groups[EVBENORVersionItem.groupName].Value, raw.FilePath);

            // A number that does not fit a uint drops the line, so the file's priority stays as it
            // was.
            if ((m = Regex.Match(line, PrirorityItem.PrirorityPattern)).Success)
                return uint.TryParse(m.Groups[PrirorityItem.PriorityName].Value, out var priority) ? new PrirorityItem(priority) : null;

            if ((m = Regex.Match(line, IgnoreApplicationSettingsItem.IgnoreApplicationSettingsPattern)).Success)
                return new IgnoreApplicationSettingsItem(m.Groups[IgnoreApplicationSettingsItem.IgnoreStateName].Value == "ON");

            if ((m = Regex.Match(line, CacheStateKeepModeItem.CacheStateKeepModePattern)).Success)
                return new CacheStateKeepModeItem(m.Groups[CacheStateKeepModeItem.groupName].Value);

            // Group 2 must be a JSON object of string values. Invalid JSON drops the line, and the
            // JSON literal null gives an empty dictionary.
            if ((m = Regex.Match(line, SuppressedParsingErrorsItem.SuppressedParsingErrorInfoPattern)).Success)
                return TryReadSuppressionInfo(m.Groups[2].Value, out var info)
                    ? new SuppressedParsingErrorsItem(m.Groups[1].Value, info)
                    : null;

            if ((m = Regex.Match(line, UserAnnotationsItem.UserAnnotationsPattern)).Success)
                return ReadUserAnnotationsItem(m, raw, configType);

            // These two items get the whole matched text, not a captured group.
            if ((m = Regex.Match(line, DependencyCachesRootItem.RegexPattern)).Success)
                return new DependencyCachesRootItem(m.Value);

            if ((m = Regex.Match(line, DependencyCachesSourceRootItem.RegexPattern)).Success)
                return new DependencyCachesSourceRootItem(m.Value);

            if ((m = Regex.Match(line, IncludeAliasItem.RegexPattern)).Success)
                return new IncludeAliasItem(m.Groups["source"].Value, m.Groups["includeOriginal"].Value, m.Groups["includeAlias"].Value);

            // Every such line yields the same shared instance.
            if (Regex.IsMatch(line, ResolveRelativePathsToCfgFileItem.RegexPattern))
                return ResolveRelativePathsToCfgFileItem.Instance;

            // These switches must equal the trimmed line exactly, with case counted and nothing
            // after them.
            return trimmed switch
            {
                ExecuteCustomBuildCommandsItem.ExecuteCustomBuildCommandsPattern => new ExecuteCustomBuildCommandsItem(),
                IgnoreGlobalEvbenorConfigItem.IgnoreGlobalEvbenorConfigPattern => new IgnoreGlobalEvbenorConfigItem(),
                DisableAnalysisAfterBuildItem.DisableAnalysisAfterBuildPattern => new DisableAnalysisAfterBuildItem(true),
                DisableSuppressFileSyncItem.DisableSuppressFileSyncPattern => new DisableSuppressFileSyncItem(true),
                EnforceSuppressFileSyncItem.EnforceSuppressFileSyncPattern => new EnforceSuppressFileSyncItem(true),
                SolutionDirAsSourceTreeRootItem.SolutionDirAsSourceTreeRootPattern => new SolutionDirAsSourceTreeRootItem(true),
                SolutionDirAsDepCacheSourceTreeRootItem.SolutionDirAsDepCacheSourceTreeRootPattern => new SolutionDirAsDepCacheSourceTreeRootItem(true),
                EnableFalseAlarmsWithHashItem.EnableFalseAlarmsWithHashPattern => new EnableFalseAlarmsWithHashItem(true),
                HashOnlyItem.HashOnlyPattern => new HashOnlyItem(true),
                DisableSuppressFileSortingItem.DisableSuppressFileSortingPattern => new DisableSuppressFileSortingItem(true),
                _ => null
            };
        }

        /// <summary>
        /// Every pattern that uses Code or IsPlus must name its groups as RuleActivationStateItem
        /// does.
        /// </summary>
        private static string Code(Match m) => m.Groups[RuleActivationStateItem.RuleCodeGroup].Value;

        private static bool IsPlus(Match m) => m.Groups[RuleActivationStateItem.SignGroup].Value == "+";

        private static bool TryReadSuppressionInfo(string json, out Dictionary<string, string> info)
        {
            try
            {
                info = JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? new Dictionary<string, string>();
                return true;
            }
            catch (JsonException)
            {
                // Callers read info only when the method returns true.
                info = null!;
                return false;
            }
        }

        /// <summary>
        /// Only C# annotation files are kept. A relative path is taken from the config file's
        /// directory; a file that is not there gives an item with an error message, which the
        /// project parser reports.
        /// </summary>
        private static UserAnnotationsItem? ReadUserAnnotationsItem(Match m, RawInfo raw, EVBENORConfigType configType)
        {
            // The language is compared trimmed and ignoring case; lines for other languages give
            // null and are not kept.
            if (!string.Equals(m.Groups[UserAnnotationsItem.LangGroup].Value.Trim(), "csharp", StringComparison.OrdinalIgnoreCase))
                return null;

            // Spaces are trimmed first and then quotes, so "\"my notes.json\"" becomes my
            // notes.json before resolving.
            var path = PathResolver.ResolvePath(Path.GetDirectoryName(raw.FilePath)!,
                                                m.Groups[UserAnnotationsItem.PathGroup].Value.Trim().Trim('"'));
            if (!File.Exists(path))
            {
                return new UserAnnotationsItem(path, configType,
                    $"The user annotations file '{path}' named in '{raw.FilePath}' at line {raw.LineNumber} does not exist.");
            }

            return new UserAnnotationsItem(path, configType);
        }

        #endregion

        #region Queries

        /// <summary>
        /// The entries in force: a command-line, solution or project config holding
        /// //V_IGNORE_GLOBAL_EVBENOR_CONFIG leaves out the global ones.
        /// </summary>
        private IEnumerable<Entry> ActiveEntries =>
            _entries.Any(e => e.Item is IgnoreGlobalEvbenorConfigItem && e.ConfigType != EVBENORConfigType.Global)
                ? _entries.Where(e => e.ConfigType != EVBENORConfigType.Global)
                : _entries;

        /// <summary>
        /// Returns every active item of the kind in merge order, with no ranking by priority.
        /// </summary>
        internal IEnumerable<T> GetItems<T>() where T : ConfigItemBase => ActiveEntries.Select(e => e.Item).OfType<T>();

        /// <summary>
        /// The highest priority wins; among equal priorities, the last entry.
        /// </summary>
        private static Entry? GetWinner(IEnumerable<Entry> candidates) => candidates.OrderBy(e => e.Priority).LastOrDefault();

        /// <summary>
        /// Codes that differ only in letter case match.
        /// </summary>
        private static bool IsSameCode(string code, string other) => string.Equals(code, other, StringComparison.OrdinalIgnoreCase);

        public bool TryCheckActivationStateInConfig(string errorCode, out bool isActive)
        {
            // OrderBy is stable, so equal priorities keep merge order and LastOrDefault takes the
            // latest. Entries (0, off), (5, on), (0, off) sort as 0, 0, 5, and the winner is on.
            var winner = GetWinner(ActiveEntries.Where(e => e.Item is RuleActivationStateItem && IsSameCode(e.Item.RuleCode, errorCode)));
            // With no matching entry the method returns false and isActive is false, so callers
            // must check the return value to tell "not set" from "disabled".
            isActive = winner != null && ((RuleActivationStateItem)winner.Item).IsActive;
            return winner != null;
        }

        /// <summary>
        /// Like the overload above, but an item limited to a level or a message text counts too
        /// when the warning matches it.
        /// </summary>
        public bool TryCheckActivationStateInConfig(string errorCode, string message, uint level, out bool isActive)
        {
            // Plain items always compete, while a by-parameters item competes only when Matches
            // accepts the message and level. Both kinds share one ranking, so at equal priority a
            // later plain item beats an earlier matching limited one.
            var winner = GetWinner(ActiveEntries.Where(e => IsSameCode(e.Item.RuleCode, errorCode)
                && (e.Item is RuleActivationStateItem
                    || e.Item is RuleActivationStateByParametersItem byParameters && byParameters.Matches(message, level))));
            // The fallback is reached only when there is no winner.
            isActive = winner?.Item switch
            {
                RuleActivationStateItem item => item.IsActive,
                RuleActivationStateByParametersItem item => item.IsActive,
                _ => false
            };
            return winner != null;
        }

        public bool IsAllRulesOfLanguageDisabledInConfig(AnalyzerLanguage language)
        {
            var winner = GetWinner(ActiveEntries.Where(e => e.Item is LanguageActivationStateItem item && item.Language == language));
            // False when no item names the language, so "not mentioned" reads as not disabled.
            return winner != null && !((LanguageActivationStateItem)winner.Item).IsActive;
        }

        /// <summary>
        /// One item a rule: the switches of later items for the same rule are merged over the
        /// earlier ones.
        /// </summary>
        public IEnumerable<ConfigRuleItem> GetConfRule()
        {
            // Rule codes are grouped ignoring case. Priority plays no part here; only merge order
            // does.
            var merged = new Dictionary<string, ConfigRuleItem>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in GetItems<ConfigRuleItem>())
            {
                // Passed by reference because AddItemConfigHelper takes its argument by ref.
                ConfigItemBase? other = item;
                if (!merged.TryGetValue(item.RuleCode, out var existing))
                    merged[item.RuleCode] = (ConfigRuleItem)item.Clone();
                else
                    existing.AddItemConfigHelper(ref other);
            }

            return merged.Values;
        }

        /// <summary>
        /// These return every active item of the kind in merge order; callers choose among them.
        /// </summary>
        public IEnumerable<RuleActivationStateItem> GetRulesActivationStates() => GetItems<RuleActivationStateItem>();

        public IEnumerable<GroupActivationStateItem> GetGroupActivationStates() => GetItems<GroupActivationStateItem>();

        public IEnumerable<ExcludePathItem> GetExcludePaths() => GetItems<ExcludePathItem>();

        public IEnumerable<ExcludeProjectItem> GetExcludeProjects() => GetItems<ExcludeProjectItem>();

        public IEnumerable<AnalysisTimeoutItem> GetAnalysisTimeouts() => GetItems<AnalysisTimeoutItem>();

        public IEnumerable<AnalysisThreadsItem> GetAnalysisThreads() => GetItems<AnalysisThreadsItem>();

        public IEnumerable<FilterLineItem> GetFilterLines() => GetItems<FilterLineItem>();

        public IEnumerable<RenameItem> GetRenameMessages() => GetItems<RenameItem>();

        public IEnumerable<AddTextItem> GetAddTextMessages() => GetItems<AddTextItem>();

        public IEnumerable<RedefineLevelItem> GetLevelRedefiners() => GetItems<RedefineLevelItem>();

        public IEnumerable<SecurityRelatedIssues> GetSecurityRelatedIssues() => GetItems<SecurityRelatedIssues>();

        public IEnumerable<SuppressedParsingErrorsItem> GetSuppressedCompilationErrorsItems() => GetItems<SuppressedParsingErrorsItem>();

        public IEnumerable<DiagnosticCustomizationCs> GetDiagnosticsCustomization() =>
            GetItems<DiagnosticSuppressionByMemberNameItem>().Select(item => item.Customization);

        /// <summary>
        /// The item's error message, set when the annotations file was missing, is passed on for
        /// reporting.
        /// </summary>
        public IEnumerable<AnnotationPathAndConfig> GetUserAnnotationsPathsWithConfigType() =>
            GetItems<UserAnnotationsItem>().Select(item => new AnnotationPathAndConfig(item.PathToAnnotations, item.TypeEVBENORConfig, item.ErrorMessage));

        /// <summary>
        /// Only the presence of the item counts.
        /// </summary>
        public bool GetCustomBuildCommandsFlag() => GetItems<ExecuteCustomBuildCommandsItem>().Any();

        /// <summary>
        /// True when any active item has the flag set.
        /// </summary>
        public bool IsHashOnly() => GetItems<HashOnlyItem>().Any(item => item.HashOnly);

        public bool IsEnableFalseAlarmsWithHash() => GetItems<EnableFalseAlarmsWithHashItem>().Any(item => item.EnableFalseAlarmsWithHash);

        /// <summary>
        /// The version the last //EVBENOR_VERSION:: line names, with the config file it stands in;
        /// null when there is none.
        /// </summary>
        public Version? GetUseObmeRixInstalledVersion(out string? configFilePath)
        {
            // Takes the last item in merge order, whatever its priority.
            var item = GetItems<EVBENORVersionItem>().LastOrDefault();
            configFilePath = item?.EvbenorConfigFilePath;
            // configFilePath is set even when the text does not parse: "1.2" gives a version,
            // while "abc" gives null with the path still filled in.
            return item != null && Version.TryParse(item.EVBENORVersion, out var version) ? version : null;
        }

        /// <summary>
        /// Null when no such item is active.
        /// </summary>
        public string? GetDependencyCachesRoot() =>
            (GetLastResolvedItem<DependencyCachesRootItem>() as DependencyCachesRootItem)?.DependencyCachesRoot;

        public string? GetDependencyCachesSourceRoot() =>
            (GetLastResolvedItem<DependencyCachesSourceRootItem>() as DependencyCachesSourceRootItem)?.DependencyCachesSourceRoot;

        /// <summary>
        /// A copy of the last item of a kind, its relative path resolved against its config file's
        /// directory when //V_DEPENDENCY_CACHE_RESOLVE_RELATIVE_PATHS stands in that file, or on the
        /// command line for a command-line config.
        /// </summary>
        private ConfigItemBase? GetLastResolvedItem<T>() where T : ConfigItemBase
        {
            // The last item of the kind in merge order, whatever its priority.
            var entry = ActiveEntries.LastOrDefault(e => e.Item is T);
            if (entry == null)
                return null;

            // Each call resolves a fresh clone, so repeated calls never resolve an already
            // resolved path.
            var item = entry.Item.Clone();
            // Resolution applies when the switch stands in the same config file as the item, or
            // when both the switch and the item come from the command line.
            var resolveRelativePaths = ActiveEntries.Any(e => e.Item is ResolveRelativePathsToCfgFileItem
                && (e.Raw.FilePath == entry.Raw.FilePath
                    || e.ConfigType == EVBENORConfigType.PassedViaCommandLine && entry.ConfigType == EVBENORConfigType.PassedViaCommandLine));
            // Only items that hold a path are changed; the base is the directory of the item's own
            // config file.
            if (resolveRelativePaths && item is IPathContainable pathContainable)
                pathContainable.ResolvePath(Path.GetDirectoryName(entry.Raw.FilePath)!);

            return item;
        }

        #endregion
    }
}
