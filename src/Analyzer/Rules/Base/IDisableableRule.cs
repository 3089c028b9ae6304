/*
 * Lets a rule report through Disable whether it is switched off.
 */
namespace BelraVex.ObmeRix.Analyzer.Rules.Base
{
    public interface IDisableableRule
    {
        bool Disable { get; }
    }
}
