using System.Collections.Generic;

namespace BelraVex.ObmeRix.Analyzer.Core.Walkers
{
    /// <summary>
    /// The values kept on one VisitInfo, keyed by their owner (a rule instance or one of the walker's
    /// taggers). A key that is set, even to null, hides the same key of the enclosing visits from
    /// VisitInfoContainer.GetLastTag.
    /// </summary>
    public class VisitInfoTag
    {
        private Dictionary<object, object> _values;

        /// <summary>
        /// Marks the key as set, with no value of its own.
        /// </summary>
        public void Set(object key) => Set(key, true);

        public void Set(object key, object value) => (_values ??= new Dictionary<object, object>())[key] = value;

        public bool Contains(object key) => _values != null && _values.ContainsKey(key);

        public T Get<T>(object key) where T : class
            => _values != null && _values.TryGetValue(key, out var value) ? value as T : null;

        public T? GetNullable<T>(object key) where T : struct
            => _values != null && _values.TryGetValue(key, out var value) && value is T t ? t : null;
    }
}
