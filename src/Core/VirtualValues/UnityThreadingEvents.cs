using System;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Core.Utils;

namespace BelraVex.ObmeRix.Core.VirtualValues
{
    /// <summary>
    /// An event at a site that concerns which thread game-engine code runs on.
    /// </summary>
    public abstract class UnityThreadingEvent : IEvent, IInterproceduralEvent
    {
        protected UnityThreadingEvent(SyntaxNode site)
        {
            Site = site;
            OriginatingNode = site;
        }

        public SyntaxNode Site { get; }

        public SyntaxNode OriginatingNode { get; set; }

        public abstract IInterproceduralEvent Clone();

        IEvent IEvent.Clone() => (IEvent)Clone();
    }

    /// <summary>
    /// A call in async code that moves the rest of the work off the engine's main thread.
    /// </summary>
    public class SwitchingThreadInAsyncUnityCodeEvent : UnityThreadingEvent
    {
        public enum SwitchingTargetKind
        {
            /// <summary>The work goes on on a thread-pool or a new thread.</summary>
            Thread,
            /// <summary>The continuation of an await is not brought back to the captured context.</summary>
            Continuation,
        }

        public SwitchingThreadInAsyncUnityCodeEvent(SyntaxNode site, SwitchingTargetKind kind) : base(site)
        {
            Kind = kind;
        }

        public SwitchingTargetKind Kind { get; }

        /// <summary>
        /// Calls action with the kind of switch when the called method moves work off the thread.
        /// </summary>
        public static void AppendIfNecessary(IMethodSymbol? method, Action<SwitchingTargetKind> action)
        {
            var type = method?.ContainingType?.OriginalDefinition.ToDisplayString();
            switch (type, method?.Name)
            {
                case ("System.Threading.Tasks.Task", "Run"):
                case ("System.Threading.Tasks.TaskFactory", "StartNew"):
                case ("System.Threading.ThreadPool", "QueueUserWorkItem"):
                case ("System.Threading.Thread", "Start"):
                    action(SwitchingTargetKind.Thread);
                    break;
                case (_, "ConfigureAwait") when type?.StartsWith("System.Threading.Tasks.") == true:
                    action(SwitchingTargetKind.Continuation);
                    break;
            }
        }

        public override IInterproceduralEvent Clone() => new SwitchingThreadInAsyncUnityCodeEvent(Site, Kind) { OriginatingNode = OriginatingNode };
    }

    /// <summary>
    /// A call into the engine's API that is known to fail off the main thread.
    /// </summary>
    public class UsingUnityThreadUnsafeAPIEvent : UnityThreadingEvent
    {
        public UsingUnityThreadUnsafeAPIEvent(SyntaxNode site) : base(site)
        {
        }

        public override IInterproceduralEvent Clone() => new UsingUnityThreadUnsafeAPIEvent(Site) { OriginatingNode = OriginatingNode };
    }

    /// <summary>
    /// A call of a member of an engine object (UnityEngine.Object or derived), which may fail when
    /// it runs off the main thread.
    /// </summary>
    public class UsingPotentialThreadUnsafeUnityAPIEvent : UnityThreadingEvent
    {
        public UsingPotentialThreadUnsafeUnityAPIEvent(SyntaxNode site) : base(site)
        {
        }

        public static void AppendIfNecessary(InvocationExpressionSyntax invocation, SemanticModelAdapter model, Action action)
        {
            if (model.GetSymbol(invocation) is IMethodSymbol method && method.ContainingType.IsUnityEngineObject(model))
                action();
        }

        public override IInterproceduralEvent Clone() => new UsingPotentialThreadUnsafeUnityAPIEvent(Site) { OriginatingNode = OriginatingNode };
    }
}
