using System.Threading;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;

namespace BelraVex.ObmeRix.Core.VirtualValues;

/// <summary>
/// Walks one block on its own from a given state: the block's container is that state itself
/// (BeforeProcessBlock gives it unchanged when this evaluator has one visit record).
/// </summary>
public class StandaloneBlockEvaluator : BlockVirtualValuesEvaluator
{
    public StandaloneBlockEvaluator(SemanticModelAdapter model, BlockSyntax block, VirtualValuesContainer container,
        CancellationToken cancellationToken = default)
        : base(model, block, cancellationToken, container)
    {
    }
}
