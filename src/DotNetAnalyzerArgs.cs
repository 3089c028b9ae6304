/*
 * Wraps a Roslyn project and its MSBuild evaluation so the pair can be analyzed together. The
 * constructor evaluates the project file unless an evaluation is passed in, and rewrites
 * DefineConstants from the analyzer options. It then resolves the target framework, compiles Razor
 * files to C# documents and reads the analysis configuration. Project-level errors are merged by
 * key under a lock through a caller-supplied delegate, and AppendProjectLevelErrors later reports
 * each survivor. Task removal takes a separate lock object.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text;
using Microsoft.AspNetCore.Razor.Language;
using BelraVex.ObmeRix.CommonTypes;

namespace BelraVex.ObmeRix
{
    internal class DotNetProjectBox : IProjectBoxWithTasks
    {
        /// <summary>
        /// Maps a caller-chosen key to one error and its priority. The stored priority is whatever
        /// the update delegate returns, not necessarily the larger one.
        /// </summary>
        private Dictionary<string, (ErrorInfo, int)> _uniqueProjectLevelErrors;
        /// <summary>
        /// The constructor reassigns this after each Razor document is added and after additional
        /// documents are removed, because Roslyn projects are immutable and each change returns a
        /// new Project.
        /// </summary>
        public Microsoft.CodeAnalysis.Project Project { get; set; }
        public Microsoft.Build.Evaluation.Project EvalProject { get; }
        public IDictionary<string, string> Properties { get; }
        /// <summary>
        /// This is a deferred LINQ query, so it is re-evaluated against EvalProject.Items every
        /// time it is enumerated.
        /// </summary>
        public IEnumerable<Microsoft.Build.Evaluation.ProjectItem> CompileItems { get; }
        public List<BelraVex.ObmeRix.Analyzer.Core.BaseAnalysisUnit> Tasks { get; set; }
        /// <summary>
        /// A null Tasks list counts as zero.
        /// </summary>
        public int TasksForAnalysisCount => Tasks?.Count ?? 0;
        public bool IsProjectForAnalysis { get; private set; }
        public BelraVex.ObmeRix.Analyzer.TargetFrameworkInfo TargetFramework { get; }
        public string Name => MSBuildUtils.GetProjectName(EvalProject);
        public string Path => Project.FilePath;
        IEnumerable<IAnalysisTask> IProjectBoxWithTasks.Tasks => Tasks;
        public AnalysisConfiguration AnalysisConfiguration { get; set; }

        private object _taskRemovalLocker = new object();

        public DotNetProjectBox(
            Microsoft.CodeAnalysis.Project project,
            Microsoft.Build.Evaluation.ProjectCollection projectCollection,
            BelraVex.ObmeRix.Analyzer.Core.AnalyzerOptions analyzerOptions,
            bool isProjectForAnalysis,
            IDictionary<string, string> properties = null,
            Microsoft.Build.Evaluation.Project evalProject = null)
        {
            Project = project;

            Properties = properties ?? new Dictionary<string, string>();
            // The dictionary assigned to Properties, defaulted when null, is what gets passed on
            // to MSBuildUtils.CreateProject.
            EvalProject = evalProject ?? MSBuildUtils.CreateProject(project.FilePath, Properties, projectCollection, false);

            CompileItems = EvalProject.Items.Where(item => item.ItemType.Equals("Compile"));

            IsProjectForAnalysis = isProjectForAnalysis;

            var globalDefineConstants = MSBuildUtils.ExpandValue(EvalProject.GetPropertyValue("DefineConstants"), EvalProject);
            // The evaluated DefineConstants value is only overwritten when there is something to
            // exclude or append; otherwise it is left untouched.
            if (analyzerOptions.DefinesToAppend.Any() || analyzerOptions.DefinesToExclude.Any())
            {
                // Except is set-based, so it also drops duplicate existing symbols. Appended
                // symbols are not checked against the remaining ones. For example, existing DEBUG
                // and TRACE, with TRACE excluded and X appended, leaves DEBUG and X.
                var conditionalDefineConstants = MSBuildUtils
                    .SplitDefineConstantsCsc(globalDefineConstants)
                    .Except(analyzerOptions.DefinesToExclude)
                    .Concat(analyzerOptions.DefinesToAppend);
                var newDefineConstants = MSBuildUtils.JoinDefineConstants(conditionalDefineConstants);
                EvalProject.SetProperty("DefineConstants", newDefineConstants);
            }

            TargetFramework = Analyzer.TargetFrameworkInfo.Create(Project);
            // If the Roslyn project yields only the default framework info, the MSBuild evaluation
            // is tried instead.
            if (TargetFramework.Equals(Analyzer.TargetFrameworkInfo.Default))
            {
                TargetFramework = Analyzer.TargetFrameworkInfo.Create(EvalProject);
            }

            _uniqueProjectLevelErrors = new Dictionary<string, (ErrorInfo, int)>();
            // Each generated source is added under the Razor file's full path, with only the file
            // name used as the document name.
            foreach (var (filePath, generatedCode) in GetRazorGeneratedSources())
            {
                Project = Project.AddDocument(System.IO.Path.GetFileName(filePath), Microsoft.CodeAnalysis.Text.SourceText.From(generatedCode, Encoding.UTF8), filePath: filePath).Project;
            }
            // Only additional documents whose name ends in ".razor" are removed. Any other file
            // kind accepted by PathUtils.IsRazorFile stays as an additional document.
            var additionalDocumentIdsToRemove = Project.AdditionalDocuments
                .Where(additionalDocument => additionalDocument.Name.EndsWith(".razor")).Select(additionalDocument => additionalDocument.Id)
                .ToImmutableArray();
            Project = Project.RemoveAdditionalDocuments(additionalDocumentIdsToRemove);

            // Reads from EvalProject after any DefineConstants rewrite above.
            AnalysisConfiguration = PlatformInfo.GetAnalysisConfigurationFromProject(EvalProject);
        }

        /// <summary>
        /// Reports each stored error as a solution error under this project's name, with an empty
        /// file argument.
        /// </summary>
        internal void AppendProjectLevelErrors()
        {
            foreach (var errors in _uniqueProjectLevelErrors)
            {
                var errorLocation = errors.Value.Item1;
                Analyzer.AnalysisResults.AppendSolutionError(
                    errorLocation.Level,
                    errorLocation.ErrorCode,
                    errorLocation.Message,
                    Name,
                    "",
                    errorLocation.AnalyzerType);
            }
        }

        /// <summary>
        /// The merge policy receives the stored pair and the incoming pair. It returns the error to
        /// keep and supplies the priority to store through the out parameter.
        /// </summary>
        public delegate ErrorInfo UpdateProjectLevelErrorAction(
            ErrorInfo existingError,
            int existingPriority,
            ErrorInfo newError, 
            int newPriority,
            out int updatedPriority);

        /// <summary>
        /// The first error for a key is stored as given; later errors for the same key go through
        /// updateAction. The dictionary itself serves as the lock.
        /// </summary>
        public void AddOrUpdateUniqueProjectLevelError(string key, int newPriority, ErrorInfo newErrorInfo, UpdateProjectLevelErrorAction updateAction)
        {
            lock (_uniqueProjectLevelErrors)
            {
                if (_uniqueProjectLevelErrors.TryGetValue(key, out var oldValue))
                {
                    var (existingError, existingPriority) = oldValue;
                    var updatedError = updateAction.Invoke(
                        existingError,
                        existingPriority,
                        newErrorInfo,
                        newPriority,
                        out var updatedPriority);
                    _uniqueProjectLevelErrors[key] = (updatedError, updatedPriority);
                }
                else
                {
                    _uniqueProjectLevelErrors.Add(key, (newErrorInfo, newPriority));
                }
            }
        }

        /// <summary>
        /// Razor inputs come from Roslyn additional documents first. Only if there are none does it
        /// fall back to MSBuild Content items, skipping includes that contain invalid path
        /// characters and resolving relative includes against the project directory.
        /// </summary>
        private IEnumerable<(string, string)> GetRazorGeneratedSources()
        {
            var razorSourcePaths = Project.AdditionalDocuments.Where(doc => PathUtils.IsRazorFile(doc.FilePath))
                .Select(doc => doc.FilePath);
            if (!razorSourcePaths.Any())
            {
                razorSourcePaths = EvalProject.Items.Where(item => item.ItemType.Equals($"Content", StringComparison.OrdinalIgnoreCase))
                    .Where(i => !i.EvaluatedInclude.Any(x => System.IO.Path.GetInvalidPathChars().Contains(x)))
                    .Where(i => PathUtils.IsRazorFile(i.EvaluatedInclude))
                    .Select(i => System.IO.Path.IsPathRooted(i.EvaluatedInclude) ? i.EvaluatedInclude : System.IO.Path.Combine(EvalProject.DirectoryPath, i.EvaluatedInclude));
            }

            var list = new List<(string, string)>(razorSourcePaths.Count());

            // The engine's file system is rooted at the project file's directory, and generated
            // classes use the project's default namespace as their root namespace.
            var razorProject = Microsoft.AspNetCore.Razor.Language.RazorProjectEngine.Create(
                Microsoft.AspNetCore.Razor.Language.RazorConfiguration.Default,
                Microsoft.AspNetCore.Razor.Language.RazorProjectFileSystem.Create(System.IO.Path.GetDirectoryName(Project.FilePath)),
                builder => builder.SetRootNamespace(Project.DefaultNamespace));

            foreach (var razorSourcePath in razorSourcePaths)
            {
                // The file kind is chosen from the path's extension.
                var razorProjectItem = razorProject.FileSystem.GetItem(razorSourcePath, Microsoft.AspNetCore.Razor.Language.FileKinds.GetFileKindFromFilePath(razorSourcePath));
                var result = razorProject.Process(razorProjectItem);

                var razorCSharpDocument = result.GetCSharpDocument();
                list.Add((razorSourcePath, razorCSharpDocument.GeneratedCode));
            }

            return list;
        }

        internal void MarkForAnalysis()
        {
            IsProjectForAnalysis = true;
        }

        public override string ToString()
        {
            // Falls back to Name and then to the default object string when the file path is null.
            return Project.FilePath ?? Name ?? base.ToString()!;
        }

        public void RemoveTask(IAnalysisTask task)
        {
            // Tasks that are not BaseAnalysisUnit instances are ignored.
            if (task is not BelraVex.ObmeRix.Analyzer.Core.BaseAnalysisUnit baseAnalysisToken)
                return;

            lock (_taskRemovalLocker)
            {
                // The check and the removal happen inside one lock. List.Remove drops only the
                // first matching occurrence.
                if (Tasks.Contains(baseAnalysisToken))
                {
                    Tasks.Remove(baseAnalysisToken);
                }
            }
        }
    }
}
