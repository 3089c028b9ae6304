using System.Linq;
using System.Threading;
using Microsoft.CodeAnalysis;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Core.VirtualValues;

/// <summary>
/// A walker that tracks the values of one piece of code (a loop, a for header, the body of a
/// called method) apart from the walk of the file: it calls no rule, and its state starts from
/// the container it is given. Subclasses hand their own processor to the walker.
/// </summary>
public abstract class BlockVirtualValuesEvaluator : CSharpRulesWalker
{
    protected BlockVirtualValuesEvaluator(SemanticModelAdapter model, CancellationToken cancellationToken)
        : base(model, cancellationToken)
    {
        VirtualValuesProcessor = new VirtualValuesProcessor(model, VisitInfoContainer, false, this);
    }

    protected BlockVirtualValuesEvaluator(SemanticModelAdapter model, SyntaxNode node, CancellationToken cancellationToken = default)
        : this(model, node, cancellationToken, null)
    {
    }

    /// <summary>
    /// The walk starts at node, with the values of initialValues (or none known).
    /// </summary>
    protected BlockVirtualValuesEvaluator(SemanticModelAdapter model, SyntaxNode node, CancellationToken cancellationToken,
        VirtualValuesContainer? initialValues)
        : base(model, node, cancellationToken)
    {
        var first = VisitInfoContainer.FirstOrDefault();
        if (first is not null)
        {
            first.VirtualValues = initialValues ?? first.VirtualValues ?? new VirtualValuesContainer();
        }

        VirtualValuesProcessor = new VirtualValuesProcessor(model, VisitInfoContainer, false, this);
    }

    /// <summary>
    /// Walks the node, tracking its values into the evaluator's state.
    /// </summary>
    public virtual void Evaluate(SyntaxNode node)
    {
        if (node is null || InterruptRequired)
        {
            return;
        }

        Visit(node);
    }
}
