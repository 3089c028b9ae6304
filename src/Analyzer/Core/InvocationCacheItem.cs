/*
 * Caches analysis results for calls to one member, keyed by interned argument values plus the
 * receiver value. Lookups try an exact key first. Once the cache holds more than 50 keys, a
 * one-time check may collapse it so that the first entry answers every call whose arguments fit a
 * wildcard pattern. While collapsed, AddResultForValues stores nothing.
 */
using BelraVex.ObmeRix.Core.VirtualValues;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace BelraVex.ObmeRix.Analyzer.Core
{
    public class InvocationCacheItem
    {
        private ConcurrentDictionary<(IList<IVirtualValue> Values, MemberContainingValue This), ConcurrentBag<InvocationResults>> InvocationResults { get; }
        /// <summary>
        /// Null means the collapse check is pending, and true means misses fall back to the first
        /// entry. False is final, since only the true branch ever resets it.
        /// </summary>
        private bool? _overflown = null;
        /// <summary>
        /// Per position, this holds the value that all cached keys share, or null where they differ
        /// and any argument matches.
        /// </summary>
        private List<IVirtualValue> _overflowPattern = null;

        public InvocationCacheItem(IList<IVirtualValue> argValues, MemberContainingValue thisValue, ConcurrentBag<InvocationResults> results, ConcurrentDictionary<IVirtualValue, IVirtualValue> virtualValuesInternTable)
        {
            VirtualValuesInternTable = virtualValuesInternTable;

            InvocationResults = new(VirtualValuesComparer.Instance);

            // GetOrAdd(val, val) replaces each argument with the equal instance already in the
            // shared table, adding it if absent. When SelectOrNull yields null, an empty list is
            // stored instead.
            InvocationResults.TryAdd((argValues.SelectOrNull(val => VirtualValuesInternTable.GetOrAdd(val, val)) ?? new(), thisValue), results);
        }

        public bool TryGetResultForValues(IList<IVirtualValue> argValues, MemberContainingValue thisValue, out ConcurrentBag<InvocationResults> results)
        {
            if (InvocationResults.TryGetValue((argValues, thisValue), out results))
                return true;

            if (!_overflown.HasValue && InvocationResults.Count > 50)
            {
                var res = InvocationResults.SelectMany(res => res.Value).ToList();
                if (!res.Any())
                    _overflown = true;
                else
                {
                    var first = res.First();
                    var all = true;
                    foreach (var res2 in res.Skip(1))
                    {
                        // Consecutive results must share throw variables and container and carry
                        // no parameter annotations. One disagreement rules out collapsing.
                        if (!VirtualVariableComparer.Instance.Equals(res2.ThrowVariables.ToList(), first.ThrowVariables.ToList())
                            || !res2.Container.Equals(first.Container)
                            || res2.ParameterAnnotations.Count > 0
                            || first.ParameterAnnotations.Count > 0)
                        {
                            all = false;
                            break;
                        }
                        first = res2;
                    }

                    List<IVirtualValue> pattern = null;
                    if (all)
                    {
                        pattern = InvocationResults.Keys.First().Values.ToList();

                        foreach (var argValues2 in InvocationResults.Keys.Skip(1))
                        {
                            for (int i = 0; i < argValues2.Values.Count; i++)
                            {
                                var val = argValues2.Values[i];
                                // A differing position becomes a wildcard, and positions past the
                                // pattern's end are ignored. Keys (a, b) and (a, c) give [a,
                                // null].
                                if (pattern.Count >= i + 1
                                    && !val.Equals(pattern[i]))
                                    pattern[i] = null;
                            }
                            if (!pattern.Any(arg => arg != null))
                            {
                                pattern = null;
                                break;
                            }
                        }
                    }
                    // Collapse also needs at least one fixed pattern value in the Set state. For
                    // [a, null], a must be Set.
                    _overflown = all && pattern != null && pattern.Any(patternVar => patternVar != null && patternVar.State == VirtualState.Set);
                    _overflowPattern = pattern;
                }
            }

            if (_overflown == true)
            {
                bool mismatch = false;
                var patterns = _overflowPattern?.ToList();
                if (patterns != null)
                    for (int i = 0; i < patterns.Count; i++)
                    {
                        if (argValues.Count < i + 1)
                            break;
                        // Null entries match anything, and comparison stops at the shorter of the
                        // pattern and the arguments.
                        if (patterns[i] != null && !patterns[i].Equals(argValues[i]))
                        {
                            mismatch = true;
                            break;
                        }
                    }

                if (mismatch)
                {
                    // A mismatch clears the decision, so the next miss with more than 50 keys
                    // re-runs the check against the current keys.
                    _overflown = null;
                    _overflowPattern = null;
                    return false;
                }

                results = InvocationResults.First().Value;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns true without storing anything while collapsed. Otherwise it returns false if an
        /// equal key already exists, leaving the stored bag unchanged.
        /// </summary>
        public bool AddResultForValues(IList<IVirtualValue> argValues, MemberContainingValue thisValue, ConcurrentBag<InvocationResults> results)
            => _overflown == true || InvocationResults.TryAdd((argValues.SelectOrNull(val => VirtualValuesInternTable.GetOrAdd(val, val)) ?? new(), thisValue), results);

        private ConcurrentDictionary<IVirtualValue, IVirtualValue> VirtualValuesInternTable { get; }
    }
}
