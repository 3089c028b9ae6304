using BelraVex.ObmeRix.Analyzer.Core;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace BelraVex.ObmeRix.Analyzer
{
    class IncludeAliasManager
    {
        public Dictionary<string, List<(string from, string to)>> includeAliasMap;

        public IncludeAliasManager(IEnumerable<BelraVex.ObmeRix.Analyzer.Core.IncludeAliasItem> includeAliasItems)
        {
            // Items are grouped by source file, and then by original include within that file; the
            // last item wins. For example, (a.cpp, x.h→y.h) followed by (a.cpp, x.h→z.h) leaves
            // the single pair x.h→z.h. Keys use default case-sensitive string equality.
            includeAliasMap = includeAliasItems
                .GroupBy(item => item.SourceFile)
                .ToDictionary(g => g.Key,
                    g => g.GroupBy(i => i.IncludeFileOriginal)
                        .Select(ig => ig.Last())
                        .Select(i => (i.IncludeFileOriginal, i.IncludeFileAlias))
                        .ToList());
        }

        /**
         * Creates separate alias files for each source file
         */
        public bool TryCreateAliasFile(
            string shortFileName, string fullFileName,
            out string aliasFileName)
        {
            aliasFileName = "";
            // The lookup uses the short name, while the output path is built from the full name.
            var contents = GetFileContentsFor(shortFileName);
            if (!contents.Any())
                return false;

            // For example, "C:\src\a.cpp" gives "C:\src\a.cpp.include_alias.h". Any existing file
            // at that path is overwritten.
            aliasFileName = fullFileName + ".include_alias.h";
            try
            {
                File.WriteAllLines(aliasFileName, contents);
                IntermediateFilesManager.RegisterIntermediateFile(aliasFileName);
            }
            catch
            {
                // A failed write or registration returns false, but aliasFileName still holds the
                // path it tried.
                return false;
            }

            return true;
        }

        public IEnumerable<string> GetFileContentsFor(string filename)
        {
            if (includeAliasMap.TryGetValue(filename, out var pairs))
            {
                // The sequence is lazy, and the from/to text is inserted verbatim between the
                // quotes without escaping.
                return pairs
                    .Select(a => $"#pragma include_alias(\"{a.from}\", \"{a.to}\")");
            }

            return Enumerable.Empty<string>();
        }
    }
}
