using Microsoft.CodeAnalysis;

namespace BelraVex.ObmeRix.Core.VirtualValues
{
    /// <summary>
    /// A value of BoxedType converted to a reference type at the site.
    /// </summary>
    public class BoxingEvent : OptimizationEvent
    {
        public BoxingEvent(SyntaxNode node, float frequency, ITypeSymbol type) : base(node, frequency)
        {
            BoxedType = type;
        }

        public ITypeSymbol BoxedType { get; }

        public override IInterproceduralEvent Clone() => CopyStateTo(new BoxingEvent(Site, LocalEventFrequency, BoxedType));
    }
}
