using System.Collections.Generic;
using System.IO;

namespace BelraVex.ObmeRix;

/// <summary>
/// Small helpers that the project parsers and the analysis call as extension methods.
/// </summary>
public static class ProjectParserExtensions
{
    /// <summary>
    /// True when the sequence has more than count items; it stops reading as soon as that is known.
    /// </summary>
    public static bool CountGreaterThan<T>(this IEnumerable<T> source, int count)
    {
        if (source is ICollection<T> collection)
            return collection.Count > count;

        int seen = 0;
        using IEnumerator<T> enumerator = source.GetEnumerator();
        while (enumerator.MoveNext())
        {
            if (++seen > count)
                return true;
        }
        return false;
    }

    /// <summary>
    /// The file name before its first dot, so that every extension goes: "MainWindow.g.i.cs" and
    /// "MainWindow.xaml.cs" both give "MainWindow". Folders are dropped.
    /// </summary>
    public static string GetFilenameWithoutCompositeExtension(this string path)
    {
        string fileName = Path.GetFileName(path) ?? string.Empty;
        int dot = fileName.IndexOf('.');
        return dot < 0 ? fileName : fileName.Substring(0, dot);
    }
}
