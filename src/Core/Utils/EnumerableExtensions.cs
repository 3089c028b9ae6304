using System;
using System.Collections.Generic;
using System.Linq;

namespace BelraVex.ObmeRix
{
	public static class EnumerableExtensions
	{
		/// <summary>
		/// Select into a new list, or null when the source itself is null.
		/// </summary>
		public static List<TResult>? SelectOrNull<TSource, TResult>(this IEnumerable<TSource>? source, Func<TSource, TResult> selector)
		{
			return source?.Select(selector).ToList();
		}

		/// <summary>
		/// Filter and select into a new list, or null when the source itself is null.
		/// </summary>
		public static List<TResult>? WhereAndSelectOrNull<TSource, TResult>(this IEnumerable<TSource>? source,
			Func<TSource, bool> predicate, Func<TSource, TResult> selector)
		{
			return source?.Where(predicate).Select(selector).ToList();
		}
	
		/// <summary>
		/// Filter into a new list, or null when the source itself is null.
		/// </summary>
		public static List<T>? WhereOrNull<T>(this IEnumerable<T>? source, Func<T, bool> predicate)
		{
			return source?.Where(predicate).ToList();
		}

		/// <summary>
		/// Filter; a null source gives an empty sequence.
		/// </summary>
		public static IEnumerable<T> WhereOrEmpty<T>(this IEnumerable<T>? source, Func<T, bool> predicate)
		{
			return source?.Where(predicate) ?? Enumerable.Empty<T>();
		}

		/// <summary>
		/// True when the sequence has exactly count items; it reads at most count + 1 of them.
		/// </summary>
		public static bool CountEqualTo<T>(this IEnumerable<T> source, int count)
		{
			if (source is ICollection<T> collection)
			{
				return collection.Count == count;
			}

			return source.Take(count + 1).Count() == count;
		}

		/// <summary>
		/// True when more than count items of the sequence are of type TOfType; it stops reading
		/// as soon as that is known.
		/// </summary>
		public static bool CountOfTypeGreaterThan<TOfType>(this System.Collections.IEnumerable source, int count)
		{
			int seen = 0;
			foreach (var item in source)
			{
				if (item is TOfType && ++seen > count)
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// A hash of the items in order; equal sequences give equal hashes.
		/// </summary>
		public static int GetCollectionHashCode<T>(this IEnumerable<T> source)
		{
			var hash = new HashCode();
			foreach (var item in source)
			{
				hash.Add(item);
			}

			return hash.ToHashCode();
		}
	}
}
