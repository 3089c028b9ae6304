using System;
using System.Collections.Generic;
using Microsoft.CodeAnalysis;

namespace BelraVex.ObmeRix.Core.VirtualValues
{
    /// <summary>
    /// A call at the site to a game-engine method that allocates a new array for its result
    /// where a non-allocating counterpart (AllocCastSwapName) fills a buffer instead.
    /// </summary>
    public class AllocCastEvent : OptimizationEvent
    {
        /// <summary>
        /// Allocating method (containing type and name) and its non-allocating counterpart.
        /// </summary>
        private static readonly Dictionary<string, string> _nonAllocCounterparts = new Dictionary<string, string>
        {
            ["UnityEngine.Physics.RaycastAll"] = "RaycastNonAlloc",
            ["UnityEngine.Physics.SphereCastAll"] = "SphereCastNonAlloc",
            ["UnityEngine.Physics.CapsuleCastAll"] = "CapsuleCastNonAlloc",
            ["UnityEngine.Physics.BoxCastAll"] = "BoxCastNonAlloc",
            ["UnityEngine.Physics.OverlapSphere"] = "OverlapSphereNonAlloc",
            ["UnityEngine.Physics.OverlapBox"] = "OverlapBoxNonAlloc",
            ["UnityEngine.Physics.OverlapCapsule"] = "OverlapCapsuleNonAlloc",
            ["UnityEngine.Physics2D.RaycastAll"] = "RaycastNonAlloc",
            ["UnityEngine.Physics2D.CircleCastAll"] = "CircleCastNonAlloc",
            ["UnityEngine.Physics2D.BoxCastAll"] = "BoxCastNonAlloc",
            ["UnityEngine.Physics2D.LinecastAll"] = "LinecastNonAlloc",
            ["UnityEngine.Physics2D.OverlapCircleAll"] = "OverlapCircleNonAlloc",
            ["UnityEngine.Physics2D.OverlapPointAll"] = "OverlapPointNonAlloc",
            ["UnityEngine.Physics2D.OverlapAreaAll"] = "OverlapAreaNonAlloc",
        };

        public AllocCastEvent(SyntaxNode site, float frequency, string swapName) : base(site, frequency)
        {
            AllocCastSwapName = swapName;
        }

        public string AllocCastSwapName { get; }

        /// <summary>
        /// Calls action with the name of the non-allocating counterpart when the method has one.
        /// </summary>
        public static void AppendIfNecessary(IMethodSymbol method, Action<string> action)
        {
            if (method?.ContainingType == null)
                return;

            if (_nonAllocCounterparts.TryGetValue($"{method.ContainingType.ToDisplayString()}.{method.Name}", out var swapName))
                action(swapName);
        }

        public override IInterproceduralEvent Clone() => CopyStateTo(new AllocCastEvent(Site, LocalEventFrequency, AllocCastSwapName));
    }
}
