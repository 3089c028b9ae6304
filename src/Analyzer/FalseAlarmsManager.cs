using System.Globalization;
using System.Text.RegularExpressions;

namespace BelraVex.ObmeRix.Analyzer
{
    /// <summary>
    /// A false-alarm mark ("//-V3001") may carry the hash of the code it was written for
    /// ("//-V3001 #1A2B3C4D"); such a mark holds only while the code before the comment still has
    /// that hash, so a changed line shows its warning again.
    /// </summary>
    internal static class FalseAlarmsManager
    {
        private static readonly Regex HashedMark = new(@"//-V\w+\s+#(?<hash>[0-9A-Fa-f]{1,8})\b", RegexOptions.Compiled);

        public static bool IsValidHashOrNoHash(string line)
        {
            if (line == null)
                return true;

            var match = HashedMark.Match(line);
            if (!match.Success)
                return true;

            var code = line.Substring(0, line.IndexOf("//", System.StringComparison.Ordinal));
            return uint.Parse(match.Groups["hash"].Value, NumberStyles.HexNumber) == ErrorInfo.GetHashCodeEVBENOR(code);
        }
    }
}
