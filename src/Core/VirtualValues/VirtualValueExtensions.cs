/*
 * Adds query helpers over IVirtualValue.Annotations that select annotations by enum kind and
 * value. A query can be narrowed to an originating node and to the exact runtime type of the
 * annotation's ValueAtSite. Parameter and null-suppression checks are built on top of these
 * queries.
 */
using System.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;

namespace BelraVex.ObmeRix.Core.VirtualValues
{
    public static class VirtualValueExtensions
    {
        public static bool ContainsAnnotation<T>(this IVirtualValue value, T type)
            where T : Enum
        {
            // OfType keeps only annotations whose enum is T, and Equals compares the boxed enum
            // values because == is not available on a generic T.
            return value.Annotations.OfType<VariableAnnotation<T>>().Any(annotation => Equals(annotation.Type, type));
        }

        public static bool IsNullSuppressedValue(this ReferenceVirtualValue value, bool considerPotentialNullOnly = true)
        {
            // With the default of true, a value not marked as potentially null returns false even
            // if it carries a NullSuppressed annotation. Passing false checks the annotation
            // alone.
            if (considerPotentialNullOnly && !value.IsPotentialNull)
            {
                return false;
            }

            if (value.ContainsAnnotation(OriginType.NullSuppressed))
            {
                return true;
            }

            return false;
        }

        public static bool IsConnectedWithParameter(this IVirtualValue? value, SyntaxNode? parameter)
        {
            if (value is null)
                return false;

            // A value counts as connected when a Parameter annotation or any TaintedObject
            // annotation originates at this node. Nodes are compared with ==, so a null parameter
            // matches annotations with no originating node.
            if (value.ContainsAnnotation(OriginType.Parameter, parameter))
            {
                return true;
            }

            foreach (var taintedAnn in value.FindAnnotations(OriginType.TaintedObject))
            {
                if (taintedAnn.OriginatingNode == parameter)
                    return true;
            }

            return false;
        }

        public static bool ContainsAnnotation<T>(this IVirtualValue value, T type, SyntaxNode? originatingNode)
            where T : Enum
        {
            return value.Annotations.OfType<VariableAnnotation<T>>()
                         .Any(annotation => Equals(annotation.Type, type) && annotation.OriginatingNode == originatingNode);
        }

        public static IEnumerable<VariableAnnotation<T>> FindAnnotations<T>(this IVirtualValue value, T type, Type? valueAtSiteType = null)
            where T : Enum
        {
            // The type filter is exact, so subclasses of valueAtSiteType do not match, and
            // annotations with a null ValueAtSite are excluded whenever a type is given. The
            // result is lazy and reads Annotations each time it is enumerated.
            return value.Annotations.OfType<VariableAnnotation<T>>()
                         .Where(annotation => Equals(annotation.Type, type) && (valueAtSiteType == null || (annotation.ValueAtSite != null && valueAtSiteType == annotation.ValueAtSite.GetType())));
        }

        public static VariableAnnotation<T>? FindAnnotation<T>(this IVirtualValue value, T type, Type? valueAtSiteType = null)
            where T : Enum
        {
            return value.Annotations.OfType<VariableAnnotation<T>>()
                         .FirstOrDefault(annotation => Equals(annotation.Type, type) && (valueAtSiteType == null || (annotation.ValueAtSite != null && valueAtSiteType == annotation.ValueAtSite.GetType())));
        }

        public static VariableAnnotation<T>? FindAnnotation<T>(this IVirtualValue value, T type, SyntaxNode? originatingNode, Type? valueAtSiteType = null)
            where T : Enum
        {
            // Returns the first annotation that matches the kind, the originating node and the
            // optional ValueAtSite type, or null when none does.
            return value.Annotations.OfType<VariableAnnotation<T>>()
                         .FirstOrDefault(annotation => Equals(annotation.Type, type) && annotation.OriginatingNode == originatingNode && (valueAtSiteType == null || (annotation.ValueAtSite != null && valueAtSiteType == annotation.ValueAtSite.GetType())));
        }
    }
}
