/*
 * Reports compound assignments and ++/-- on volatile fields that run outside any lock statement
 * and outside a Monitor.Enter/Monitor.Exit span. The three visitor methods filter node kinds and
 * pass the written operand to ApplyRuleV3147. It checks the symbol, the enclosing lock and the
 * bool? from CheckNodeBetweenMonitor, and raises an error only when that result is false.
 */
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using System.Linq;
using System;
using System.Threading;
using Microsoft.CodeAnalysis;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
  public class V3147CSharpRule : ISingleErrorCodeRule, IVisitPostfixUnaryExpressionRule,
    IVisitPrefixUnaryExpressionRule, IVisitAssignmentExpressionRule
  {
    /// <summary>
    /// Rule identity used by the reporting pipeline: code V3147, level 2, CWE 567.
    /// </summary>
    public string ErrorCode => "V3147";
    public uint Level => 2;
    public uint CWEId => 567;
    public EvbenorReportsLibrary.AnalyzerReport.Enums.AnalyzerType AnalyzerType => EvbenorReportsLibrary.AnalyzerReport.Enums.AnalyzerType.CSharp;

    public void VisitAssignmentExpression(SemanticModelAdapter model, VisitInfo visitInfo, AssignmentExpressionSyntax node, AnalysisResults results)
    {
      // Only compound forms such as += or ??= are checked, since they read and then write the
      // field; a plain = is a single write.
      if (node.Kind() == SyntaxKind.SimpleAssignmentExpression)
        return;

      ApplyRuleV3147(model, node.Left, results);
    }

    public void VisitPostfixUnaryExpression(SemanticModelAdapter model, VisitInfo visitInfo, PostfixUnaryExpressionSyntax node, AnalysisResults results)
    {
      if (node.Kind() == SyntaxKind.PostIncrementExpression || node.Kind() == SyntaxKind.PostDecrementExpression)
        ApplyRuleV3147(model, node.Operand, results);
    }

    public void VisitPrefixUnaryExpression(SemanticModelAdapter model, VisitInfo visitInfo, PrefixUnaryExpressionSyntax node, AnalysisResults results)
    {
      if (node.Kind() == SyntaxKind.PreIncrementExpression || node.Kind() == SyntaxKind.PreDecrementExpression)
        ApplyRuleV3147(model, node.Operand, results);
    }

    private void ApplyRuleV3147(SemanticModelAdapter model, ExpressionSyntax node, AnalysisResults results)
    {
      // Locals, properties and anything without a resolved field symbol are skipped.
      if (model.GetSymbol(node) is not IFieldSymbol fieldSymbol)
        return;

      if (!fieldSymbol.IsVolatile)
        return;

      // Any lock statement found above the node suppresses the report.
      var outermostLockDeclaration = node.UpToKind(SyntaxKind.LockStatement);
      if (outermostLockDeclaration is not null)
        return;

      var isCalledBetweenMonitorEnterAndExit = CheckNodeBetweenMonitor(model, node);
      // A null result, meaning Exit came before any Enter, also suppresses the report.
      if (isCalledBetweenMonitorEnterAndExit is not false)
        return;

      results.AppendError(this,
        node,
        AnalyzerResources.V3147Message,
        string.Format(AnalyzerResources.V3147MessageVerbose, node),
        securityTags: new[] { "SEC-SYNCHRONIZATION" });
    }

    private bool? CheckNodeBetweenMonitor(SemanticModelAdapter model, ExpressionSyntax node)
    {
      // Only the direct expression statements of the nearest enclosing block are scanned, so a
      // Monitor call in an outer block is not seen.
      var block = node.UpToKind(SyntaxKind.Block) as BlockSyntax;
      if (block is null)
        return false;

      var enclosingExpression = node.UpTo<ExpressionStatementSyntax>();
      if (enclosingExpression is null)
        return false;

      var monitorEnter = new (Type, string)[] {(typeof(Monitor), "Enter") };
      var monitorExit = new (Type, string)[] { (typeof(Monitor), "Exit") };
      var seenMonitorEnter = false;
      var exitedMonitorEnter = false;
      // Example: Enter; x++; Exit returns true. Enter; Exit; x++ resets the flag at the Exit and
      // returns false when x++ is met, so it is reported.
      foreach (var statement in block.Statements.OfType<ExpressionStatementSyntax>())
      {
        var invocation = statement.Expression as InvocationExpressionSyntax;

        // The == true comparison treats a null result from IsCalleeMethodAnyOf as no match.
        if (invocation.IsCalleeMethodAnyOf(model, monitorEnter) == true)
          seenMonitorEnter = true;
        else if (invocation.IsCalleeMethodAnyOf(model, monitorExit) == true)
        {
          // Node is used between Monitor.Enter and Monitor.Exit
          if (seenMonitorEnter && exitedMonitorEnter)
            return true;
          // Enter-Exit pair without the node in between
          if (seenMonitorEnter)
          {
            seenMonitorEnter = false;
            continue;
          }

          // Exit without entering Monitor first
          return null;
        }
        else if (SyntaxNodeUtils.AreNodesTheSameVariable(model, enclosingExpression.Expression, statement.Expression,
                   SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways, null, null, true))
        {
          if (!seenMonitorEnter)
            return false; // Node is called before call to Monitor.Enter
          else
            exitedMonitorEnter = true; // Node is called after call to Monitor.Enter
        }
      }

      // Reached when no Exit followed; Enter; x++ with no Exit yields true.
      return seenMonitorEnter && exitedMonitorEnter;
    }
  }
}
