using Microsoft.CodeAnalysis;
using BelraVex.ObmeRix.Analyzer.Core;

namespace BelraVex.ObmeRix.Core.Utils;

/// <summary>
/// Checks on the game-engine object types (UnityEngine.Object and the types derived from it),
/// whose equality and null checks the engine overrides.
/// </summary>
public static class UnityUtils
{
    private const string UnityEngineNamespace = "UnityEngine";
    private const string UnityObjectClass = "Object";

    /// <summary>
    /// True when the node's type is UnityEngine.Object or derives from it.
    /// </summary>
    public static bool IsUnityEngineObject(this SyntaxNode? node, SemanticModelAdapter model)
    {
        return node is not null && model.GetTypeSymbol(node).IsUnityEngineObject(model);
    }

    /// <summary>
    /// True when the type is UnityEngine.Object or derives from it.
    /// </summary>
    public static bool IsUnityEngineObject(this ITypeSymbol? type, SemanticModelAdapter? model = null)
    {
        for (var current = type; current != null; current = current.BaseType)
        {
            if (current.Name == UnityObjectClass && current.ContainingNamespace?.ToDisplayString() == UnityEngineNamespace)
                return true;
        }
        return false;
    }

    /// <summary>
    /// True for the UnityEngine namespace and the namespaces inside it (UnityEngine.UI …).
    /// </summary>
    public static bool IsUnityNamespace(INamespaceSymbol? ns)
    {
        for (var current = ns; current is { IsGlobalNamespace: false }; current = current.ContainingNamespace)
        {
            if (current.ContainingNamespace is { IsGlobalNamespace: true } && current.Name == UnityEngineNamespace)
                return true;
        }
        return false;
    }
}
