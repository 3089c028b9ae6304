/*
 * Builds an ordered chain of rules configs and folds them into one merged config. Adding a config
 * never changes an aggregator; it returns a new aggregator whose sequence has the config appended.
 * Merging starts from an empty config and applies each stored config in the order it was added.
 * The command-line config is applied after all of them, and placeholders are resolved last.
 */
using System.Collections.Generic;
using System.Linq;
using static BelraVex.ObmeRix.Analyzer.Core.EVBENORRulesConfig;

namespace BelraVex.ObmeRix.Analyzer.Core
{
    public partial class EVBENORRulesConfig
    {
    public class PVSRulesConfigAggregator
    {
        /// <summary>
        /// Holds the configs in the order they were added, and that order is the merge order.
        /// </summary>
        private IEnumerable<EVBENORRulesConfig> _pvsRulesConfigs = new List<EVBENORRulesConfig>();

        internal static PVSRulesConfigAggregator CreateNew() => new PVSRulesConfigAggregator();

        /// <summary>
        /// The global config goes in first, so any config added later is merged after it.
        /// </summary>
        internal static PVSRulesConfigAggregator CreateNewWithGlobalConfig() => CreateNew().AddNewRulesConfig(GetGlobalRulesConfig());

        /// <summary>
        /// False, with no aggregator, when the target is not a solution or its items hold no
        /// config file.
        /// </summary>
        internal static bool TryCreateNewWithSolutionConfig(string targetPath, out PVSRulesConfigAggregator aggregator)
        {
            aggregator = null;
            var solutionDirectories = BelraVex.ObmeRix.Utils.GetSolutionDirectories(targetPath);
            // This check runs before anything is built, so a false result leaves the out value
            // null.
            if (!GetEvbenorConfigsFromSolutionItems(solutionDirectories).Any())
                return false;

            aggregator = CreateNew().AddSolutionPVSRulesConfigs(targetPath);
            return true;
        }

        internal EVBENORRulesConfig GetAllRulesConfigs()
        {
            var config = EVBENORRulesConfig.Empty;
            foreach (var pvsRulesConfig in _pvsRulesConfigs)
                config = EVBENORRulesConfig.MergeConfig(config, pvsRulesConfig);
            return config;
        }

        /// <summary>
        /// The command-line config goes last, so it wins over every other level; the placeholders
        /// are filled in after the merge.
        /// </summary>
        internal EVBENORRulesConfig GetAllMergedRulesConfigs(EVBENORRulesConfig configFromCliArgs = null)
        {
            return EVBENORRulesConfig.MergeConfig(GetAllRulesConfigs(), configFromCliArgs ?? EVBENORRulesConfig.Empty)
                                     .TryResolvePlaceholders();
        }

        internal PVSRulesConfigAggregator AddNewRulesConfig(EVBENORRulesConfig rulesConfig)
        {
            // The method builds a new instance instead of appending in place, so the caller's
            // aggregator keeps its own sequence. Concat is lazy, so the joined sequence is only
            // read when it is enumerated.
            var aggregator = new PVSRulesConfigAggregator();
            aggregator._pvsRulesConfigs =
                this._pvsRulesConfigs.Concat(new EVBENORRulesConfig[] { rulesConfig });
            return aggregator;
        }

        internal PVSRulesConfigAggregator AddSolutionPVSRulesConfigs(string pathSolutionFile)
        {
            var solutionDirectories = BelraVex.ObmeRix.Utils.GetSolutionDirectories(pathSolutionFile);
            return AddNewRulesConfig(
                        GetRulesConfig(GetEvbenorConfigsFromSolutionItems(solutionDirectories),
                        EVBENORConfigType.SolutionLevel));
        }
    }
    }
}
