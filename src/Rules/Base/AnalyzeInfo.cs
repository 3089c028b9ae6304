namespace BelraVex.ObmeRix.Rules.Base
{
    /// <summary>
    /// NoError is first, so it is 0 and the default value.
    /// </summary>
    internal enum AnalyzeInfo
    {
        NoError,
        GeneralCase,
        ZeroInRangeCase,
        InterProcMethod,
        InterProcProp,
        /// <summary>
        /// The name V3152 gives the no-warning case.
        /// </summary>
        NotSuitable = NoError,
    }
}
