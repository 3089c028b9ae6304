using Microsoft.CodeAnalysis;

namespace BelraVex.ObmeRix.Core.VirtualValues
{
    /// <summary>
    /// A costly operation at a site of frequently executed code. The frequency is how often the
    /// site runs per run of the method that holds it: LocalEventFrequency where the rule finds it
    /// in that method, GlobalEventFrequency where it is found inside a callee, to be scaled by the
    /// frequency of the calling node.
    /// </summary>
    public class OptimizationEvent : IEvent, IInterproceduralEvent
    {
        public OptimizationEvent(SyntaxNode site, float frequency)
        {
            Site = site;
            OriginatingNode = site;
            LocalEventFrequency = frequency;
            GlobalEventFrequency = frequency;
        }

        public SyntaxNode Site { get; }

        public SyntaxNode OriginatingNode { get; set; }

        public float LocalEventFrequency { get; }

        public float GlobalEventFrequency { get; set; }

        /// <summary>
        /// A copy with the same site and frequencies; subclasses copy their own data too.
        /// </summary>
        public virtual IInterproceduralEvent Clone()
        {
            return CopyStateTo(new OptimizationEvent(Site, LocalEventFrequency));
        }

        IEvent IEvent.Clone() => (IEvent)Clone();

        protected TEvent CopyStateTo<TEvent>(TEvent copy) where TEvent : OptimizationEvent
        {
            copy.OriginatingNode = OriginatingNode;
            copy.GlobalEventFrequency = GlobalEventFrequency;
            return copy;
        }
    }
}
