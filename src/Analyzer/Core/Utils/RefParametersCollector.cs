using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace BelraVex.ObmeRix.Analyzer.Core.Utils;

/// <summary>
/// Finds the ref and out arguments passed in a full expression by the calls that run before the
/// target expression is reached (the calls that hold it, or that come before it).
/// </summary>
public class RefParametersCollector
{
    private readonly SyntaxNode _fullExpression;
    private readonly SyntaxNode _targetExpression;

    public RefParametersCollector(SyntaxNode fullExpression, SyntaxNode targetExpression)
    {
        _fullExpression = fullExpression;
        _targetExpression = targetExpression;
    }

    public List<ArgumentSyntax> Collect()
    {
        return _fullExpression.DescendantNodesAndSelf()
                              .OfType<ArgumentSyntax>()
                              .Where(argument => argument.RefKindKeyword.IsKindEqual(SyntaxKind.RefKeyword, SyntaxKind.OutKeyword))
                              .Where(argument => argument.SpanStart < _targetExpression.SpanStart || argument.Span.Contains(_targetExpression.Span))
                              .ToList();
    }
}
