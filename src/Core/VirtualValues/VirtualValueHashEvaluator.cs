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
			// The value from Increment is exact even if another thread increments at the same time.
			return Interlocked.Increment(ref hash);
		}
	}
}
