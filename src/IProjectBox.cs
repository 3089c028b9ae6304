using System.Collections.Generic;

namespace BelraVex.ObmeRix;

/// <summary>
/// A project opened for analysis or evaluation: its evaluated MSBuild project, the global
/// properties it was evaluated with, and its analysis configuration.
/// </summary>
public interface IProjectBox : BelraVex.ObmeRix.CommonTypes.IAnalysisConfigurationContainable
{
    IDictionary<string, string> Properties { get; }
    string Path { get; }
    string Name { get; }
    Microsoft.Build.Evaluation.Project EvalProject { get; }
}
