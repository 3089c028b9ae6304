namespace BelraVex.ObmeRix.Analyzer.Core.Utils;

/// <summary>
/// A piece of the value history that VariableValueInfo builds: a block of values, or a
/// ramification of such blocks.
/// </summary>
public interface IBlock
{
}
