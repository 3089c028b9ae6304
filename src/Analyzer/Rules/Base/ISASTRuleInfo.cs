/*
 * Rule info extended with a sequence of SAST identifiers.
 */
using System.Collections.Generic;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

public interface ISASTRuleInfo : IRuleInfo
{
    IEnumerable<string> SASTIds { get; }
}
