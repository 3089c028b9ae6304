namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// A rule that reports under one error code, given by its IRuleInfo members.
/// </summary>
public interface ISingleErrorCodeRule : IRule, IRuleInfo
{
}
