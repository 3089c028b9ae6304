/*
 * Builds new tuples whose items appear in reverse order, for arities two through five, leaving the
 * given tuple unchanged.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System;

namespace BelraVex.ObmeRix.Analyzer.Core.Utils;

internal static class TupleExtension
{
    /// <summary>
    /// A null tuple throws when its items are read.
    /// </summary>
    public static Tuple<T, T> Inverse<T>(this Tuple<T, T> obj)
    {
        return new Tuple<T, T>(obj.Item2, obj.Item1);
    }

    /// <summary>
    /// With three items the middle one stays put: (a, b, c) becomes (c, b, a).
    /// </summary>
    public static Tuple<T, T, T> Inverse<T>(this Tuple<T, T, T> obj)
    {
        return new Tuple<T, T, T>(obj.Item3, obj.Item2, obj.Item1);
    }

    public static Tuple<T, T, T, T> Inverse<T>(this Tuple<T, T, T, T> obj)
    {
        return new Tuple<T, T, T, T>(obj.Item4, obj.Item3, obj.Item2, obj.Item1);
    }

    public static Tuple<T, T, T, T, T> Inverse<T>(this Tuple<T, T, T, T, T> obj)
    {
        return new Tuple<T, T, T, T, T>(obj.Item5, obj.Item4, obj.Item3, obj.Item2, obj.Item1);
    }
}
