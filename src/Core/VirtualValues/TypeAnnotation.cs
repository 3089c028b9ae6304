using System.Collections.Generic;
using System.Linq;
using BelraVex.ObmeRix.Analyzer.Core;
using Microsoft.CodeAnalysis;

namespace BelraVex.ObmeRix.Core.VirtualValues;

/// <summary>
/// What is known of the runtime type of a reference value, per tested type (from 'is' and 'as'
/// checks): is it that type, not that type, possibly either, or neither (a contradiction, Empty).
/// A value holds at most one; merges combine the facts of both sides.
/// </summary>
public class TypeAnnotation : IVariableAnnotation
{
    private readonly Dictionary<ITypeSymbol, ObjectTypeInfo> _types;

    public TypeAnnotation()
    {
        _types = new Dictionary<ITypeSymbol, ObjectTypeInfo>(SymbolEqualityComparer.Default);
    }

    private TypeAnnotation(IEnumerable<KeyValuePair<ITypeSymbol, ObjectTypeInfo>> types) : this()
    {
        foreach (var (type, info) in types)
            _types[type] = info;
    }

    public SyntaxNode? OriginatingNode => null;

    public string TypeString => nameof(TypeAnnotation);

    /// <summary>
    /// "Type:Info" for every tested type, joined by commas.
    /// </summary>
    public string AllTypeInfo => string.Join(",", _types.Select(pair => $"{pair.Key.ToDisplayString()}:{pair.Value}"));

    public IVariableAnnotation Copy() => new TypeAnnotation(_types);

    /// <summary>
    /// The same tested types with nothing known of them, for a merge with a value that has none.
    /// </summary>
    public TypeAnnotation CopyWithDefaultValue() =>
        new(_types.Select(pair => new KeyValuePair<ITypeSymbol, ObjectTypeInfo>(pair.Key, ObjectTypeInfo.Unknown)));

    /// <summary>
    /// Merge of two paths: for each type, either side's fact may hold.
    /// </summary>
    public void AppendTypeUnion(TypeAnnotation other) => Merge(other, Or);

    /// <summary>
    /// Both sides' facts hold.
    /// </summary>
    public void AppendTypeIntersect(TypeAnnotation other) => Merge(other, And);

    public void AppendTypeOr(SemanticModelAdapter model, SyntaxNode typeNode, ObjectTypeInfo info) =>
        Append(model.GetTypeSymbol(typeNode), info, Or);

    public void AppendTypeAnd(SemanticModelAdapter model, SyntaxNode typeNode, ObjectTypeInfo info) =>
        Append(model.GetTypeSymbol(typeNode), info, And);

    /// <summary>
    /// The fact about the type itself; without one, a hint from the facts about related types
    /// (Possible when a derived type is known, PossibleNot when a base type is excluded) that
    /// CheckInParents makes exact.
    /// </summary>
    public ObjectTypeInfo GetInfoAboutType(ITypeSymbol typeSymbol)
    {
        if (_types.TryGetValue(typeSymbol, out var info))
            return info;
        if (_types.Any(pair => pair.Value == ObjectTypeInfo.IsType && IsDerivedFrom(pair.Key, typeSymbol)))
            return ObjectTypeInfo.Possible;
        if (_types.Any(pair => pair.Value == ObjectTypeInfo.NotType && IsDerivedFrom(typeSymbol, pair.Key)))
            return ObjectTypeInfo.PossibleNot;

        return ObjectTypeInfo.Unknown;
    }

    /// <summary>
    /// Adds what the facts about other types say of this one: a value that is a derived type is
    /// also of its base types, and a value that is not of a base type is of none of its derived
    /// types.
    /// </summary>
    public ObjectTypeInfo CheckInParents(ITypeSymbol typeSymbol)
    {
        var result = _types.TryGetValue(typeSymbol, out var known) ? known : ObjectTypeInfo.Unknown;
        foreach (var (type, info) in _types)
        {
            if (info == ObjectTypeInfo.IsType && IsDerivedFrom(type, typeSymbol))
                result = And(result, ObjectTypeInfo.IsType);
            else if (info == ObjectTypeInfo.NotType && IsDerivedFrom(typeSymbol, type))
                result = And(result, ObjectTypeInfo.NotType);
        }

        return result;
    }

    private static bool IsDerivedFrom(ITypeSymbol type, ITypeSymbol baseType)
    {
        for (var current = type; current is not null; current = current.BaseType)
        {
            if (SymbolEqualityComparer.Default.Equals(current, baseType))
                return true;
        }

        return type.AllInterfaces.Contains(baseType as INamedTypeSymbol, SymbolEqualityComparer.Default);
    }

    private void Append(ITypeSymbol? type, ObjectTypeInfo info, System.Func<ObjectTypeInfo, ObjectTypeInfo, ObjectTypeInfo> combine)
    {
        if (type is null)
            return;

        _types[type] = _types.TryGetValue(type, out var current) ? combine(current, info) : info;
    }

    private void Merge(TypeAnnotation other, System.Func<ObjectTypeInfo, ObjectTypeInfo, ObjectTypeInfo> combine)
    {
        foreach (var type in _types.Keys.Union(other._types.Keys, (IEqualityComparer<ITypeSymbol>)SymbolEqualityComparer.Default).ToList())
            _types[type] = combine(GetInfoAboutType(type), other.GetInfoAboutType(type));
    }

    /// <summary>
    /// How sure a fact is that the value is of the type: 2 certain, 1 possible, 0 unknown, and
    /// negative for "not of the type".
    /// </summary>
    private static int Weight(ObjectTypeInfo info) => info switch
    {
        ObjectTypeInfo.IsType => 2,
        ObjectTypeInfo.Possible => 1,
        ObjectTypeInfo.PossibleNot => -1,
        ObjectTypeInfo.NotType => -2,
        _ => 0
    };

    private static ObjectTypeInfo Or(ObjectTypeInfo left, ObjectTypeInfo right)
    {
        if (left == ObjectTypeInfo.Empty)
            return right;
        if (right == ObjectTypeInfo.Empty || left == right)
            return left;

        int l = Weight(left), r = Weight(right);
        if (l * r < 0)
            return ObjectTypeInfo.Unknown;

        return l + r > 0 ? ObjectTypeInfo.Possible : ObjectTypeInfo.PossibleNot;
    }

    private static ObjectTypeInfo And(ObjectTypeInfo left, ObjectTypeInfo right)
    {
        if (left == ObjectTypeInfo.Empty || right == ObjectTypeInfo.Empty)
            return ObjectTypeInfo.Empty;
        if (left == right)
            return left;

        int l = Weight(left), r = Weight(right);
        if (l * r == -4)
            return ObjectTypeInfo.Empty;
        if (System.Math.Abs(l) == 2)
            return left;
        if (System.Math.Abs(r) == 2)
            return right;
        if (l == 0)
            return right;
        if (r == 0)
            return left;

        return ObjectTypeInfo.Unknown;
    }
}
