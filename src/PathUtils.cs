using System;
using System.IO;
using System.Linq;
using BelraVex.ObmeRix.CommonTypes;

namespace BelraVex.ObmeRix
{
    /// <summary>
    /// Path helpers. A path under the source tree root is written relative to it, behind the
    /// marker "|?|", so that a report can move with the sources.
    /// </summary>
    public static class PathUtils
    {
        public const string SourceTreeRootMarker = "|?|";

        /// <summary>
        /// The full path with the system's separators and no trailing separator; null when the
        /// path is empty or not valid.
        /// </summary>
        public static string? NormalizePath(this string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return null;

            try
            {
                var full = Path.GetFullPath(path.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar));
                var root = Path.GetPathRoot(full);
                return full.Length > (root?.Length ?? 0) ? full.TrimEnd(Path.DirectorySeparatorChar) : full;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// A mask keeps its wildcards; only the separators are made the system's.
        /// </summary>
        public static string NormalizePathMask(string pathMask)
        {
            if (string.IsNullOrWhiteSpace(pathMask))
                return string.Empty;

            return pathMask.Trim().Trim('"').Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
        }

        public static bool IsMask(string path) => path != null && (path.Contains('*') || path.Contains('?'));

        public static bool IsRazorFile(string? path) =>
            path != null && (path.EndsWith(".razor", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".cshtml", StringComparison.OrdinalIgnoreCase));

        public static bool IsPathValid(string path) =>
            !string.IsNullOrWhiteSpace(path) && path.IndexOfAny(Path.GetInvalidPathChars()) < 0;

        public static bool IsFileNameValid(string fileName) =>
            !string.IsNullOrWhiteSpace(fileName) && fileName.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;

        public static bool ComparePaths(this string path1, string path2)
        {
            var normalized1 = NormalizePath(path1);
            var normalized2 = NormalizePath(path2);
            return normalized1 != null && normalized2 != null
                && string.Equals(normalized1, normalized2, EnvironmentUtils.OSDependentPathComparisonOption);
        }

        /// <summary>
        /// A relative path is taken from the base directory; a rooted one stays.
        /// </summary>
        public static string ExpandRelativePath(string path, string baseDirectory)
        {
            if (string.IsNullOrWhiteSpace(path))
                return path;

            return Path.IsPathRooted(path) ? Path.GetFullPath(path) : Path.GetFullPath(Path.Combine(baseDirectory ?? string.Empty, path));
        }

        /// <summary>
        /// The path relative to the root, when the path lies under it.
        /// </summary>
        public static bool ConstructRelativePath(string rootPath, string path, out string relativePath)
        {
            relativePath = null;
            var root = NormalizePath(rootPath);
            var full = NormalizePath(path);
            if (root == null || full == null)
                return false;

            var rootWithSeparator = root.EndsWith(Path.DirectorySeparatorChar) ? root : root + Path.DirectorySeparatorChar;
            if (!full.StartsWith(rootWithSeparator, EnvironmentUtils.OSDependentPathComparisonOption))
                return false;

            relativePath = full.Substring(rootWithSeparator.Length);
            return true;
        }

        /// <summary>
        /// A path under the source tree root becomes the marker and the path below the root
        /// (with a leading separator); any other path stays as it is.
        /// </summary>
        public static string TransformPathToRelative(string absolutePath, string sourceTreeRoot, bool withMarker)
        {
            if (string.IsNullOrWhiteSpace(absolutePath) || string.IsNullOrWhiteSpace(sourceTreeRoot))
                return absolutePath;

            if (!ConstructRelativePath(sourceTreeRoot, absolutePath, out var relativePath))
                return absolutePath;

            return (withMarker ? SourceTreeRootMarker : string.Empty) + Path.DirectorySeparatorChar + relativePath;
        }

        /// <summary>
        /// The marker of a relative path is replaced with the source tree root.
        /// </summary>
        public static string TransformPathToAbsolute(string relativePath, string sourceTreeRoot)
        {
            if (string.IsNullOrEmpty(relativePath) || !relativePath.StartsWith(SourceTreeRootMarker))
                return relativePath;

            var rest = relativePath.Substring(SourceTreeRootMarker.Length).TrimStart('\\', '/');
            if (string.IsNullOrWhiteSpace(sourceTreeRoot))
                return rest;

            return Path.Combine(sourceTreeRoot, rest.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar));
        }
    }
}
