/*
 * A rule with a settable immutable map from option names to on/off values.
 */
using System.Collections.Immutable;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

public interface IConfigurableRule
{
    ImmutableDictionary<string, bool> Config { get; set; }
}
