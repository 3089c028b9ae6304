/*
 * Treats two analysis tasks as equal when their SourceFilePath values match under the injected
 * string comparer, so hashed collections of tasks deduplicate by file path.
 */
using System;
using System.Collections.Generic;

namespace BelraVex.ObmeRix;

public class AnalysisTaskEqualityComparer : IEqualityComparer<IAnalysisTask>
{
    public IEqualityComparer<string> Comparer { get; }

    public AnalysisTaskEqualityComparer(IEqualityComparer<string> comparer) => Comparer = comparer;

    public bool Equals(IAnalysisTask x, IAnalysisTask y)
    {
        // The same reference counts as equal, including both being null, before the null check
        // runs.
        if (ReferenceEquals(x, y))
        {
            return true;
        }
        
        if (x is null || y is null)
        {
            return false;
        }

        return Comparer.Equals(x.SourceFilePath, y.SourceFilePath);
    }

    public int GetHashCode(IAnalysisTask obj) => Comparer.GetHashCode(obj.SourceFilePath);
}
