/*
 * Holds a boxed value in a mutable wrapper and tests whether a value equals its type's default,
 * creating a zero instance for value types so boxed generic arguments compare correctly.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System;

namespace BelraVex.ObmeRix.Analyzer.Core.Utils
{
    public class IntegerVariableWrapper
    {
        public object Value;

        public IntegerVariableWrapper(object value)
        {
            Value = value;
        }
    }

    internal static class ObjectExtensions
    {
        public static bool IsEqualsDefault<T>(this T val)
        {
            if (val == null)
                return true;
            var type = val.GetType();
            return val.Equals(type.IsValueType ? Activator.CreateInstance(type) : default(T));
        }
    }

}
