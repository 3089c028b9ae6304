/*
 * Provides path helpers: resolving symbolic links on a file or its nearest linked parent
 * directory, deciding whether a source file is excluded by file-name or path masks, restoring the
 * on-disk letter case of a path, comparing normalized paths, and listing per-user config files.
 * Conversion between absolute and relative paths goes through PathUtils, using the root that
 * GetActiveSourceTreeRoot picks from its flags and settings. Plain comparisons follow
 * EnvironmentUtils' OS-dependent comparison option.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace BelraVex.ObmeRix.CommonTypes.SpecificCompilation
{
    public class PathUtilsSpecific
    {
        /// <summary>
        /// A missing file gives false and null. A file that is itself a link resolves to its final
        /// target, and an unresolvable target gives false. Otherwise the parent directories are
        /// searched by SplitPath, and the result is true even if none of them is a link.
        /// </summary>
        public static bool TryGetSymLinkTarget(string path, out string finalLinkTarget)
        {
            FileInfo finalPath = new(path);

            if(finalPath.Exists)
            {
                if(finalPath.Attributes.HasFlag(FileAttributes.ReparsePoint))
                {
                    finalLinkTarget = finalPath.ResolveLinkTarget(true)?.FullName;
                    return finalLinkTarget != null;
                }

                finalLinkTarget = SplitPath(path);
                return true;
            }
            
            finalLinkTarget = null;
            return false;
        }

        /// <summary>
        /// Climbs from the file toward the root, keeping the input relative to the current parent;
        /// at the first linked parent, that link's final target is joined with the relative part.
        /// For /a/link/b/f.cs with /a/link pointing to /data, the result is /data/b/f.cs. Without a
        /// linked parent, the input is returned.
        /// </summary>
        private static string SplitPath(string path)
        {
            string inputPath = path;
            string result = "";
            while(path != null)
            {
                var directoryPath = Path.GetDirectoryName(path);
                if(directoryPath is null)
                    break;

                result = Path.GetRelativePath(directoryPath, inputPath);
                path = directoryPath;

                DirectoryInfo directory = new(path);

                if(directory.Attributes.HasFlag(FileAttributes.ReparsePoint))
                {
                    path = directory.ResolveLinkTarget(true)?.FullName;
                    if(path is null)
                        break;

                    return Path.Combine(path, result);
                }
            }

            return inputPath;
        }

        /// <summary>
        /// File masks are tested against the file name only, and path masks against the whole
        /// normalized path; both arrays must be non-null because they are enumerated directly.
        /// </summary>
        public static bool ExcludeFileFromAnalysis(string sourceFileFullPath, string[] fileMasks, string[] pathMasks)
        {
            if (string.IsNullOrWhiteSpace(sourceFileFullPath))
                return false;

            var normalizedFile = PathUtils.NormalizePathMask(sourceFileFullPath);

            foreach (var fileMask in fileMasks)
            {
                var normalizedFileMask = PathUtils.NormalizePathMask(fileMask);

                if (string.IsNullOrWhiteSpace(normalizedFileMask))
                    continue;

                var fileName = Path.GetFileName(sourceFileFullPath);

                // A mask without wildcards works as a name prefix, so "gen" excludes
                // "generated.cs"; a wildcard mask must match the whole name.
                if (!PathUtils.IsMask(normalizedFileMask) && fileName.StartsWith(normalizedFileMask, EnvironmentUtils.OSDependentPathComparisonOption))
                    return true;
                else if (FitsMask(fileName, normalizedFileMask))
                    return true;
            }

            foreach (string pathMask in pathMasks)
            {
                var normalizedPathMask = PathUtils.NormalizePathMask(pathMask);
                if (!string.IsNullOrEmpty(normalizedPathMask))
                {
                    // A plain path mask is a prefix of the full path; otherwise the mask is
                    // wrapped in stars, so "third_party" becomes "*third_party*" and matches
                    // anywhere in the path.
                    if (!PathUtils.IsMask(normalizedPathMask) && normalizedFile.StartsWith(normalizedPathMask, EnvironmentUtils.OSDependentPathComparisonOption))
                        return true;
                    else if (FitsMask(normalizedFile, "*" + normalizedPathMask + "*"))
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Checks whether a file name matches a wildcard mask.
        /// </summary>
        public static bool FitsMask(string fileName, string fileMask)
        {
            // An empty mask never matches anything.
            if (string.IsNullOrEmpty(fileMask))
                return false;

            return PathMatchSpec(fileName, fileMask);
        }

        private static bool PathMatchSpec(string path, string spec)
        {
            if (spec.Contains("*") || spec.Contains("?"))
            {
                // Wildcards become regex: star is any run of characters, question mark one
                // character. Both ends are anchored, so "b*.cs" does not match "ab.cs"; the regex
                // match is case-sensitive on every OS.
                string pattern = "^" + Regex.Escape(spec)
                    .Replace("\\*", ".*")
                    .Replace("\\?", ".") + "$";

                return Regex.IsMatch(path, pattern);
            }

            // Without wildcards the whole name must equal the spec, using the OS-dependent case
            // rule.
            return string.Equals(path, spec, EnvironmentUtils.OSDependentPathComparisonOption);
        }

        public static string GetFilenameWithoutObmeRixExtension(string path)
        {
            var filename = Path.GetFileName(path);
            // Keeps the text before the first occurrence of the marker, so "a.cpp" followed by the
            // marker and more yields "a.cpp"; without the marker, IndexOf returns -1 and Substring
            // throws.
            return filename.Substring(0, filename.IndexOf(".EVBENOR-Studio", EnvironmentUtils.OSDependentPathComparisonOption));
        }

        public static bool ComparePaths(string path1, string path2)
        {
            var path1n = PathUtils.NormalizePath(path1);
            var path2n = PathUtils.NormalizePath(path2);

            // If either path normalizes to null, the paths never compare equal.
            if (path1n == null || path2n == null)
                return false;

            return string.Equals(path1n, path2n, EnvironmentUtils.OSDependentPathComparisonOption);
        }

        public static List<string> GetGlobalRulesConfigPaths()
        {
            var globalRulesConfigDirPath = EnvironmentUtilsSpecific.GetCurrentUserEVBENORDataFolder();
            if (!Directory.Exists(globalRulesConfigDirPath))
                return new List<string>();

            // Only files directly in the per-user data folder are returned, not files in its
            // subfolders; a missing folder gives an empty list instead of an exception.
            return Directory.GetFiles(globalRulesConfigDirPath, "*.pvsconfig", SearchOption.TopDirectoryOnly).ToList();
        }

        public static string GetCaseSensitivePath(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
                return string.Empty;
            if (!File.Exists(filePath))
                return filePath;

            // A lowercase drive letter such as "c:" is uppercased before the walk.
            if (filePath.Length >= 2 && char.IsLower(filePath[0]) && filePath[1] == ':')
                filePath = filePath.First().ToString().ToUpper() + filePath.Substring(1);

            string actualPath;
            try
            {
                actualPath = Path.GetPathRoot(filePath);
                // Each segment is replaced by the first file-system entry that matches it in the
                // folder built so far, which takes the case stored on disk; any failure, or a
                // result that is not an existing file, falls back to the input.
                foreach (string relativePart in filePath.Substring(actualPath.Length).Split(Path.DirectorySeparatorChar))
                {
                    actualPath = Directory.GetFileSystemEntries(actualPath, relativePart).First();
                }
                if (!File.Exists(actualPath))
                    actualPath = filePath;
            }
            catch (Exception)
            {
                actualPath = filePath;
            }
            return actualPath;
        }

        public static string TransformPathToRelative(
            string absolutePath,
            string? solutionFilePath,
            ApplicationSettings settings,
            bool useSolutionDirAsSourceTreeRoot = false,
            bool isExplicitlySetSourceTreeRoot = false)
        {
            // The root comes from GetActiveSourceTreeRoot, so both conversions below follow the
            // same root-selection rules.
            return PathUtils.TransformPathToRelative(
                absolutePath,
                GetActiveSourceTreeRoot(solutionFilePath, settings, useSolutionDirAsSourceTreeRoot, isExplicitlySetSourceTreeRoot),
                true);
        }

        public static string TransformPathToAbsolute(
            string relativePath,
            string? solutionFilePath,
            ApplicationSettings settings,
            bool useSolutionDirAsSourceTreeRoot = false,
            bool isExplicitlySetSourceTreeRoot = false)
        {
            return PathUtils.TransformPathToAbsolute(
                relativePath,
                GetActiveSourceTreeRoot(solutionFilePath, settings, useSolutionDirAsSourceTreeRoot, isExplicitlySetSourceTreeRoot));
        }

        public static string GetActiveSourceTreeRoot(
            string? solutionFilePath,
            ApplicationSettings settings,
            bool useSolutionDirAsSourceTreeRoot = false,
            bool isExplicitlySetSourceTreeRoot = false)
        {
            // An explicitly set root always wins and skips the solution-directory options;
            // otherwise either flag selects the solution's folder, or an empty string when there
            // is no solution path.
            if (!isExplicitlySetSourceTreeRoot)
            {
                if (useSolutionDirAsSourceTreeRoot || settings.UseSolutionDirAsSourceTreeRoot)
                {
                    if (!string.IsNullOrWhiteSpace(solutionFilePath))
                        return Path.GetDirectoryName(solutionFilePath);
                    return string.Empty;
                }
            }
            return settings.SourceTreeRoot;
        }
    }
}
