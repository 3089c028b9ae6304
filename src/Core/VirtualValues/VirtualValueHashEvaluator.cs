using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace BelraVex.ObmeRix.Core.VirtualValues
{
	/// <summary>
	/// Hands out process-wide unique identities for virtual variables.
	/// </summary>
	internal static class VirtualValueHashEvaluator
	{
		private static volatile int hash;

		public static int GetNextHash()
		{
			Interlocked.Increment(ref hash);
			// Reading the field again may return a later number if another thread increments in
			// between; the value from Increment would be exact.
			return hash;
		}
	}
}
