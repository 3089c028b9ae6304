namespace BelraVex.ObmeRix.Analyzer.Core
{
    /// <summary>
    /// How a run uses the dependency cache: not at all, to pick the changed files (or those a
    /// source-files filter names) and the files that depend on them, or to rebuild the cache with
    /// or without the analysis.
    /// </summary>
    public enum DependencyCacheMode
    {
        NotUseCache,
        AnanlyzeChangedFiles,
        AnalyzeSourceFiles,
        RegenerateDependencyCacheAndAnalyzeSourceFiles,
        RegenerateDependencyCacheAndRunAnalysis,
        RegenerateDependencyCacheAndSkipAnalysis
    }
}
