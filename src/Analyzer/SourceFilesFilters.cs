/*
 * Holds path masks for the source files to analyze and a set of tlog directories. They are read
 * from XML, or from a plain list with one path per line, and used to prune analysis tasks to those
 * whose files match a mask. Filter runs fixed steps. PrepareBeforeFiltration normalizes the masks
 * and directories, then tasks from all projects are matched in parallel and removed when nothing
 * matches. After that, a file already claimed by an earlier task's mask is removed from later
 * ones, and tasks left without matched files are dropped. The matched files per mask are recorded
 * in each task's Filters dictionary, which the later steps mutate.
 */
using System;
using System.Linq;
using System.Xml.Serialization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using BelraVex.ObmeRix.CommonTypes;
using BelraVex.ObmeRix.CommonTypes.SpecificCompilation;
using System.IO;
using System.Collections.Generic;

namespace BelraVex.ObmeRix.Analyzer
{
    [Serializable]
    public class SourceFilesFilters
    {
        /// <summary>
        /// Collapses runs of two or more backslashes, or of any forward slashes, into one
        /// replacement string, e.g. "a//b\\\\c.cs" becomes "a\b\c.cs" on Windows; single
        /// backslashes are left alone.
        /// </summary>
        private static readonly Regex _pathNormalizerRegex = new Regex(
            @"(\\{2,}|/+)",
            RegexOptions.Compiled | RegexOptions.CultureInvariant | (EnvironmentUtils.IsWindows ? RegexOptions.IgnoreCase : RegexOptions.None)
        );

        private const string ClReadTlogsMask = @"*CL.*read*.*";
        private const string ClWriteTlogsMask = @"*CL.*write*.*";

        public string SourcesRoot { get; set; }

        /// <summary>
        /// True only after a successful XML load; the plain-list fallback sets false, and Copy
        /// carries the value over.
        /// </summary>
        [XmlIgnore] public bool XmlFormatted { get; private set; }

        /// <summary>
        /// Duplicates are judged by EnvironmentUtils.OSDependentPathComparer, and every rebuild of
        /// the set reuses that comparer.
        /// </summary>
        [XmlArrayItem("Path")]
        public HashSet<string> SourceFiles { get; set; } = new HashSet<string>(EnvironmentUtils.OSDependentPathComparer);

        [XmlArrayItem("Dir")]
        public HashSet<string> TlogDirs { get; set; } = new HashSet<string>(EnvironmentUtils.OSDependentPathComparer);

        /// <summary>
        /// XmlSerializer needs this parameterless constructor to create instances during
        /// deserialization.
        /// </summary>
        public SourceFilesFilters()
        {
        }

        internal SourceFilesFilters(IEnumerable<string> sourceFiles)
            : this(sourceFiles, tlogDirs: null)
        {

        }

        /// <summary>
        /// Null sequences become empty sets, and both sets are rebuilt, so the new instance never
        /// shares set objects with its source.
        /// </summary>
        private SourceFilesFilters(IEnumerable<string> sourceFiles, IEnumerable<string> tlogDirs)
            : this()
        {
            SourceFiles = new HashSet<string>(sourceFiles ?? Enumerable.Empty<string>(), EnvironmentUtils.OSDependentPathComparer);
            TlogDirs = new HashSet<string>(tlogDirs ?? Enumerable.Empty<string>(), EnvironmentUtils.OSDependentPathComparer);
        }

        /// <summary>
        /// Gives independent sets with the same paths, plus the same root and format flag.
        /// </summary>
        internal SourceFilesFilters Copy()
            => new SourceFilesFilters(SourceFiles, TlogDirs) { SourcesRoot = SourcesRoot, XmlFormatted = XmlFormatted };

        /// <summary>
        /// Equal non-blank paths match directly. Otherwise the part after the root must end the
        /// other path. For example, "C:\src\a\b.cs" with root "C:\src" leaves "\a\b.cs", which
        /// "D:\x\a\b.cs" ends with, so the result is true.
        /// </summary>
        private static bool RootedPathSegmentsAreEqual(string pathToApplyRoot, string pathToCheckForRootedSegment, string sourceRoot)
        {
            if (string.IsNullOrWhiteSpace(pathToApplyRoot) || string.IsNullOrWhiteSpace(pathToCheckForRootedSegment))
            {
                return false;
            }

            if (string.Equals(pathToApplyRoot, pathToCheckForRootedSegment, EnvironmentUtils.OSDependentPathComparisonOption))
            {
                return true;
            }

            if (string.IsNullOrWhiteSpace(sourceRoot))
            {
                return false;
            }

            return pathToApplyRoot.StartsWith(sourceRoot, EnvironmentUtils.OSDependentPathComparisonOption)
                   && pathToCheckForRootedSegment.EndsWith(pathToApplyRoot.Substring(sourceRoot.Length), EnvironmentUtils.OSDependentPathComparisonOption);
        }

        private void PrepareBeforeFiltration()
        {
            // Converting to relative rooted path
            if (string.IsNullOrWhiteSpace(SourcesRoot) || !Path.IsPathRooted(SourcesRoot) || SourcesRoot.StartsWith(Path.DirectorySeparatorChar.ToString()))
            {
                // A root is kept only when it is rooted without a leading separator, e.g.
                // "C:\src"; "\src" and "src" are discarded.
                SourcesRoot = null;
            }

            // Directory.GetCurrentDirectory will call Path::GetFullPath under the hood
            var procCurDir = Directory.GetCurrentDirectory();

            // Normalization starts at index 2 for paths beginning with "\\", so a UNC prefix
            // survives. Each directory is then expanded against the process's current directory,
            // and blank results are dropped.
            TlogDirs = new HashSet<string>(
                TlogDirs
                .Select(tlogDir => PathUtils.ExpandRelativePath(
                    _pathNormalizerRegex.Replace(tlogDir, "\\", count: int.MaxValue, startat: tlogDir.StartsWith(@"\\") ? 2 : 0),
                    procCurDir
                ))
                .Where(tlogDir => !string.IsNullOrWhiteSpace(tlogDir)),
                EnvironmentUtils.OSDependentPathComparer
            );

            // "*" is prepended so a mask matches anywhere in a path, and a SourcesRoot prefix is
            // cut, e.g. "C:\src\a.cs" with root "C:\src" or "C:\src\" becomes "*\a.cs".
            SourceFiles = new HashSet<string>(
                SourceFiles
                .Where(pathFilter => !string.IsNullOrWhiteSpace(pathFilter))
                .Select(pathFilter => pathFilter.StartsWith("*") ? pathFilter : "*" + pathFilter)
                .Select(pathFilter => _pathNormalizerRegex.Replace(pathFilter, Path.DirectorySeparatorChar.ToString()))
                .Select(pathFilter => SourcesRoot != null && pathFilter.StartsWith("*" + SourcesRoot, StringComparison.OrdinalIgnoreCase)
                    ? "*" + pathFilter.Substring(SourcesRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Length + 1)
                    : pathFilter),
                EnvironmentUtils.OSDependentPathComparer
            );
        }

        private IDictionary<string, IEnumerable<string>> GetDependencyTable(IEnumerable<IProjectBoxWithTasks> projects)
        {
            // Returns an empty table, so each task is matched only against its own source file.
            return new Dictionary<string, IEnumerable<string>>();
        }

        private void ApplyFiltersToTask(IAnalysisTask task, IDictionary<string, IEnumerable<string>> dependencyTable)
        {
            // With no masks every task is removed, since this runs once per task.
            if (SourceFiles.Count == 0)
            {
                task.Project.RemoveTask(task);
                return;
            }

            // Normalized so the masks, already normalized in PrepareBeforeFiltration, compare
            // against a consistent form.
            string fileToAnalyzePath = PathUtils.NormalizePath(task.SourceFilePath);
            var allExpectedFiles = new List<string> { fileToAnalyzePath };
            if (dependencyTable.ContainsKey(fileToAnalyzePath))
            {
                allExpectedFiles.AddRange(dependencyTable[fileToAnalyzePath]);
            }

            bool taskIsOk = false;
            foreach (var filterExpression in SourceFiles)
            {
                // Every mask that matches adds its own entry keyed by the mask; the task survives
                // if at least one mask matched.
                var taskHasFilter = allExpectedFiles.Where(dep => PathUtilsSpecific.FitsMask(dep, filterExpression));

                if (taskHasFilter.Any())
                {
                    task.Filters.Add(filterExpression, new HashSet<string>(taskHasFilter, EnvironmentUtils.OSDependentPathComparer));

                    taskIsOk = true;
                }
            }

            if (!taskIsOk)
            {
                task.Project.RemoveTask(task);
            }
        }

        /// <summary>
        /// The sets are flattened in task order and then in each Filters dictionary's value order,
        /// and they are the same objects held by the tasks. A path therefore stays only in the
        /// first set containing it. For example, if tasks A and B both matched "x\a.cs", B's set
        /// loses it.
        /// </summary>
        private void RemoveDuplicateMatches(IList<IAnalysisTask> tasks)
        {
            List<ISet<string>> filteredFilePathsPerFilterExpression = tasks.SelectMany(task => task.Filters.Values).ToList();
            for (int i = 0; i < filteredFilePathsPerFilterExpression.Count; ++i)
            {
                foreach (var filePathOfInterest in filteredFilePathsPerFilterExpression[i])
                {
                    for (int j = i + 1; j < filteredFilePathsPerFilterExpression.Count; ++j)
                    {
                        filteredFilePathsPerFilterExpression[j].Remove(filePathOfInterest);
                    }
                }
            }

            foreach (var task in tasks)
            {
                // ToList is taken first so entries are not removed from the dictionary while it is
                // being enumerated.
                task.Filters.Where(filter => !filter.Value.Any()).ToList().ForEach(filter => task.Filters.Remove(filter.Key));
            }
        }

        /// <summary>
        /// PrepareBeforeFiltration rewrites SourcesRoot, SourceFiles and TlogDirs in place, so the
        /// instance keeps the normalized forms after this call.
        /// </summary>
        public void Filter(IEnumerable<IProjectBoxWithTasks> projects)
        {
            PrepareBeforeFiltration();

            var dependencyTable = GetDependencyTable(projects);

            // A snapshot is taken because ApplyFiltersToTask removes tasks from projects while the
            // parallel loop runs.
            List<IAnalysisTask> allTasks = projects.SelectMany(project => project.Tasks).ToList();

            // Finding matches and filtering
            Parallel.ForEach(allTasks, task => ApplyFiltersToTask(task, dependencyTable));

            // Removing duplicates
            allTasks = projects.SelectMany(project => project.Tasks).ToList();
            // Runs only on survivors, re-read from projects after the parallel removals.
            // Afterwards, All over an empty Filters dictionary is true, so a task whose entries
            // were all dropped here is removed as well.
            RemoveDuplicateMatches(allTasks);

            // Removing tasks that have NO MATCHES
            allTasks.Where(task => task.Filters.All(filter => filter.Value.Count == 0)).ToList().ForEach(task => task.Project.RemoveTask(task));
        }

        /// <summary>
        /// FileMode.Create overwrites an existing file.
        /// </summary>
        internal void SerializeToXml(string pathToSerializedFile)
        {
            using (var writer = new FileStream(pathToSerializedFile, FileMode.Create))
            {
                XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
                // Mapping the empty prefix to the empty namespace keeps the xsi and xsd
                // declarations off the root element.
                ns.Add("", "");
                new XmlSerializer(typeof(SourceFilesFilters)).Serialize(writer, this, ns);
            }
        }

        // public for test purposes
        public static SourceFilesFilters DeserializeSourceFileFilters(string sourceFileFiltersPath)
        {
            using (var reader = new FileStream(sourceFileFiltersPath, FileMode.Open, FileAccess.Read))
            {
                try
                {
                    var serializer = new XmlSerializer(typeof(SourceFilesFilters));
                    var filters = (SourceFilesFilters)serializer.Deserialize(reader);
                    // Marks the result as XML-sourced; the fallback below leaves SourcesRoot and
                    // TlogDirs empty.
                    filters.XmlFormatted = true;

                    return filters;
                }
                catch (Exception ex) when (ex.AnyOfInnerExceptions<System.Xml.XmlException>())
                {
                    // XmlSerializer wraps parse errors in an outer exception, hence the
                    // inner-exception check. The file is then read as one path per line, and lines
                    // that are blank before or after normalization are dropped.
                    return new SourceFilesFilters(File.ReadAllLines(sourceFileFiltersPath)
                                                      .Where(s => !string.IsNullOrWhiteSpace(s))
                                                      .Select(PathUtils.NormalizePath)
                                                      .Where(s => !string.IsNullOrWhiteSpace(s)))
                    { XmlFormatted = false };
                }
            }
        }
    }
}
