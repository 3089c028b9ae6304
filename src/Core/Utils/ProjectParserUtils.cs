using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Enumeration;
using System.Linq;
using BelraVex.ObmeRix.CommonTypes;

namespace BelraVex.ObmeRix.Core.Utils;

/// <summary>
/// Project selection (--selectProjects) and exclusion (--excludeProjects and the rules config).
/// An entry names a project by its file name with or without the extension, by its path
/// (absolute, or relative to the current folder), or by a mask with '*' and '?' matched against
/// either.
/// </summary>
public static class ProjectParserUtils
{
    /// <summary>
    /// Keeps the projects that match a selected entry (all of them when nothing is selected), then
    /// drops those that match an excluded entry. The order of the paths is kept.
    /// </summary>
    public static List<string> ApplyProjectsFilters(List<string> projectsPaths,
        IEnumerable<string> selectedProjects, IEnumerable<string> excludedProjects)
    {
        List<string> selected = CleanEntries(selectedProjects);
        List<string> excluded = CleanEntries(excludedProjects);

        return projectsPaths
            .Where(path => selected.Count == 0 || selected.Any(entry => IsProjectMatch(path, entry)))
            .Where(path => !excluded.Any(entry => IsProjectMatch(path, entry)))
            .ToList();
    }

    private static List<string> CleanEntries(IEnumerable<string> entries) =>
        entries?.Where(entry => !string.IsNullOrWhiteSpace(entry)).Select(entry => entry.Trim()).ToList()
        ?? new List<string>();

    /// <summary>
    /// True when the entry names the project at projectPath.
    /// </summary>
    public static bool IsProjectMatch(string projectPath, string entry)
    {
        if (string.IsNullOrEmpty(projectPath) || string.IsNullOrEmpty(entry))
            return false;

        bool ignoreCase = !EnvironmentUtils.IsUnix;
        string fullPath = Path.GetFullPath(projectPath);
        string fileName = Path.GetFileName(fullPath);
        string name = Path.GetFileNameWithoutExtension(fullPath);

        if (PathUtils.IsMask(entry))
        {
            string mask = entry.Replace('\\', '/');
            return FileSystemName.MatchesSimpleExpression(mask, fileName, ignoreCase)
                || FileSystemName.MatchesSimpleExpression(mask, name, ignoreCase)
                || FileSystemName.MatchesSimpleExpression(mask, fullPath.Replace('\\', '/'), ignoreCase);
        }

        StringComparison comparison = EnvironmentUtils.OSDependentPathComparisonOption;
        if (string.Equals(entry, fileName, comparison) || string.Equals(entry, name, comparison))
            return true;

        string entryPath;
        try
        {
            entryPath = Path.GetFullPath(entry);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }

        return string.Equals(Path.TrimEndingDirectorySeparator(entryPath), fullPath, comparison);
    }
}
