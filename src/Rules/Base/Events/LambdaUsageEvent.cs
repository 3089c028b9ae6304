using System.Collections.Generic;
using Microsoft.CodeAnalysis;

namespace BelraVex.ObmeRix.Core.VirtualValues
{
    /// <summary>
    /// A lambda or anonymous method at the site that captures outer state, so a closure is
    /// allocated each time it runs.
    /// </summary>
    public class LambdaUsageEvent : OptimizationEvent
    {
        public LambdaUsageEvent(SyntaxNode node, float frequency, IEnumerable<ISymbol> capturedSymbols) : base(node, frequency)
        {
            CapturedSymbols = capturedSymbols;
        }

        public IEnumerable<ISymbol> CapturedSymbols { get; }

        public override IInterproceduralEvent Clone() => CopyStateTo(new LambdaUsageEvent(Site, LocalEventFrequency, CapturedSymbols));
    }
}
