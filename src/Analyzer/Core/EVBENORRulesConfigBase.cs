/*
 * Accumulates rules configurations as an ordered sequence and folds them into one result. Adding
 * never alters the instance it is called on: each add returns a new instance whose sequence
 * extends the old one, and GetAllRulesConfigs merges the sequence starting from
 * EVBENORRulesConfig.Empty, in the order the configs were added.
 */
using BelraVex.ObmeRix.CommonTypes;
using System.Collections.Generic;
using System.Linq;

namespace BelraVex.ObmeRix.Analyzer.Core;

public class EVBENORRulesConfigBase
{
    private IEnumerable<EVBENORRulesConfig> _evbenorRulesConfigs = new List<EVBENORRulesConfig>();
    
    internal EVBENORRulesConfig GetAllRulesConfigs()
    {
        var finalRulesConfigs = EVBENORRulesConfig.Empty;

        foreach (var config in _evbenorRulesConfigs)
        {
            finalRulesConfigs = EVBENORRulesConfig.MergeConfig(finalRulesConfigs, config);
        }

        return finalRulesConfigs;
    }

    internal EVBENORRulesConfigBase AddNewRulesConfig(EVBENORRulesConfig rulesConfig)
    {
        var newEVBENORRulesConfig = new EVBENORRulesConfigBase();
        // Concat is lazy, so the new sequence chains onto this one's rather than copying it; this
        // instance never sees the added config.
        newEVBENORRulesConfig._evbenorRulesConfigs = _evbenorRulesConfigs.Concat(new[] { rulesConfig });
        
        return newEVBENORRulesConfig;
    }

    internal EVBENORRulesConfigBase AddSolutionEVBENORRulesConfigs(string pathSolutionFile)
    {
        var solutionDirectories = BelraVex.ObmeRix.Utils.GetSolutionDirectories(pathSolutionFile);

        var solutionEVBENORRulesConfigs = EVBENORRulesConfig
            .GetEvbenorConfigsFromSolutionItems(solutionDirectories);
        
        return AddNewRulesConfig(EVBENORRulesConfig
            .GetRulesConfig(solutionEVBENORRulesConfigs, EVBENORRulesConfig.EVBENORConfigType.SolutionLevel));
    }
}
