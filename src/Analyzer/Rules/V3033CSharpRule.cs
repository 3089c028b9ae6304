/*
 * Flags an else clause that starts left of its own if and lines up with an enclosing if, so the
 * indentation pairs it with the wrong if. Each visited if joins ifStatements and leaves it in an
 * after-visit handler, so the list holds the ifs whose visit has not yet finished.
 */
using System.Linq;
using System.Collections.Generic;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using EvbenorReportsLibrary.AnalyzerReport.Enums;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
    public class V3033CSharpRule : ISingleErrorCodeRule, IVisitIfStatementRule
    {
        public const string errorCode = "V3033";
        private const uint defaultLevel = 1;

        public AnalyzerType AnalyzerType => AnalyzerType.CSharp;
        public string ErrorCode => errorCode;
        public uint Level => defaultLevel;
        public uint CWEId => 670;

        List<IfStatementSyntax> ifStatements = new();

        public void VisitIfStatement(SemanticModelAdapter model, VisitInfo visitInfo, IfStatementSyntax node, AnalysisResults results)
        {
            visitInfo.AfterNodeVisit += V3033CSharpRule_AfterBlockVisit;

            // Copied before adding node, so only ifs entered earlier are compared and node never
            // matches itself.
            var parents = ifStatements.ToList();
            ifStatements.Add(node);

            var elseClause = node.Else;
            if (elseClause == null)
                return;

            var firstSpan = node.GetLocation().GetLineSpan();
            var secondSpan = elseClause.GetLocation().GetLineSpan();
            // Goes on only when the else starts strictly left of its if, e.g. if at column 8 and
            // else at column 4; spans without a valid position also stop here.
            if (!firstSpan.IsValid || !secondSpan.IsValid || firstSpan.StartLinePosition.Character <= secondSpan.StartLinePosition.Character)
                return;

            // An outer else on an earlier line in this same column accounts for the alignment, so
            // nothing is reported.
            foreach (var parent in parents)
            {
                if (parent.Else != null)
                {
                    var span = parent.Else.GetLocation().GetLineSpan();
                    if (span.IsValid
                        && span.StartLinePosition.Line < secondSpan.StartLinePosition.Line
                        && span.StartLinePosition.Character == secondSpan.StartLinePosition.Character)
                    {

                        return;
                    }
                }
            }

            // Skipping outers whose else sits on an earlier line, the first outer if starting in
            // this else's column gets one report, e.g. outer if at 4, inner if at 8, else at 4.
            foreach (var parent in parents)
            {
                if (parent.Else != null)
                {
                    var span = parent.Else.GetLocation().GetLineSpan();
                    if(span.IsValid && span.StartLinePosition.Line < secondSpan.StartLinePosition.Line)
                        continue;
                }
                var span1 = parent.GetLocation().GetLineSpan();
                if (span1.IsValid 
                    && span1.StartLinePosition.Character == secondSpan.StartLinePosition.Character)
                        
                {
                    results.AppendError(this, elseClause, AnalyzerResources.V3033Message);
                    break;
                }
            }
        }

        /// <summary>
        /// Unsubscribes so each subscription handles one event, then removes the finished if from
        /// the list.
        /// </summary>
        private void V3033CSharpRule_AfterBlockVisit(object? sender, AfterBlockVisitEventArgs e)
        {
            ((VisitInfo?)sender)!.AfterNodeVisit -= V3033CSharpRule_AfterBlockVisit;
            var node = (IfStatementSyntax)e.Node;
            ifStatements.Remove(node);
        }
    }
}
