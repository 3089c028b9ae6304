namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

/// <summary>
/// Marker of every rule. RulesContainer finds the rules by reflection over this interface and
/// treats each interface that derives from it as a category of rules.
/// </summary>
public interface IRule
{
}
