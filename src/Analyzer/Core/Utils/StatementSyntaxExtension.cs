/*
 * Checks whether a statement ends in a return on every path, walking last children down to a
 * return or an if and recursing into both if branches.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using System.Linq;

namespace BelraVex.ObmeRix.Analyzer.Core.Utils;

internal static class StatementSyntaxExtension
{
    public static bool AlwaysReturn(this StatementSyntax statementSyntax)
    {
        if (statementSyntax == null)
        {
            return false;
        }

        SyntaxNode node = statementSyntax;
        // An empty block gives null and a final expression stops the walk; both end as false.
        while (node is StatementSyntax and not ReturnStatementSyntax and not IfStatementSyntax)
        {
            node = node.ChildNodes().LastOrDefault();
        }

        switch (node)
        {
            case IfStatementSyntax ifStatement:
                return ifStatement.Statement.AlwaysReturn() && ifStatement.Else != null && ifStatement.Else.Statement.AlwaysReturn();
            case ReturnStatementSyntax:
                return true;
        }

        return false;
    }
}
