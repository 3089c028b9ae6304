namespace BelraVex.ObmeRix.Analyzer.Core
{
    internal static class PathResolver
    {
        /// <summary>
        /// A relative path is taken relative to rootDir; a rooted one stays.
        /// </summary>
        internal static string ResolvePath(string rootDir, string path) => PathUtils.ExpandRelativePath(path, rootDir);
    }
}
