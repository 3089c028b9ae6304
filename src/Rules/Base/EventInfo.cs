/*
 * Layered event interfaces: each exposes a syntax-node site; derived ones add a symbol, then a
 * float local frequency.
 */
using Microsoft.CodeAnalysis;

namespace BelraVex.ObmeRix.Rules.Base
{
	public interface IEventInfo
	{
		SyntaxNode Site { get; }
	}

	public interface IPerformanceDegradationWhenAccessingCommon : IEventInfo
	{
		ISymbol SiteSymbol { get; }
	}

	public interface IPerformanceDegradationNotInterproc : IPerformanceDegradationWhenAccessingCommon, IEventInfo
	{
		float LocalFrequency { get; }
	}
}
