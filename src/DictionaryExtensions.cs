/*
 * Small IDictionary helpers. One compares two dictionaries by content without regard to order. The
 * other two look up the key first and call Add only when the key is absent.
 */
using System.Collections.Generic;

namespace BelraVex.ObmeRix
{
	static class DictionaryExtensions
	{
		public static bool EqualsByContent<TKey, TValue>(
			this IDictionary<TKey, TValue> first,
			IDictionary<TKey, TValue> second,
			IEqualityComparer<TValue> valueComparer = null)
		{
			// The same reference, including both being null, counts as equal before any null
			// check.
			if (first == second)
				return true;
			if (first == null || second == null)
				return false;
			// When the counts are equal, finding each key of first in second is enough, so no
			// reverse pass over second is made.
			if (first.Count != second.Count)
				return false;

			valueComparer = valueComparer ?? EqualityComparer<TValue>.Default;

			foreach (var kvp in first)
			{
				TValue secondValue;
				if (!second.TryGetValue(kvp.Key, out secondValue))
					return false;
				if (!valueComparer.Equals(kvp.Value, secondValue))
					return false;
			}

			return true;
		}

		public static void AddOrUpdate<TKey, TValue>(this IDictionary<TKey, TValue> @this, TKey key, TValue newValue, System.Action<TValue, TValue> valueUpdater)
		{
			if (@this.ContainsKey(key))
			{
				// For an existing key the dictionary entry is not replaced. valueUpdater receives
				// the stored value and the new one and must change the stored value itself.
				valueUpdater(@this[key], newValue);
				return;
			}

			@this.Add(key, newValue);
		}

		public static TValue GetOrAdd<TKey, TValue>(this IDictionary<TKey, TValue> @this, TKey key, System.Func<TKey, TValue> valueFactory)
		{
			if (@this.ContainsKey(key))
				return @this[key];

			var value = valueFactory(key);
			@this.Add(key, value);
			return value;
		}
	}
}
