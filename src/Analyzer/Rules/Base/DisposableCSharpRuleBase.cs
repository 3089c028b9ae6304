/*
 * Collects from a using statement the declared variables or assigned target, together with the
 * expression that supplies the resource, and drops nulls and invocation expressions before
 * returning them.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core.Utils;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base;

public abstract class DisposableCSharpRuleBase
{
    protected static List<SyntaxNode> GetUsingValues(UsingStatementSyntax usingNode)
    {
        List<SyntaxNode> values = [];

        if (usingNode.Declaration != null)
        {
            // Every declarator is added, but only the first one's initializer is; a missing
            // initializer yields null, which the final filter removes.
            var declaration = usingNode.Declaration.Variables.FirstOrDefault();
            values.AddRange(usingNode.Declaration.Variables);
            values.Add(declaration?.Initializer?.Value?.RetrieveExpression());
        }
        else if (usingNode.Expression != null)
        {
            // For a form like using (x = expr), both the target x and the assigned value are kept.
            if (usingNode.Expression.SkipParenthesize() is AssignmentExpressionSyntax asn)
            {
                values.Add(asn.Left);
                values.Add(asn.Right.RetrieveExpression());
            }
            else
            {
                values.Add(usingNode.Expression.RetrieveExpression());
            }
        }

        return values
            .Where(r => r != null && r is not InvocationExpressionSyntax)
            .ToList();
    }
}
