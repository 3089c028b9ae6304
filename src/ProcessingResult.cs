/*
 * Holds one config item together with its priority and its config level.
 */
using BelraVex.ObmeRix.Analyzer.Core;
using static BelraVex.ObmeRix.Analyzer.Core.EVBENORRulesConfig;

public class ProcessingResult
{
    public ConfigItemBase? Item { get; set; }
    public uint Priority { get; set; }
    public EVBENORConfigType ConfigType { get; set; }
}
