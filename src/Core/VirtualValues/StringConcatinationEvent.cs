using Microsoft.CodeAnalysis;

namespace BelraVex.ObmeRix.Core.VirtualValues
{
    /// <summary>
    /// A string built by "=" or "+=" at the site, which allocates a new string each time.
    /// </summary>
    public class StringConcatinationEvent : OptimizationEvent
    {
        public StringConcatinationEvent(SyntaxNode site, float frequency) : base(site, frequency)
        {
        }

        public override IInterproceduralEvent Clone() => CopyStateTo(new StringConcatinationEvent(Site, LocalEventFrequency));
    }
}
