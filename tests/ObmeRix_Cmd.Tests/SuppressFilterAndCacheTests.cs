/*
 * Tests two path-sensitive pieces. A suppress filter built from a directory must match only files
 * beneath that directory. A dependency cache saved relative to a sources root must load only when
 * the same root is supplied again. Each test works in a disposable ReportFolder.
 */
using System.IO;
using BelraVex.ObmeRix.Analyzer;
using BelraVex.ObmeRix.CommonTypes;
using Xunit;

namespace BelraVex.ObmeRix.Tests;

/// <summary>Suppress-file filters and the dependency cache.</summary>
public class SuppressFilterAndCacheTests
{
    [Fact]
    public void A_directory_filter_matches_warnings_under_it_and_not_in_a_sibling_directory()
    {
        using var folder = new ReportFolder();
        Directory.CreateDirectory(folder["src"]);
        var filter = new SuppressionBaseHelper.FileNameExtentionWithLineNumberMatcher(folder["src"], new ApplicationSettings(), null, false);

        Assert.True(filter.Match(ReportFolder.Warning("V3001", Path.Combine(folder["src"], "A.cs"), 1, "under")));
        // As text, the src2 path begins with the src path, so the filter has to match src as a
        // whole directory, not as a string prefix.
        Assert.False(filter.Match(ReportFolder.Warning("V3001", Path.Combine(folder["src2"], "A.cs"), 1, "sibling")));
    }

    [Fact]
    public void A_cache_saved_with_a_sources_root_loads_with_it_and_is_refused_without_it()
    {
        using var folder = new ReportFolder();
        string project = folder["Lib.csproj"];
        var saved = new DependencyCache(project, dependencyCacheSourcesRoot: folder.Root);
        saved.AddDependenciesForFile(folder["A.cs"], new[] { folder["B.cs"] });
        saved.Save();

        Assert.True(new DependencyCache(project, dependencyCacheSourcesRoot: folder.Root).TryLoad());
        // The relative paths cannot be joined to a missing root: the load fails rather than crashes.
        Assert.False(new DependencyCache(project).TryLoad());
    }
}
