using System.Collections;
using System.Collections.Generic;

namespace BelraVex.ObmeRix.Core.VirtualValues
{
	/// <summary>
	/// A live, read-only view of the items of one kind in a list: it enumerates the items of the
	/// source list that are of type T, in list order, without copying them.
	/// </summary>
	public class ListEnumerable<T> : IReadOnlyCollection<T>
	{
		private readonly IList _source;

		public ListEnumerable(IList source)
		{
			_source = source;
		}

		public int Count
		{
			get
			{
				int count = 0;
				foreach (var item in _source)
				{
					if (item is T)
					{
						count++;
					}
				}

				return count;
			}
		}

		public IEnumerator<T> GetEnumerator()
		{
			// Indexed so that a variable appended while enumerating is seen, and no
			// "collection modified" exception stops the walk.
			for (int i = 0; i < _source.Count; i++)
			{
				if (_source[i] is T item)
				{
					yield return item;
				}
			}
		}

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}
}
