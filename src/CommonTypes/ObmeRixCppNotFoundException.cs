/*
 * Serializable exception type whose only constructor takes a message.
 */
using System;

namespace BelraVex.ObmeRix.CommonTypes
{
	[Serializable]
	public class ObmeRixCppNotFoundException : Exception
	{
		public ObmeRixCppNotFoundException(string message) : base(message)
		{
		}
	}
}
