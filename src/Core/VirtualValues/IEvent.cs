/*
 * An event tied to syntax: a settable originating node and a read-only site node, either of which
 * may be null. It can also be cloned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace BelraVex.ObmeRix.Core.VirtualValues;

public interface IEvent {
    SyntaxNode? OriginatingNode { get; set; }
    SyntaxNode? Site { get; }

    IEvent Clone();
}
