/*
 * Exception helpers that search the InnerException chain for a type one link at a time, and pick
 * the first matching item in an AggregateException's inner list.
 */
using System;
using System.Linq;

namespace BelraVex.ObmeRix
{
	static class ExceptionExtensions
	{
		internal static bool AnyOfInnerExceptions<T>(this Exception e)
		{
			var innerException = e?.InnerException;
			return
				 innerException != null &&
				(
					innerException is T ||
					innerException.AnyOfInnerExceptions<T>()
				);
		}

		internal static T FirstInnerException<T>(this AggregateException e, Func<T, bool> predicate) where T : Exception
		{
			var e2 = e.InnerExceptions;
			return e2 == null ? null : e2.OfType<T>().FirstOrDefault(predicate);
		}
	}
}
