/*
 * Reports an else branch whose single statement begins at the same column as its if statement, at
 * least two lines below the else keyword. Braced else branches and else-if chains are excluded.
 * Comments between else and the statement are counted, and preprocessor directives cancel the
 * check. Comments that contain no code-like characters lower the severity to lowLevel or, when
 * they take up a single line, suppress the report.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using EvbenorReportsLibrary.AnalyzerReport.Enums;

namespace BelraVex.ObmeRix.Analyzer.Rules;

public class V3067CSharpRule : ISingleErrorCodeRule, IVisitIfStatementRule
{
    public AnalyzerType AnalyzerType { get; } = AnalyzerType.UserDefined;
    public string ErrorCode { get; } = "V3067";
    public uint Level { get; } = 1;
    public uint CWEId => 691;
    
    /// <summary>
    /// Severity used when the lines between else and its statement hold only prose-like comments.
    /// </summary>
    uint lowLevel = 3;

    public void VisitIfStatement(SemanticModelAdapter model, VisitInfo visitInfo, IfStatementSyntax node, AnalysisResults results)
    {
        if (node.Else is null ||
            node.Else.Statement is null ||
            node.Else.Statement is BlockSyntax ||
            node.Else.Statement is IfStatementSyntax)
            return;
        
        if (node.Else.ElseKeyword.GetLineNumber() == node.Else.Statement.GetLineNumber() ||
            node.Else.ElseKeyword.GetLineNumber() == node.Else.Statement.GetLineNumber() - 1)
            return;
        
        // When both indentation counts are available and differ, the statement is indented unlike
        // the if and is not reported.
        if (node.TryGetTabsAndWSCount(out var tabSymbolIfCount, out _))
        {
            if (node.Else.Statement.TryGetTabsAndWSCount(out var tabSymbolBlockCount, out _))
            {
                if (tabSymbolIfCount != tabSymbolBlockCount)
                    return;
            }
        }
        
        // Zero-based column where each span starts; the report requires the two to be equal.
        var ifFristLine = node.GetLocation()!.SourceTree!
            .GetLineSpan(node.Span).Span.Start.Character;
        var blockFirstLine = node.Else.Statement.GetLocation()!.SourceTree!
            .GetLineSpan(node.Else.Statement.Span).Span.Start.Character;


        if (ifFristLine == blockFirstLine)
        {
            var num = 0;
            var commentsStr = new StringBuilder();
            foreach (var trivia in node.Else.Statement.DescendantTrivia().ToList())
            {
                if (trivia.GetLineNumber() < node.Else.Statement.GetLineNumber() &&
                    (trivia.IsKind(SyntaxKind.SingleLineCommentTrivia) ||
                     trivia.IsKind(SyntaxKind.MultiLineCommentTrivia)))
                {
                    var span = trivia.SyntaxTree.GetLineSpan(trivia.Span).Span;
                    num += span.End.Line - span.Start.Line + 1;
                    
                    commentsStr.AppendLine(trivia.ToString());
                    continue;
                }
                
                // Conditional compilation directives in that trivia stop the check without a
                // report.
                if (trivia.IsKind(SyntaxKind.IfDirectiveTrivia) ||
                    trivia.IsKind(SyntaxKind.ElifDirectiveTrivia) ||
                    trivia.IsKind(SyntaxKind.ElseDirectiveTrivia) ||
                    trivia.IsKind(SyntaxKind.EndIfDirectiveTrivia))
                    return;
            }

            var level = Level;
            
            if (num > 0)
            {
                var commentsStrVal = commentsStr.ToString();
                // Any of these characters marks the comment text as possibly commented-out code,
                // which keeps the default level.
                var hasCode = commentsStrVal.Contains(';') || 
                              commentsStrVal.Contains('(') ||
                              commentsStrVal.Contains('{') ||
                              commentsStrVal.Contains('=');

                if (num == 1 && !hasCode)
                    return;
                
                if (!hasCode)
                    level = lowLevel;
            }
            
            
            // The finding is attached to both the statement's line and the else keyword's line,
            // with an empty verbose message.
            results.AppendError(this, new List<int>()
            {
                node.Else.Statement.GetLineNumber(),
                node.Else.ElseKeyword.GetLineNumber()
            }, AnalyzerResources.V3067Message, "", level);
        }
    }
}
