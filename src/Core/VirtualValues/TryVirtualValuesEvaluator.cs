using System.Collections.Generic;
using System.Threading;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Core.VirtualValues;

/// <summary>
/// Walks the finally block of a try statement on its own, from the state in which the finally
/// block is entered; the state at its end is left in TopVisitInfo.FinallyContainer.
/// </summary>
public class TryVirtualValuesEvaluator : BlockVirtualValuesEvaluator
{
    /// <summary>
    /// The record of the try statement that the walk starts from.
    /// </summary>
    public TryVisitInfo TopVisitInfo { get; }

    /// <summary>
    /// With resetAssignedVarsInFinally (the try block always leaves by a jump and no catch goes
    /// on), the values assigned before the finally block are not known in it.
    /// </summary>
    public TryVirtualValuesEvaluator(SemanticModelAdapter model, TryStatementSyntax tryStatement, CancellationToken cancellationToken,
        VirtualValuesContainer beforeFinallyContainer, bool resetAssignedVarsInFinally)
        : base(model, cancellationToken)
    {
        TopVisitInfo = new TryVisitInfo(VisitInfoContainer, model, tryStatement, null, false, null, resetAssignedVarsInFinally)
        {
            VirtualValues = beforeFinallyContainer,
            CatchContainers = new Dictionary<CatchClauseSyntax, VirtualValuesContainer>(),
            FinallyContainer = new VirtualValuesContainer(),
        };
        VisitInfoContainer.Add(TopVisitInfo);
    }
}

/// <summary>
/// The finally walk of a try statement met by a loop evaluator: its processor works in the loop
/// mode, as the loop evaluators' processors do.
/// </summary>
public class TryInsideLoopVirtualValuesEvaluator : TryVirtualValuesEvaluator
{
    public TryInsideLoopVirtualValuesEvaluator(SemanticModelAdapter model, TryStatementSyntax tryStatement, CancellationToken cancellationToken,
        VirtualValuesContainer beforeFinallyContainer, bool resetAssignedVarsInFinally)
        : base(model, tryStatement, cancellationToken, beforeFinallyContainer, resetAssignedVarsInFinally)
    {
        VirtualValuesProcessor = new VirtualValuesProcessor(model, VisitInfoContainer, true, this);
    }
}
