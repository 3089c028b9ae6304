using System;
using System.Runtime.CompilerServices;
using Microsoft.CodeAnalysis;

namespace BelraVex.ObmeRix.Analyzer.Core.Utils;

/// <summary>
/// The display strings of symbols ("System.Nullable&lt;T&gt;.HasValue", "System.Collections.Generic"),
/// built once per symbol and thread: the rules compare them often. The analysis of each file
/// resets the cache of its thread.
/// </summary>
public static class SymbolNameCache
{
    [ThreadStatic]
    private static ConditionalWeakTable<ISymbol, string>? _cache;

    public static string? GetCachedSymbolString(this ISymbol? symbol)
    {
        if (symbol is null)
        {
            return null;
        }

        _cache ??= new ConditionalWeakTable<ISymbol, string>();
        return _cache.GetValue(symbol, s => s.ToDisplayString());
    }

    public static void ResetCacheForCurrentThread() => _cache = null;
}
