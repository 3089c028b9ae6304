using System;
using System.Collections.Generic;
using Microsoft.CodeAnalysis;

namespace BelraVex.ObmeRix.Core.VirtualValues;

/// <summary>
/// An annotation of one enum kind (an origin or a utilization event) attached to a value: where it
/// came from, the site that set it and the value it had there. Two annotations are equal when
/// their kind, nodes and site are equal, so sets and merges see copies as the same annotation.
/// </summary>
public class VariableAnnotation<T> : IVariableAnnotation where T : Enum
{
    public T Type { get; }

    /// <summary>
    /// Settable by kinds whose state moves to a new source (a Unity object's destroy state); kept
    /// out of the hash code for that reason.
    /// </summary>
    public SyntaxNode? OriginatingNode { get; protected set; }

    /// <summary>
    /// Settable: a parameter takes over the annotations of its argument with itself as the site.
    /// </summary>
    public SyntaxNode? Site { get; set; }

    public IVirtualValue? ValueAtSite { get; }

    public string TypeString => Type.ToString();

    public VariableAnnotation(T type, SyntaxNode? originatingNode, SyntaxNode? site, IVirtualValue? valueAtSite = null)
    {
        Type = type;
        OriginatingNode = originatingNode;
        Site = site;
        ValueAtSite = valueAtSite;
    }

    public virtual IVariableAnnotation Copy() => new VariableAnnotation<T>(Type, OriginatingNode, Site, ValueAtSite);

    public override bool Equals(object? obj)
    {
        if (ReferenceEquals(this, obj))
            return true;

        return obj is VariableAnnotation<T> other
               && other.GetType() == GetType()
               && EqualityComparer<T>.Default.Equals(Type, other.Type)
               && OriginatingNode == other.OriginatingNode
               && Site == other.Site;
    }

    public override int GetHashCode() => HashCode.Combine(GetType(), Type);

    public override string ToString() => $"{typeof(T).Name}.{TypeString} at {Site}";
}
