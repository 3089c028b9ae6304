/*
 * Loads a Visual Studio solution, or a .slnf filter file that points at one, and exposes its
 * configurations, projects, item directories and tools version. The constructor first tries to
 * read the path as filter JSON. On success it switches to the referenced .sln and keeps the
 * filter's project paths. It then parses that solution with MSBuild's SolutionFile, reads its raw
 * lines and defers the directory scan behind a Lazy. ProjectsInOrder is built last, so for a
 * filter it keeps only projects whose normalized absolute path was listed. GetSolution wraps
 * construction and also picks a configuration matching the requested names.
 */
using System.Collections.Generic;
using Microsoft.Build.Construction;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using BelraVex.ObmeRix.CommonTypes;
using Newtonsoft.Json;
using JsonException = System.Text.Json.JsonException;
using System;

namespace BelraVex.ObmeRix.Analyzer
{
    public class SolutionFile
    {
        private Lazy<List<string>> solutionItems;
        public string PathSolutionPath { get; }
        private Microsoft.Build.Construction.SolutionFile Solution { get; }
        private List<string> SolutionBody { get; }
        public IReadOnlyList<SolutionConfigurationInSolution> SolutionConfigurations => Solution.SolutionConfigurations;
        public IList<ProjectInSolution> ProjectsInOrder { get; }
        public List<string> SolutionItems => solutionItems.Value;
        public string SolutionName { get; }
        public string SolutionFilePath { get; }
        private List<string>? _filteredProject;
        private bool _isSLNF;
        private string? _toolsVersion;

        public SolutionFile(string pathSolutionFile)
        {
            // The name comes from the path as given, so for a filter it is the .slnf's name rather
            // than the referenced solution's.
            SolutionName = Path.GetFileNameWithoutExtension(pathSolutionFile);
            _isSLNF = TryParseSLNF(pathSolutionFile, out string originalSolutionFile);
            if (_isSLNF)
            {
                pathSolutionFile = originalSolutionFile;
            }

            // Always ends with a separator, e.g. "C:\repo\a.sln" gives "C:\repo\".
            PathSolutionPath = string.Concat(
                Path.GetDirectoryName(pathSolutionFile),
                Path.DirectorySeparatorChar
            );

            Solution = Microsoft.Build.Construction.SolutionFile.Parse(pathSolutionFile);
            SolutionBody = File.ReadLines(pathSolutionFile).ToList();
            // The directory scan runs only when SolutionItems is first read; the closure sees the
            // path after any .slnf redirection.
            solutionItems = new Lazy<List<string>>(
                () => Utils.GetSolutionDirectories(pathSolutionFile));
            // Must run after TryParseSLNF, because the project filter reads _isSLNF and
            // _filteredProject.
            ProjectsInOrder = GetProjectsInSolution();
            this._toolsVersion = MSBuildUtils.GetToolsVersionFromSolution(pathSolutionFile);
        }

        public static SolutionFile GetSolution(
            string filePath,
            string targetConfiguration,
            string targetPlatform,
            out SolutionConfigurationInSolution? resultConfigurationInSolution,
            out string? toolsVersion)
        {
            resultConfigurationInSolution = null;

            var res = new SolutionFile(filePath);
            toolsVersion = res._toolsVersion;

            // A blank configuration or platform acts as a wildcard and names compare
            // case-insensitively. For example, "release" with an empty platform takes the first
            // "Release|…" entry in SolutionConfigurations order; the result is null when nothing
            // matches.
            resultConfigurationInSolution =
                res.SolutionConfigurations.FirstOrDefault(t =>
                    (string.IsNullOrWhiteSpace(targetConfiguration)
                        || string.Equals(t.ConfigurationName, targetConfiguration, StringComparison.OrdinalIgnoreCase))
                    && (string.IsNullOrWhiteSpace(targetPlatform)
                        || string.Equals(t.PlatformName, targetPlatform, StringComparison.OrdinalIgnoreCase)));

            return res;
        }

        /// <summary>
        /// Without a filter the || short-circuits and every project is kept; with one, AbsolutePath
        /// is normalized the same way as the stored filter paths before Contains.
        /// </summary>
        private IList<ProjectInSolution> GetProjectsInSolution()
            => Solution.ProjectsInOrder.Where(projectFile =>
                        !_isSLNF || _filteredProject!.Contains(PathUtils.NormalizePath(projectFile.AbsolutePath))).ToList();

        /// <summary>
        /// Returns true only when the extension is exactly ".slnf" and the filter lists at least
        /// one project; the constructor uses originalSolutionFile only on true.
        /// </summary>
        private bool TryParseSLNF(string pathSolutionFile, out string originalSolutionFile)
        {
            // Allocated on every call, so _filteredProject is non-null once the constructor has
            // run.
            _filteredProject = new List<string>();
            originalSolutionFile = pathSolutionFile;

            try
            {
                if (Path.GetExtension(pathSolutionFile) == ".slnf")
                {
                    // Accepts trailing commas and skips comments in the filter JSON.
                    System.Text.Json.JsonDocumentOptions options = new()
                    {
                        AllowTrailingCommas = true,
                        CommentHandling = System.Text.Json.JsonCommentHandling.Skip
                    };

                    System.Text.Json.JsonElement slnRoot = System.Text.Json.JsonDocument.Parse(
                        File.ReadAllText(pathSolutionFile), options).RootElement;
                    var projectsContainer = slnRoot.GetProperty("solution");

                    var jsonInnerElement = projectsContainer.GetProperty("path");
                    // "solution.path" is resolved relative to the folder holding the .slnf.
                    originalSolutionFile = PathUtils.ExpandRelativePath(jsonInnerElement.GetString(),
                        Path.GetDirectoryName(pathSolutionFile));

                    // Project entries are relative to the referenced solution's folder, not to the
                    // filter's folder.
                    string solutionDirectoryWithDirectorySeparator =
                        string.Concat(Path.GetDirectoryName(originalSolutionFile), Path.DirectorySeparatorChar);

                    jsonInnerElement = projectsContainer.GetProperty("projects");
                    foreach (var pathToProject in jsonInnerElement.EnumerateArray())
                    {
                        // Stored normalized so the Contains check in GetProjectsInSolution
                        // compares like with like.
                        _filteredProject.Add(
                            PathUtils.NormalizePath(
                                PathUtils.ExpandRelativePath(
                                    pathToProject.GetString(),
                                    solutionDirectoryWithDirectorySeparator)));
                    }

                    return _filteredProject.Count > 0;
                }
            }
            catch (JsonException ex)
            {
                // Only malformed JSON is logged and treated as "not a filter"; a missing
                // "solution", "path" or "projects" property makes GetProperty throw
                // KeyNotFoundException, which escapes the constructor.
                EVBENORLogger.LogError(ex.Message);
            }

            return false;
        }
    }
}
