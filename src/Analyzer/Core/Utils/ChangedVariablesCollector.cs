using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace BelraVex.ObmeRix.Analyzer.Core.Utils;

/// <summary>
/// Finds the variables that a piece of code may change: the targets of ++ and --, the ref and
/// out arguments, with includeAssignments the targets of assignments, and with includeCalls the
/// objects whose methods are called (a call may change the state of its object).
/// </summary>
public static class ChangedVariablesCollector
{
    public static List<ExpressionSyntax> Collect(SemanticModelAdapter model, SyntaxNode? node, bool includeCalls, bool includeAssignments)
    {
        var result = new List<ExpressionSyntax>();
        if (node is null)
        {
            return result;
        }

        foreach (var current in node.DescendantNodesAndSelf())
        {
            switch (current)
            {
                case AssignmentExpressionSyntax assignment when includeAssignments:
                    if (assignment.Left is TupleExpressionSyntax tuple)
                    {
                        result.AddRange(tuple.Arguments.Select(a => a.Expression));
                    }
                    else
                    {
                        result.Add(assignment.Left);
                    }

                    break;
                case PrefixUnaryExpressionSyntax prefix when prefix.IsPrefixOperation():
                    result.Add(prefix.Operand);
                    break;
                case PostfixUnaryExpressionSyntax postfix when postfix.IsPostfixOperation():
                    result.Add(postfix.Operand);
                    break;
                case ArgumentSyntax argument when argument.RefKindKeyword.IsKindEqual(SyntaxKind.RefKeyword, SyntaxKind.OutKeyword):
                    result.Add(argument.Expression);
                    break;
                case InvocationExpressionSyntax invocation when includeCalls:
                    if (invocation.GetCaller() is { } caller)
                    {
                        result.Add(caller);
                    }

                    break;
            }
        }

        return result;
    }
}
