using System.Collections.Concurrent;
using System.Linq;

namespace BelraVex.ObmeRix.Analyzer.Core
{
    /// <summary>
    /// The dependency caches of the projects of one run: one a project, loaded from disk when the
    /// run picks files by it, started empty when it is regenerated, and saved by the analyzer at
    /// the end.
    /// </summary>
    internal class DependencyCacheController
    {
        private readonly AnalyzerOptions _options;

        /// <summary>
        /// The caches made so far, keyed by project path.
        /// </summary>
        public ConcurrentDictionary<string, DependencyCache> projectsDependencyCaches { get; } = new();

        public DependencyCacheController(AnalyzerOptions options)
        {
            _options = options;
        }

        /// <summary>
        /// The cache of the project, or null when the run uses none.
        /// </summary>
        public DependencyCache? AddDependencyCache(DependencyCacheMode mode, DotNetProjectBox projectBox, bool useIncrementalAnalysis)
        {
            if (mode == DependencyCacheMode.NotUseCache && !useIncrementalAnalysis)
                return null;

            // The hash of a file is kept when modified files are analysed or the option asks for it.
            var useHash = _options.AnalyzeModifiedFiles || _options.AppendHashToCache;
            var dependencyCache = new DependencyCache(projectBox.Path, projectBox.Tasks.Select(task => task.SourceFilePath).ToList(),
                _options.GetDependencyCachesRoot(projectBox), _options.GetDependencyCachesSourcesRoot(projectBox),
                useHash, _options.AnalyzeModifiedFilesMode == DependencyCacheTrackingMode.FileModificationTime);

            // A regenerated cache is written from scratch.
            if (mode != DependencyCacheMode.RegenerateDependencyCacheAndRunAnalysis
                && mode != DependencyCacheMode.RegenerateDependencyCacheAndSkipAnalysis
                && mode != DependencyCacheMode.RegenerateDependencyCacheAndAnalyzeSourceFiles)
                dependencyCache.TryLoad();

            projectsDependencyCaches[projectBox.Path] = dependencyCache;
            return dependencyCache;
        }

        /// <summary>
        /// Tells that no changed file of the language was found to analyse.
        /// </summary>
        public void NotifiyFound(string language)
        {
            var message = _options.AnalyzeModifiedFilesMode == DependencyCacheTrackingMode.Strict
                ? AnalyzerResources.ModifiedAndWarningsContainingFilesNotFound
                : AnalyzerResources.ModifiedFilesNotFound;

            EVBENORLogger.LogInfo(message ?? string.Empty, language);
        }
    }
}
