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
    }
}
