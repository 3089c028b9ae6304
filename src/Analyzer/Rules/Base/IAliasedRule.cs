/*
 * A rule that also exposes its RuleAliases.
 */
namespace BelraVex.ObmeRix.Analyzer.Rules.Base
{
    public interface IAliasedRule : IRule
    {
        RuleAliases RuleAliases { get; }
    }
}
