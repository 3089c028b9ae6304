/*
 * Reports catch and finally clauses whose blocks contain nothing but empty statements, under two
 * aliases: V5606 as an OWASP rule and V3163 as a C# rule. Each visitor returns early when the
 * block holds any real statement or lies in code marked as a unit test, and otherwise reports at
 * the clause position. A finally block is also spared when disabled preprocessor text sits before
 * its closing brace.
 */
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using EvbenorReportsLibrary.AnalyzerReport.Enums;

namespace BelraVex.ObmeRix.Analyzer.Rules;

public class V3163CSharpRule : IAliasedRule, IVisitCatchClauseRule, IVisitFinallyClauseRule
{
    /// <summary>
    /// Both aliases are passed to every report, so one finding appears under each code with its own
    /// analyzer type and level.
    /// </summary>
    public RuleAliases RuleAliases { get; } = new(
        (1, new RuleAlias("V5606",
            AnalyzerType.OWASP, 3, 1069,
            AnalysisResults.GetOWASPId(7, 4, 2))),
        (2, new RuleAlias("V3163", AnalyzerType.CSharp, 3, 1069)));

    public void VisitCatchClause(SemanticModelAdapter model, VisitInfo visitInfo, CatchClauseSyntax node,
        AnalysisResults results)
    {
        // Обрабатываем только пустой catch блок
        if (node.Block.Statements.WhereOrEmpty(statement => statement is not EmptyStatementSyntax).Any())
        {
            return;
        }

        // Исключения для диагностики
        if (node.IsInsideUnitTestMarked(model))
        {
            return;
        }

        results.AppendError(RuleAliases, node.GetPosition(), AnalyzerResources.V3163MessageCatch);
    }

    public void VisitFinallyClause(SemanticModelAdapter model, VisitInfo visitInfo, FinallyClauseSyntax node,
        AnalysisResults results)
    {
        // Обрабатываем только пустой finally блок
        if (node.Block.Statements.WhereOrEmpty(statement => statement is not EmptyStatementSyntax).Any())
        {
            return;
        }

        // Code excluded by #if ends up as disabled-text trivia before the closing brace; such a
        // finally may hold statements under other symbols, so it is not reported.
        if (node.Block.CloseBraceToken.LeadingTrivia.Any(SyntaxKind.DisabledTextTrivia))
        {
            return;
        }

        // Исключения для диагностики
        if (node.IsInsideUnitTestMarked(model))
        {
            return;
        }

        results.AppendError(RuleAliases, node.GetPosition(), AnalyzerResources.V3163MessageFinally);
    }
}
