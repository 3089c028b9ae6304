using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using BelraVex.ObmeRix.CommonTypes;
using Microsoft.Build.Construction;
using Microsoft.Build.Evaluation;
using Newtonsoft.Json;

namespace BelraVex.ObmeRix.Analyzer;

/// <summary>
/// Incremental analysis: a scan records, per project of the target, the source files changed since
/// the previous scan; an analysis run then gets only those files. The records live in the temporary
/// folder, one per target, configuration and platform: the time of the last scan and the list of
/// files still waiting for analysis.
/// </summary>
public static class IncrementalAnalysisManager
{
    public static event EventHandler<IncrementalAnalysisProjectProcessingErrorEventArgs> ErrorOnProjectProcessing;

    private static readonly List<string> _usedModifiedFilesLists = new List<string>();

    /// <summary>
    /// The folder of the incremental analysis records; a test or a run may point it elsewhere.
    /// </summary>
    public static string StateDirectory { get; set; } =
        Path.Combine(Path.GetTempPath(), EnvironmentUtils.GetAppName(), "IncrementalAnalysis");

    private class ScanState
    {
        public DateTime LastScanUtc { get; set; }
    }

    /// <summary>
    /// Maps each project of the target to its files that wait for analysis. Without incremental
    /// analysis the map is empty. errorCode is an AnalysisRunState value: GeneralException when a
    /// project could not be processed (ErrorOnProjectProcessing tells which), Success otherwise.
    /// </summary>
    public static IDictionary<string, IEnumerable<string>> GetModifiedFiles(
        string target,
        string platform,
        string configuration,
        Dictionary<string, string> globalProperties,
        IncrementalAnalysisMode mode,
        out int errorCode)
    {
        errorCode = (int)AnalysisRunState.Success;
        var result = new Dictionary<string, IEnumerable<string>>(EnvironmentUtils.OSDependentPathComparer);
        if (mode == IncrementalAnalysisMode.NoIncrementalAnalysis || string.IsNullOrWhiteSpace(target))
            return result;

        string recordName = GetRecordName(target, platform, configuration);
        string statePath = Path.Combine(StateDirectory, recordName + ".state.json");
        string listPath = Path.Combine(StateDirectory, recordName + ".modified.json");

        Dictionary<string, HashSet<string>> waiting = ReadModifiedFilesList(listPath);

        if (mode != IncrementalAnalysisMode.Analyze)
        {
            DateTime scanStart = DateTime.UtcNow;
            DateTime? lastScan = File.Exists(statePath)
                ? JsonConvert.DeserializeObject<ScanState>(File.ReadAllText(statePath))?.LastScanUtc
                : null;

            // A plain scan starts a new list; the other scanning modes keep what still waits.
            if (mode == IncrementalAnalysisMode.Scan)
                waiting.Clear();

            foreach (var (projectPath, sourceFiles) in GetProjectsSourceFiles(target, platform, configuration, globalProperties, ref errorCode))
            {
                var changed = sourceFiles.Where(file => lastScan == null || File.GetLastWriteTimeUtc(file) > lastScan.Value);
                if (!waiting.TryGetValue(projectPath, out HashSet<string> files))
                    waiting[projectPath] = files = new HashSet<string>(EnvironmentUtils.OSDependentPathComparer);
                files.UnionWith(changed);
            }

            Directory.CreateDirectory(StateDirectory);
            File.WriteAllText(statePath, JsonConvert.SerializeObject(new ScanState { LastScanUtc = scanStart }));
            File.WriteAllText(listPath, JsonConvert.SerializeObject(waiting, Formatting.Indented));
        }

        if (mode is IncrementalAnalysisMode.Analyze or IncrementalAnalysisMode.ScanAndAnalyze or IncrementalAnalysisMode.Plugin)
        {
            lock (_usedModifiedFilesLists)
                _usedModifiedFilesLists.Add(listPath);

            foreach (var (projectPath, files) in waiting)
            {
                var existing = files.Where(File.Exists).ToList();
                if (existing.Count > 0)
                    result[projectPath] = existing;
            }
        }

        return result;
    }

    /// <summary>
    /// Deletes the lists of modified files that this run analysed; the time of the last scan stays.
    /// </summary>
    public static void DeleteTemporaryFiles()
    {
        lock (_usedModifiedFilesLists)
        {
            foreach (string listPath in _usedModifiedFilesLists.Where(File.Exists))
                File.Delete(listPath);
            _usedModifiedFilesLists.Clear();
        }
    }

    private static string GetRecordName(string target, string platform, string configuration)
    {
        string key = string.Join("|", Path.GetFullPath(target), configuration ?? string.Empty, platform ?? string.Empty);
        if (!EnvironmentUtils.IsUnix)
            key = key.ToLowerInvariant();
        string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key))).Substring(0, 16);
        return Path.GetFileNameWithoutExtension(target) + "_" + hash;
    }

    private static Dictionary<string, HashSet<string>> ReadModifiedFilesList(string listPath)
    {
        var waiting = new Dictionary<string, HashSet<string>>(EnvironmentUtils.OSDependentPathComparer);
        if (!File.Exists(listPath))
            return waiting;

        var stored = JsonConvert.DeserializeObject<Dictionary<string, List<string>>>(File.ReadAllText(listPath));
        foreach (var (projectPath, files) in stored ?? new Dictionary<string, List<string>>())
            waiting[projectPath] = new HashSet<string>(files, EnvironmentUtils.OSDependentPathComparer);
        return waiting;
    }

    /// <summary>
    /// The C# projects of the target (the solution's projects that the configuration builds, or the
    /// project itself), each with its evaluated Compile items.
    /// </summary>
    private static IEnumerable<(string, List<string>)> GetProjectsSourceFiles(
        string target, string platform, string configuration, Dictionary<string, string> globalProperties, ref int errorCode)
    {
        var projects = new List<(string Path, Dictionary<string, string> Properties)>();
        var properties = new Dictionary<string, string>(globalProperties ?? new Dictionary<string, string>());

        if (EnvironmentUtils.IsTargetPathSolution(target))
        {
            SolutionFile solution = SolutionFile.GetSolution(target, configuration, platform, out var solutionConfiguration, out _);
            if (solutionConfiguration == null)
                throw new IncrementalAnalysisManagerException(
                    string.Format("The configuration '{0}|{1}' is not found in the solution '{2}'.", configuration, platform, target));

            properties["SolutionDir"] = solution.PathSolutionPath;
            properties["SolutionName"] = solution.SolutionName;
            foreach (ProjectInSolution project in solution.ProjectsInOrder.Where(p => IsCSharpProject(p.AbsolutePath)))
            {
                var projectConfiguration = project.ProjectConfigurations
                    .FirstOrDefault(pair => pair.Key == solutionConfiguration.FullName).Value;
                if (projectConfiguration?.IncludeInBuild != true)
                    continue;

                var projectProperties = new Dictionary<string, string>(properties)
                {
                    ["Configuration"] = projectConfiguration.ConfigurationName,
                    ["Platform"] = projectConfiguration.PlatformName
                };
                projects.Add((project.AbsolutePath, projectProperties));
            }
        }
        else if (IsCSharpProject(target))
        {
            if (!string.IsNullOrWhiteSpace(configuration))
                properties["Configuration"] = configuration;
            if (!string.IsNullOrWhiteSpace(platform))
                properties["Platform"] = platform;
            projects.Add((Path.GetFullPath(target), properties));
        }
        else
        {
            throw new IncrementalAnalysisManagerException(
                string.Format("Incremental analysis cannot read the target '{0}': a solution or a .csproj project is expected.", target));
        }

        var result = new List<(string, List<string>)>();
        foreach (var (projectPath, projectProperties) in projects)
        {
            using var collection = new ProjectCollection(projectProperties);
            try
            {
                Project evalProject = collection.LoadProject(projectPath);
                result.Add((projectPath, evalProject.GetItems("Compile")
                    .Select(item => Path.GetFullPath(item.EvaluatedInclude, evalProject.DirectoryPath))
                    .Where(File.Exists)
                    .ToList()));
            }
            catch (Exception ex) when (ex is Microsoft.Build.Exceptions.InvalidProjectFileException or IOException or UnauthorizedAccessException)
            {
                errorCode = (int)AnalysisRunState.GeneralException;
                ErrorOnProjectProcessing?.Invoke(null, new IncrementalAnalysisProjectProcessingErrorEventArgs(
                    projectPath, string.Format("Incremental analysis could not process the project '{0}': {1}", projectPath, ex.Message)));
            }
        }
        return result;
    }

    private static bool IsCSharpProject(string path) =>
        string.Equals(Path.GetExtension(path), ".csproj", StringComparison.OrdinalIgnoreCase) && File.Exists(path);
}

public class IncrementalAnalysisProjectProcessingErrorEventArgs : EventArgs
{
    public string ProjectPath { get; }
    public string ErrorMessage { get; }

    public IncrementalAnalysisProjectProcessingErrorEventArgs(string projectPath, string errorMessage)
    {
        ProjectPath = projectPath;
        ErrorMessage = errorMessage;
    }
}

/// <summary>
/// Incremental analysis cannot work on the target at all (as opposed to one of its projects).
/// </summary>
public class IncrementalAnalysisManagerException : Exception
{
    public IncrementalAnalysisManagerException(string message) : base(message)
    {
    }
}
