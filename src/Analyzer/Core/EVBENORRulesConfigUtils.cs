using System.Linq;

namespace BelraVex.ObmeRix.Analyzer.Core
{
    /// <summary>
    /// Reads the switches that hold for a whole run from the rules configs of the target: the
    /// global configs, those of the solution, then the command-line one.
    /// </summary>
    public static class EVBENORRulesConfigUtils
    {
        public static EVBENORRulesConfig GetPvsConfig(string targetPath, EVBENORRulesConfig configFromCliArgs = null)
        {
            var aggregator = EVBENORRulesConfig.PVSRulesConfigAggregator.CreateNewWithGlobalConfig();
            if (EVBENORRulesConfig.PVSRulesConfigAggregator.TryCreateNewWithSolutionConfig(targetPath, out var solutionAggregator))
                aggregator = aggregator.AddNewRulesConfig(solutionAggregator.GetAllMergedRulesConfigs());

            return aggregator.GetAllMergedRulesConfigs(configFromCliArgs);
        }

        public static bool GetUseSolutionDirAsSourceTreeRoot(string targetPath, EVBENORRulesConfig configFromCliArgs)
            => GetPvsConfig(targetPath, configFromCliArgs).GetItems<SolutionDirAsSourceTreeRootItem>().Any(item => item.SolutionDirAsSourceTreeRoot);

        public static bool GetUseSolutionDirAsDepCacheSourceTreeRoot(string targetPath, EVBENORRulesConfig configFromCliArgs)
            => GetPvsConfig(targetPath, configFromCliArgs).GetItems<SolutionDirAsDepCacheSourceTreeRootItem>().Any(item => item.SolutionDirAsDepCacheSourceTreeRoot);

        /// <summary>
        /// The mode of the last //V_DEPENDENCY_CACHE_TRACKING_MODE line, or NotDefined.
        /// </summary>
        public static DependencyCacheTrackingMode GetModifiedFilesAnalysisMode(string targetPath, EVBENORRulesConfig configFromCliArgs)
            => GetPvsConfig(targetPath, configFromCliArgs).GetItems<CacheStateKeepModeItem>().LastOrDefault()?.CacheStateKeepMode
               ?? DependencyCacheTrackingMode.NotDefined;

        /// <summary>
        /// //ENFORCE_SUPPRESS_FILE_SYNC in a config wins over //DISABLE_SUPPRESS_FILE_SYNC. The
        /// settings file has no such switch, so settings does not change the result.
        /// </summary>
        public static bool GetDisableSynchronizeSuppressFiles(string targetPath, ApplicationSettings settings, EVBENORRulesConfig configFromCliArgs)
        {
            var config = GetPvsConfig(targetPath, configFromCliArgs);
            if (config.GetItems<EnforceSuppressFileSyncItem>().Any(item => item.EnforceSuppressFileSync))
                return false;
            return config.GetItems<DisableSuppressFileSyncItem>().Any(item => item.DisableSuppressFileSync);
        }

        public static bool GetDisableSuppressFileSorting(string targetPath, EVBENORRulesConfig configFromCliArgs)
            => GetPvsConfig(targetPath, configFromCliArgs).GetItems<DisableSuppressFileSortingItem>().Any(item => item.DisableSuppressFileSorting);

        /// <summary>
        /// "//V_IGNORE_GLOBAL_SETTINGS ON" in the last such line replaces the loaded settings with
        /// the defaults; the switcher keeps the loaded ones.
        /// </summary>
        public static void ChangeSettings(string targetPath, ref ApplicationSettings settings, ref SettingsSwitcher settingsSwitcher)
        {
            var ignoreItem = GetPvsConfig(targetPath).GetItems<IgnoreApplicationSettingsItem>().LastOrDefault();
            if (ignoreItem?.IgnoreState != true)
                return;

            settingsSwitcher = new SettingsSwitcher(settings);
            settings = new ApplicationSettings();
        }
    }
}
