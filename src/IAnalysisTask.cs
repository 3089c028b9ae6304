using System.Collections.Generic;

namespace BelraVex.ObmeRix;

/// <summary>
/// One source file of a project to analyse. Filters maps each source-file filter expression to
/// the files of the task that it matched.
/// </summary>
public interface IAnalysisTask
{
    string SourceFilePath { get; }
    IProjectBoxWithTasks Project { get; }
    IDictionary<string, ISet<string>> Filters { get; }
}
