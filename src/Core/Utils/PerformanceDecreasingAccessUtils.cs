/*
 * Tells whether a Roslyn method or property symbol is a game-engine member that builds a new array
 * on each access or one that searches the scene or components. It looks up the pair of the
 * declaring type's display name and the member's name in one of four fixed sets. The public checks
 * differ only in which set they use, and the two property checks first resolve a member-access
 * node to a symbol. Lookup is exact and case-sensitive, and a null symbol or one with no
 * containing type never matches.
 */
using System.Collections.Generic;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;

namespace BelraVex.ObmeRix.Core.Utils;

/// <summary>
/// The game-engine members that are costly to reach from frequently executed code: those that
/// build a new array on every access, and those that search the scene or the object's
/// components.
/// </summary>
public static class PerformanceDecreasingAccessUtils
{
    // Containing type (full name) and member name.
    private static readonly HashSet<(string Type, string Member)> _propertiesCreatingNewArray =
    [
        ("UnityEngine.Mesh", "vertices"), ("UnityEngine.Mesh", "normals"), ("UnityEngine.Mesh", "tangents"),
        ("UnityEngine.Mesh", "uv"), ("UnityEngine.Mesh", "uv2"), ("UnityEngine.Mesh", "colors"), ("UnityEngine.Mesh", "colors32"),
        ("UnityEngine.Mesh", "triangles"), ("UnityEngine.Mesh", "boneWeights"), ("UnityEngine.Mesh", "bindposes"),
        ("UnityEngine.Renderer", "materials"), ("UnityEngine.Renderer", "sharedMaterials"),
        ("UnityEngine.Input", "touches"), ("UnityEngine.Input", "accelerationEvents"),
    ];

    /// <summary>
    /// Matched by name alone, so every overload of a listed method, generic or not, counts.
    /// </summary>
    private static readonly HashSet<(string Type, string Member)> _methodsCreatingNewArray =
    [
        ("UnityEngine.Component", "GetComponents"), ("UnityEngine.Component", "GetComponentsInChildren"), ("UnityEngine.Component", "GetComponentsInParent"),
        ("UnityEngine.GameObject", "GetComponents"), ("UnityEngine.GameObject", "GetComponentsInChildren"), ("UnityEngine.GameObject", "GetComponentsInParent"),
        ("UnityEngine.Object", "FindObjectsOfType"), ("UnityEngine.GameObject", "FindGameObjectsWithTag"),
        ("UnityEngine.Mesh", "GetIndices"), ("UnityEngine.Mesh", "GetTriangles"),
    ];

    private static readonly HashSet<(string Type, string Member)> _heavyProperties =
    [
        ("UnityEngine.Camera", "main"), ("UnityEngine.Camera", "allCameras"),
    ];

    private static readonly HashSet<(string Type, string Member)> _heavyMethods =
    [
        ("UnityEngine.GameObject", "Find"), ("UnityEngine.GameObject", "FindWithTag"), ("UnityEngine.GameObject", "FindGameObjectWithTag"),
        ("UnityEngine.Object", "FindObjectOfType"), ("UnityEngine.Component", "GetComponent"), ("UnityEngine.GameObject", "GetComponent"),
        ("UnityEngine.Component", "GetComponentInChildren"), ("UnityEngine.GameObject", "GetComponentInChildren"),
        ("UnityEngine.Component", "SendMessage"), ("UnityEngine.GameObject", "SendMessage"), ("UnityEngine.GameObject", "AddComponent"),
    ];

    public static bool IsMethodThatCreatesNewArray(IMethodSymbol? method) => IsListed(method, _methodsCreatingNewArray);

    public static bool IsHeavyMethod(IMethodSymbol? method) => IsListed(method, _heavyMethods);

    /// <summary>
    /// Any symbol that is not a property, such as a field or a method group, becomes null after the
    /// cast and so gives false.
    /// </summary>
    public static bool IsPropertyThatCreatesNewArray(SemanticModelAdapter model, MemberAccessExpressionSyntax node) =>
        IsListed(model.GetSymbol(node) as IPropertySymbol, _propertiesCreatingNewArray);

    public static bool IsHeavyProperty(SemanticModelAdapter model, MemberAccessExpressionSyntax node) =>
        IsListed(model.GetSymbol(node) as IPropertySymbol, _heavyProperties);

    private static bool IsListed(ISymbol? member, HashSet<(string Type, string Member)> list)
    {
        // Reached with null whenever the property casts fail or a caller passes no method.
        if (member is null)
            return false;

        // A generic or reduced method is looked up by its declaration, and an inherited member by
        // the type that declares it.
        var name = (member as IMethodSymbol)?.ReducedFrom?.Name ?? member.Name;
        // For example, a call to mesh.GetTriangles(0) gives the pair ("UnityEngine.Mesh",
        // "GetTriangles"), which is in the set of methods that create arrays, so the result is
        // true.
        var containingType = member.OriginalDefinition.ContainingType;
        return containingType is not null && list.Contains((containingType.ToDisplayString(), name));
    }
}
