using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;

namespace BelraVex.ObmeRix.Core.VirtualValues;

/// <summary>
/// Finds the member and element accesses of a condition whose owners the evaluation of the
/// condition dereferences (x in x.Length > 0 and in x[0] == 1): past the condition those owners
/// are not null. Accesses after ?., inside nameof and inside lambdas are left out, and so are
/// the members that can be read on null (Nullable members, extension calls).
/// </summary>
public class OwnersNotNullCollector
{
    private readonly SemanticModelAdapter _model;
    private readonly SyntaxNode _root;

    public OwnersNotNullCollector(SemanticModelAdapter model, SyntaxNode root)
    {
        _model = model;
        _root = root;
    }

    public List<ExpressionSyntax> Collect()
    {
        if (_root is null)
        {
            return new List<ExpressionSyntax>();
        }

        return _root.DescendantNodesAndSelf(node => node is not AnonymousFunctionExpressionSyntax)
                    .Where(node => node is MemberAccessExpressionSyntax or ElementAccessExpressionSyntax)
                    .Cast<ExpressionSyntax>()
                    .Where(access => !access.IsInsideNameof()
                                     && !access.Ancestors().TakeWhile(a => a != _root.Parent)
                                               .Any(a => a is ConditionalAccessExpressionSyntax conditional && conditional.WhenNotNull.Span.Contains(access.Span))
                                     && !(access is MemberAccessExpressionSyntax memberAccess && _model.IsNullableMemberOrExtensionMethod(memberAccess)))
                    .ToList();
    }
}
