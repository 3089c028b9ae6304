/*
 * Makes two syntax nodes equal when the shared similarity check, run against the stored semantic
 * model, finds them alike by value.
 */
using System;
using System.Linq;
using System.Threading;
using Microsoft.CodeAnalysis;
using System.Collections.Generic;

namespace BelraVex.ObmeRix.Analyzer.Core.Utils;

internal class EqualityNodeComparer : IEqualityComparer<SyntaxNode>
{
    private SemanticModelAdapter Model { get; }

    public EqualityNodeComparer(SemanticModelAdapter model)
    {
        Model = model;
    }

    public bool Equals(SyntaxNode? x, SyntaxNode? y)
    {
        return SyntaxNodeUtils.CheckNodesSimilarity(Model, x, y, SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways);
    }

    /// <summary>
    /// A constant hash keeps value-equal nodes in one bucket, so hashed lookups call Equals on
    /// every entry there.
    /// </summary>
    public int GetHashCode(SyntaxNode obj)
    {
        return 1;
    }
}
