using Microsoft.CodeAnalysis;

namespace BelraVex.ObmeRix.Core.VirtualValues
{
    /// <summary>
    /// A property read or method call at the site whose member (SiteSymbol) creates a new array on
    /// every access.
    /// </summary>
    public class ArrayCreationAtAccessEvent : OptimizationEvent
    {
        public ArrayCreationAtAccessEvent(SyntaxNode node, float frequency, ISymbol siteSymbol) : base(node, frequency)
        {
            SiteSymbol = siteSymbol;
        }

        public ISymbol SiteSymbol { get; }

        public override IInterproceduralEvent Clone() => CopyStateTo(new ArrayCreationAtAccessEvent(Site, LocalEventFrequency, SiteSymbol));
    }

    /// <summary>
    /// A property read or method call at the site whose member (SiteSymbol) does heavy work on
    /// every access.
    /// </summary>
    public class AccessAtHeavyMemberEvent : OptimizationEvent
    {
        public AccessAtHeavyMemberEvent(SyntaxNode node, float frequency, ISymbol siteSymbol) : base(node, frequency)
        {
            SiteSymbol = siteSymbol;
        }

        public ISymbol SiteSymbol { get; }

        public override IInterproceduralEvent Clone() => CopyStateTo(new AccessAtHeavyMemberEvent(Site, LocalEventFrequency, SiteSymbol));
    }
}
