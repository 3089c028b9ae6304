/*
 * Reports an if/else-if chain in which a later else-if repeats the condition of the first if, so
 * that branch is reached only after the same test has already failed. ApplyRuleV3003 follows the
 * Else branches for as long as each one is another if statement and returns the line of the first
 * matching condition. VisitIfStatement then reports that line together with the line of the first
 * if.
 */
using System;
using System.Collections.Generic;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using EvbenorReportsLibrary.AnalyzerReport.Enums;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using System.Runtime.CompilerServices;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
    public class V3003CSharpRule : ISingleErrorCodeRule, IVisitIfStatementRule
    {
        public AnalyzerType AnalyzerType => AnalyzerType.Common;

        public const string errorCode = "V3003";

        public string ErrorCode => errorCode;

        public uint Level => 1;

        public uint CWEId => 570;

        public void VisitIfStatement(SemanticModelAdapter model, VisitInfo visitInfo, IfStatementSyntax node, AnalysisResults results)
        {
            int duplLineNumber = ApplyRuleV3003(model, node);

            if (duplLineNumber > -1)
            {
                int lineNumber = node.GetLineNumber();

                results.AppendError(
                    this,
                    new List<int> { lineNumber, duplLineNumber },
                    AnalyzerResources.V3003Message,
                    String.Format(AnalyzerResources.V3003VerboseMessage, lineNumber, duplLineNumber)
                );
            }
        }

        private int ApplyRuleV3003(SemanticModelAdapter model, IfStatementSyntax node)
        {
            // The three comparison flags are combined, and how conditions are matched under them
            // is decided by SyntaxNodeUtils.CompareExpressions.
            var nodeCompare =
                SyntaxNodeUtils.NodesComparrisonOptions.CompareByExpressionValue |
                SyntaxNodeUtils.NodesComparrisonOptions.CompareLiteralByValue |
                SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueRest;
            // A plain else block ends the chain; the chain continues only where else is directly
            // followed by if.
            var elseStatement = node.Else?.Statement as IfStatementSyntax;

            while (elseStatement != null)
            {
                // Each later condition is compared only with the first if's condition, not with
                // the others. For if (a) … else if (b) … else if (a), the line of the third
                // condition is returned.
                if (SyntaxNodeUtils.CompareExpressions(
                    model,
                    node.Condition,
                    elseStatement.Condition,
                    nodeCompare))
                {
                    return elseStatement.GetLineNumber();
                }

                elseStatement = elseStatement.Else?.Statement as IfStatementSyntax;
            }

            // -1 means no repeat was found, which is why VisitIfStatement tests for a value above
            // -1.
            return -1;
        }
    }
}
