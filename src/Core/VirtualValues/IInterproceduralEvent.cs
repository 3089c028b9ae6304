/*
 * Contract for an event with a settable originating syntax node, a read-only site node, and
 * cloning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.CodeAnalysis;

namespace BelraVex.ObmeRix.Core.VirtualValues
{
	public interface IInterproceduralEvent
	{
		SyntaxNode OriginatingNode { get; set; }

		SyntaxNode Site { get; }

		IInterproceduralEvent Clone();
	}
}
