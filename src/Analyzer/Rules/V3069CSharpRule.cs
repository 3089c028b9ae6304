/*
 * Reports an unbraced if without else when its statement is indented like the if, sits at least
 * two lines below it, and is preceded by a comment containing code-like characters. In that
 * layout, a commented-out line between the if and the next statement leaves that statement
 * conditional. VisitIfStatement only forwards to ApplyRuleV3069, which returns false at the first
 * failing check and otherwise matches the comment text against CodeFragments.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using EvbenorReportsLibrary.AnalyzerReport.Enums;
using System.Linq;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
    public class V3069CSharpRule : ISingleErrorCodeRule, IVisitIfStatementRule
	{
		public const string errorCode = "V3069";

		private uint level = 1;

		private const uint defaultLevel = 1;

        private const int MaxCommentSize = 100;
        
        public AnalyzerType AnalyzerType { get; } = AnalyzerType.DevHub;

        public string ErrorCode => errorCode;

		public uint Level => level;

		public uint CWEId => 670;

        /// <summary>
        /// These are the first characters of the brace, equals, semicolon and open-parenthesis
        /// tokens, that is '{', '=', ';' and '('.
        /// </summary>
        private static readonly char[] CodeFragments = new[]
        {
            SyntaxFacts.GetText(SyntaxKind.OpenBraceToken)[0],
            SyntaxFacts.GetText(SyntaxKind.EqualsToken)[0],
            SyntaxFacts.GetText(SyntaxKind.SemicolonToken)[0],
            SyntaxFacts.GetText(SyntaxKind.OpenParenToken)[0]
        };

        public void VisitIfStatement(SemanticModelAdapter model, VisitInfo visitInfo, IfStatementSyntax node, AnalysisResults results)
        {
            if (!ApplyRuleV3069(node))
                return;

            results.AppendError(this, node, AnalyzerResources.V3069Message);
        }

	    private bool ApplyRuleV3069(IfStatementSyntax node)
	    {
	        // no comment above #1
	        if (!node.Statement.HasLeadingTrivia)
	            return false;
            
	        // has else #2
	        if (node.Else != null)
	            return false;
            
	        // then statement is a block #3
	        if (node.Statement.IsKind(SyntaxKind.Block))
	            return false;
            
	        // The if's own leading trivia is removed below, so only directives inside the
	        // statement, for example between the if and its body, stop the report.
	        var descendantTrivia = node.DescendantTrivia();
	        var leadingTrivia = node.GetLeadingTrivia();

	        // has conditional compilation directives #4
	        if (descendantTrivia.Except(leadingTrivia).Any(p =>
	            p.IsKind(SyntaxKind.IfDirectiveTrivia) ||
	            p.IsKind(SyntaxKind.EndIfDirectiveTrivia) ||
	            p.IsKind(SyntaxKind.ElseDirectiveTrivia) ||
	            p.IsKind(SyntaxKind.ElifDirectiveTrivia)))
                return false;

	        // if and then statement had different level of indent #5
	        if (!node.TryGetTabsAndWSCount(out var tabs1, out var wsCount1) || 
	            !node.Statement.TryGetTabsAndWSCount(out var tabs2, out var wsCount2) ||
	            tabs1 != tabs2 || wsCount1 != wsCount2)
	            return false;
            
	        // if and then statement are from the same line #6
	        var ifLineNumber = node.GetLineNumber();
	        var thenLineNumber = node.Statement.GetLineNumber();
	        if (ifLineNumber == thenLineNumber ||
                ifLineNumber == thenLineNumber - 1 || 
                thenLineNumber - ifLineNumber > MaxCommentSize)
	            return false;

	        // Only comment trivia directly before the statement is read, and each comment's full
	        // text is searched including its markers. For example, "// x = 1;" matches through '='
	        // and ';', while "// later" does not.
	        var commentText = node
	            .Statement
	            .GetLeadingTrivia()
	            .Where(p =>
	                p.IsKind(SyntaxKind.SingleLineCommentTrivia) ||
	                p.IsKind(SyntaxKind.MultiLineCommentTrivia) ||
	                p.IsKind(SyntaxKind.MultiLineDocumentationCommentTrivia) ||
	                p.IsKind(SyntaxKind.SingleLineDocumentationCommentTrivia))
	            .Select(p => p.ToString())
	            .ToArray();

	        // comments contain code fragments #7
	        return CodeFragments
	            .Any(p => commentText.Any(s => s.Contains(p)));
	    }
	}
}
