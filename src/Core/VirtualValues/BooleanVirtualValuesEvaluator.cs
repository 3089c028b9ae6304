using System.Threading;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;

namespace BelraVex.ObmeRix.Core.VirtualValues;

/// <summary>
/// Works out whether a condition is always true or always false in a state of the tracked
/// variables: Evaluate gives true or false when the value is known, null when it is not.
/// </summary>
public class BooleanVirtualValuesEvaluator
{
    private readonly SemanticModelAdapter _model;
    private readonly ExpressionSyntax _expression;
    private readonly VirtualValuesContainer _container;
    private readonly bool _analyzeFullExpression;
    private readonly bool _descendOutOfInvocation;
    private readonly CancellationToken _cancellationToken;

    public BooleanVirtualValuesEvaluator(SemanticModelAdapter model, ExpressionSyntax expression, VirtualValuesContainer container)
        : this(model, expression, container, true, true, default)
    {
    }

    /// <summary>
    /// With analyzeFullExpression the expression is evaluated within the whole expression that
    /// holds it; with descendOutOfInvocation the evaluation may look past a call that holds it.
    /// </summary>
    public BooleanVirtualValuesEvaluator(SemanticModelAdapter model, ExpressionSyntax expression, VirtualValuesContainer container,
        bool analyzeFullExpression, bool descendOutOfInvocation, CancellationToken cancellationToken)
    {
        _model = model;
        _expression = expression;
        _container = container ?? new VirtualValuesContainer();
        _analyzeFullExpression = analyzeFullExpression;
        _descendOutOfInvocation = descendOutOfInvocation;
        _cancellationToken = cancellationToken;
    }

    public bool? Evaluate()
    {
        if (_expression is null)
        {
            return null;
        }

        var constant = _model.GetConstantValue(_expression);
        if (constant.HasValue && constant.Value is bool constantValue)
        {
            return constantValue;
        }

        var value = VirtualValuesUtils.GetBooleanVirtualValue(_model, _container, _expression, _analyzeFullExpression,
            _cancellationToken, _descendOutOfInvocation);
        return value.State == VirtualState.Set ? value.Value : null;
    }
}
