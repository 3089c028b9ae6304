using System.Collections.Generic;
using System.Linq;
using static BelraVex.ObmeRix.Analyzer.Core.EVBENORRulesConfig;

namespace BelraVex.ObmeRix.Analyzer.Core
{
    /// <summary>
    /// Immutable builder: each Add call returns a new aggregator holding the earlier sources plus
    /// one more, leaving this instance unchanged.
    /// </summary>
    public class PVSRulesConfigAggregator
    {
        private IEnumerable<EVBENORRulesConfig> _pvsRulesConfigs = new List<EVBENORRulesConfig>();

        /// <summary>
        /// Folds sources in the order added, starting from Empty; with no sources the result is
        /// Empty.
        /// </summary>
        internal EVBENORRulesConfig GetAllRulesConfigs()
        {
            var config = EVBENORRulesConfig.Empty;
            foreach (var pvsRulesConfig in _pvsRulesConfigs)
                config = EVBENORRulesConfig.MergeConfig(config, pvsRulesConfig);
            return config;
        }

        internal PVSRulesConfigAggregator AddNewRulesConfig(EVBENORRulesConfig rulesConfig)
        {
            var aggregator = new PVSRulesConfigAggregator();
            // Concat is lazy, so the chain is walked again on every GetAllRulesConfigs call.
            aggregator._pvsRulesConfigs =
                this._pvsRulesConfigs.Concat(new EVBENORRulesConfig[] { rulesConfig });
            return aggregator;
        }

        internal PVSRulesConfigAggregator AddSolutionPVSRulesConfigs(string pathSolutionFile)
        {
            var solutionDirectories = BelraVex.ObmeRix.Utils.GetSolutionDirectories(pathSolutionFile);
            return AddNewRulesConfig(
                        GetRulesConfig(GetPvsConfigsFromSolutionItems(solutionDirectories),
                        EVBENORConfigType.SolutionLevel));
        }
    }
}
