/*
 * A project box that also holds analysis configuration, a count of tasks for analysis, and a task
 * sequence from which tasks can be removed.
 */
using System.Collections.Generic;

namespace BelraVex.ObmeRix;

public interface IProjectBoxWithTasks : IProjectBox, BelraVex.ObmeRix.CommonTypes.IAnalysisConfigurationContainable
{
    int TasksForAnalysisCount { get; }
    IEnumerable<IAnalysisTask> Tasks { get; }
    void RemoveTask(IAnalysisTask task);
}
