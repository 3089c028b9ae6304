/*
 * One shared, mutable dictionary from integer keys to strings, starting empty.
 */
using System.Collections.Generic;

namespace BelraVex.ObmeRix.CommonTypes
{
	public class SecurityRelatedIssuesMapping
	{
		public static readonly Dictionary<int, string> Mapping = new();
	}
}
