using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace BelraVex.ObmeRix.Analyzer.Core.Utils;

public static partial class SyntaxNodeUtils
{
    /// <summary>
    /// What the called method or local function of the source returns: the variable value info of
    /// each returned expression (its expression body, or the value of each of its returns, those of
    /// nested lambdas and local functions left out), and of each object that a returned member
    /// access is reached from. Nothing for a callee without source.
    /// </summary>
    public static IEnumerable<VariableValueInfo> GetVariableValueInfosFromReturns(SemanticModelAdapter model, InvocationExpressionSyntax invocation)
    {
        SyntaxNode? body = invocation.GetDeclaringSyntax(model) switch
        {
            BaseMethodDeclarationSyntax method => (SyntaxNode?)method.ExpressionBody?.Expression ?? method.Body,
            LocalFunctionStatementSyntax function => (SyntaxNode?)function.ExpressionBody?.Expression ?? function.Body,
            _ => null
        };

        if (body is null)
        {
            return [];
        }

        var returned = body is ExpressionSyntax expression
            ? [expression]
            : body.DescendantNodes(node => node == body || node is not (LambdaExpressionSyntax or LocalFunctionStatementSyntax or AnonymousMethodExpressionSyntax))
                  .OfType<ReturnStatementSyntax>()
                  .Select(statement => statement.Expression)
                  .OfType<ExpressionSyntax>();

        // A member access also gives the object it is reached from, down to the first one, so
        // "this.items" counts as handing out a part of this.
        var infos = new List<VariableValueInfo>();
        foreach (var value in returned)
        {
            for (var part = value.SkipParenthesize(); part is not null;
                 part = (part as MemberAccessExpressionSyntax)?.Expression.SkipParenthesize())
            {
                infos.Add(model.GetVariableValueInfo(part));
            }
        }

        return infos;
    }
}
