using System;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;

namespace BelraVex.ObmeRix.Core.VirtualValues
{
    /// <summary>
    /// A game-engine object created (Instantiate, or a constructor of an engine object type) or
    /// destroyed (Destroy, DestroyImmediate) at the site.
    /// </summary>
    public class CreationOrDestructionUnityObjectEvent : OptimizationEvent
    {
        private const string UnityObjectTypeName = "UnityEngine.Object";

        public CreationOrDestructionUnityObjectEvent(SyntaxNode site, bool isCreation, float frequency) : base(site, frequency)
        {
            IsCreation = isCreation;
        }

        public bool IsCreation { get; }

        /// <summary>
        /// Calls action with true for a creation and false for a destruction of an engine object;
        /// other nodes are left alone.
        /// </summary>
        public static void AppendIfNecessary(SyntaxNode node, SemanticModelAdapter model, Action<bool> action)
        {
            if (node is InvocationExpressionSyntax)
            {
                if (model.GetSymbol(node) is not IMethodSymbol method || !IsUnityObjectOrDerived(method.ContainingType))
                    return;

                switch (method.Name)
                {
                    case "Instantiate":
                        action(true);
                        break;
                    case "Destroy":
                    case "DestroyImmediate":
                        action(false);
                        break;
                }
            }
            else if (node is BaseObjectCreationExpressionSyntax && IsUnityObjectOrDerived(model.GetTypeSymbol(node)))
            {
                action(true);
            }
        }

        private static bool IsUnityObjectOrDerived(ITypeSymbol type)
        {
            for (var current = type; current != null; current = current.BaseType)
            {
                if (current.ToDisplayString() == UnityObjectTypeName)
                    return true;
            }
            return false;
        }

        public override IInterproceduralEvent Clone() => CopyStateTo(new CreationOrDestructionUnityObjectEvent(Site, IsCreation, LocalEventFrequency));
    }
}
