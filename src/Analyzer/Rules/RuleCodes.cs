namespace BelraVex.ObmeRix.Analyzer.Rules
{
    /// <summary>
    /// Error codes that rules read by name.
    /// </summary>
    public static class ErrorCodes
    {
        public const string V3102 = "V3102";
        public const string V3103 = "V3103";
        public const string V3154 = "V3154";
    }

    /// <summary>
    /// CWE identifiers that rules read by name.
    /// </summary>
    public static class CWE
    {
        public const uint CWE563 = 563;
    }

    /// <summary>
    /// Warning levels: 1 is the most certain.
    /// </summary>
    public enum RuleLevel : uint
    {
        Lvl1 = 1,
        Lvl2 = 2,
        Lvl3 = 3,
    }
}
