namespace BelraVex.ObmeRix.Analyzer.Core
{
    /// <summary>
    /// Where a config item came from: the text of the line, its 1-based number and the config file.
    /// </summary>
    internal class RawInfo
    {
        public string Line { get; }
        public int LineNumber { get; }
        public string FilePath { get; }

        public RawInfo(string line, int lineNumber, string filePath)
        {
            Line = line;
            LineNumber = lineNumber;
            FilePath = filePath;
        }
    }
}
