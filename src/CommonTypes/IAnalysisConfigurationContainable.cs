namespace BelraVex.ObmeRix.CommonTypes;

/// <summary>
/// Anything that carries the configuration (host, target, build configuration) it was analysed in.
/// </summary>
public interface IAnalysisConfigurationContainable
{
    AnalysisConfiguration AnalysisConfiguration { get; set; }
}
