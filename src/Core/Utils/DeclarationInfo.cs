using System.Collections.Generic;
using Microsoft.CodeAnalysis;
using AccessChain = BelraVex.ObmeRix.Analyzer.Core.Utils.SyntaxNodeUtils.AccessChain;

namespace BelraVex.ObmeRix.Core.Utils;

/// <summary>
/// What a declaration (method, property, accessor, constructor, local function or lambda) does
/// with the variables it can reach, as DeclarationInfoCollector finds it.
/// </summary>
public class DeclarationInfo
{
    /// <summary>
    /// The variables its result (returned or expression-bodied value) is computed from, each with
    /// the access chains through which it is read.
    /// </summary>
    public Dictionary<ISymbol, List<AccessChain>> Dependencies { get; } = new(SymbolEqualityComparer.Default);

    /// <summary>
    /// Where it changes (or may change) each variable: the changing node, the access chains of
    /// the changed expression, and how it changes.
    /// </summary>
    public Dictionary<ISymbol, List<(SyntaxReference, List<AccessChain>, ValueChangeFlags)>> ChangePositionsOfDependencies { get; } =
        new(SymbolEqualityComparer.Default);

    /// <summary>
    /// It calls a random number or GUID generator, so it may return a new value on every call.
    /// </summary>
    public bool HasRandomMethodInvocation { get; set; }

    /// <summary>
    /// The calls in it that start work on another thread.
    /// </summary>
    public ICollection<SyntaxReference> ThreadingInvocationsInsideDeclaration { get; } = new List<SyntaxReference>();
}
