/*
 * Reports loops and if/else whose body is a single statement on the same line as the header, when
 * the next sibling node is a block starting on the following line, so that the block looks like
 * the body. Each visitor passes its node, header line, embedded statement and message into one
 * shared check. That check then looks up the sibling that comes right after the node in its
 * parent.
 */
using Microsoft.CodeAnalysis; 
using Microsoft.CodeAnalysis.CSharp; 
using Microsoft.CodeAnalysis.CSharp.Syntax; 
using BelraVex.ObmeRix.Analyzer.Core; 
using BelraVex.ObmeRix.Analyzer.Core.Utils; 
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;

namespace BelraVex.ObmeRix.Analyzer.Rules;

public class V3172CSharpRule : ISingleErrorCodeRule,  
                               IVisitIfStatementRule,  IVisitForStatementRule,  IVisitForEachVariableStatementRule,  IVisitForEachStatementRule,  IVisitWhileStatementRule {
    public EvbenorReportsLibrary.AnalyzerReport.Enums.AnalyzerType AnalyzerType { get; } = EvbenorReportsLibrary.AnalyzerReport.Enums.AnalyzerType.AdditionalRules;

    public string        ErrorCode => "V3172"; 
    public uint          Level { get; } = 1; 
    public uint          CWEId { get; } = 483;

    public void VisitForEachStatement(SemanticModelAdapter model, VisitInfo visitInfo, ForEachStatementSyntax node, AnalysisResults results) {
        DetectRule(node, node.GetLineNumber(), node.Statement, results, AnalyzerResources.V3172MessageForEach);
    }

    public void VisitForEachVariableStatement(SemanticModelAdapter model, VisitInfo visitInfo, ForEachVariableStatementSyntax node, AnalysisResults results) {
        DetectRule(node, node.GetLineNumber(), node.Statement, results, AnalyzerResources.V3172MessageForEach);
    }

    public void VisitForStatement(SemanticModelAdapter model, VisitInfo visitInfo, ForStatementSyntax node, AnalysisResults results) {
        DetectRule(node, node.GetLineNumber(), node.Statement, results, AnalyzerResources.V3172MessageFor);
    }

    public void VisitWhileStatement(SemanticModelAdapter model, VisitInfo visitInfo, WhileStatementSyntax node, AnalysisResults results) {
        DetectRule(node, node.GetLineNumber(), node.Statement, results, AnalyzerResources.V3172MessageWhile);
    }

   /// <summary>
   /// When an else exists, only the else clause is checked, using its own line and message. The if
   /// body is not examined in that case.
   /// </summary>
   public void VisitIfStatement(SemanticModelAdapter model, VisitInfo visitInfo, IfStatementSyntax node, AnalysisResults results) {
        var syntax     = node.Else is null ? node.Statement       : node.Else.Statement;
        var lineNumber = node.Else is null ? node.GetLineNumber() : node.Else.GetLineNumber();

        DetectRule(node, lineNumber, syntax, results, node.Else is null ? AnalyzerResources.V3172MessageIf : AnalyzerResources.V3172MessageElse);
    }

    private void DetectRule(CSharpSyntaxNode node, int nodeLineNumber, StatementSyntax statement, AnalysisResults results, string message) {
        if (nodeLineNumber != statement.GetLineNumber()) {
            return;
        }

        if (statement is EmptyStatementSyntax) {
            return;
        }

        if (statement is BlockSyntax) {
            return;
        }

        var nextNode = GetNextNode(node);
        // The block must start exactly one line after the header; a blank line between them
        // suppresses the report.
        if (nextNode is not null && nextNode.IsKind(SyntaxKind.Block) &&
            nextNode.GetLineNumber() - nodeLineNumber == 1) {
            results.AppendError(this, statement, message);
        }
    }

    /// <summary>
    /// Walks the parent's child nodes, which exclude tokens, and returns the one right after node.
    /// The result is null when the node has no parent or is the last child.
    /// </summary>
    private SyntaxNode? GetNextNode(SyntaxNode node) {
        if (node.Parent is null) {
            return null;
        }

        var lookForNext = false;
        foreach (var child in node.Parent.ChildNodes()) {
            if (lookForNext) {
                return child;
            }

            lookForNext = child == node;
        }

        return null;
    }
}
