using System.Collections.Generic;
using Microsoft.CodeAnalysis;

namespace BelraVex.ObmeRix.Analyzer.Core;

/// <summary>
/// One method on a thread's stack of interprocedural evaluations. When a recursion is found, the
/// items of the stack get the chain from themselves to the recursive call and the full chain.
/// </summary>
public class InvocationStackItem
{
    public ISymbol InvokingMethod { get; }

    public Stack<ISymbol>? StackToCurrentInvocation { get; set; }

    public List<ISymbol>? FullRecursionStack { get; set; }

    public InvocationStackItem(ISymbol invokingMethod, Stack<ISymbol>? stackToCurrentInvocation, List<ISymbol>? fullRecursionStack)
    {
        InvokingMethod = invokingMethod;
        StackToCurrentInvocation = stackToCurrentInvocation;
        FullRecursionStack = fullRecursionStack;
    }
}
