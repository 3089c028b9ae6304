using System.Collections.Generic;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base
{
    /// <summary>
    /// The error codes of an aliased rule, each with its priorety (the lowest value wins when
    /// RulesContainer keeps one alias active).
    /// </summary>
    public class RuleAliases
    {
        public IEnumerable<(int priorety, RuleAlias ruleAlias)> RuleAliasesWithPriorety { get; }

        public RuleAliases(params (int priorety, RuleAlias ruleAlias)[] ruleAliasesWithPriorety)
        {
            RuleAliasesWithPriorety = ruleAliasesWithPriorety;
        }
    }
}
