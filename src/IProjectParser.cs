/*
 * Opens projects into project boxes by three routes. It can start from a solution with its
 * configuration and per-project file lists, from a project-to-files map without a solution, or
 * from a single project path with an optional map. Each route returns an AnalysisRunState, and the
 * resulting boxes are read back through ProjectsBoxes.
 */
using System;
using System.Collections.Generic;
using Microsoft.Build.Construction;
using BelraVex.ObmeRix.Analyzer;

namespace BelraVex.ObmeRix;

internal interface IProjectParser
{
    IReadOnlyCollection<IProjectBox> ProjectsBoxes { get; }
    AnalysisRunState OpenProjectsFromSolution(
        SolutionConfigurationInSolution solutionConfigurationInSolution,
        Dictionary<string, Tuple<ProjectInSolution, IEnumerable<string>>> projectsAndFilesToAnalyze,
        string solutionPath,
        System.Threading.Tasks.TaskFactory taskFactory
    );
    AnalysisRunState OpenProjectsWithoutSolution(
        IDictionary<string, IEnumerable<string>> projectsToFilesMap,
        System.Threading.Tasks.TaskFactory taskFactory
    );
    AnalysisRunState OpenProject(
         string filePath,
         IDictionary<string, IEnumerable<string>>? projectsToFilesMap
    );
}
