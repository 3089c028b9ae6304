using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;

namespace BelraVex.ObmeRix.Core.VirtualValues;

/// <summary>
/// The static contexts given to pieces of code while they are walked: a node inside a piece
/// with a context has that context too, until the piece's contexts are removed.
/// </summary>
public class ContextManager
{
    private readonly Dictionary<SyntaxNode, List<StaticContext>> _contexts = new();

    public void AddNodeContext(SyntaxNode node, StaticContext context)
    {
        if (node is null)
        {
            return;
        }

        if (!_contexts.TryGetValue(node, out var contexts))
        {
            contexts = new List<StaticContext>();
            _contexts.Add(node, contexts);
        }

        contexts.Add(context);
    }

    public void RemoveNodeContexts(SyntaxNode node)
    {
        if (node is not null)
        {
            _contexts.Remove(node);
        }
    }

    /// <summary>
    /// True when the node, or a piece that holds it, has a context that passes the predicate.
    /// </summary>
    public bool IsNodeInsideContext(SyntaxNode node, Func<StaticContext, bool> predicate)
    {
        return _contexts.Any(kvp => (kvp.Key == node || kvp.Key.Contains(node)) && kvp.Value.Any(predicate));
    }
}
