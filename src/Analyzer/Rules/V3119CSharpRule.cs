/*
 * Reports field-like events that are virtual or override and not sealed, in classes that are not
 * sealed, when the class's own constructors, destructors, methods or properties refer to them.
 * VisitClassDeclaration hands each class to ApplyRuleV3119. That method gathers the qualifying
 * events and scans the identifier names in those members for references to each event. It skips
 * any reference that IsException finds inside an assignment target or an ==/!= comparison. Up to
 * four reference lines per event are sorted and reported, with the event's own line added when it
 * sits in the class's file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using EvbenorReportsLibrary.AnalyzerReport.Enums;
using System.Xml.Linq;
using static BelraVex.ObmeRix.Analyzer.Core.Utils.SyntaxNodeUtils;

namespace BelraVex.ObmeRix.Analyzer.Rules;

public class V3119CSharpRule : ISingleErrorCodeRule, IVisitClassDeclarationRule
{
    public uint Level { get; private set; } = 2;

    public const string errorCode = "V3119";
    public string ErrorCode => errorCode;
    public AnalyzerType AnalyzerType => AnalyzerType.CSharp;
    public uint CWEId => 0;
    public void VisitClassDeclaration(SemanticModelAdapter model, VisitInfo visitInfo, ClassDeclarationSyntax node, AnalysisResults results)
    {
        ApplyRuleV3119(model, node, results);
    }
    private void ApplyRuleV3119(SemanticModelAdapter model, ClassDeclarationSyntax node, AnalysisResults results)
    {
        // A class with no type symbol or no source file path produces nothing.
        if (model.GetSymbol(node) is not ITypeSymbol typeSymbol)
            return;

        var currentFilePath = node.GetLocation()?.SourceTree.FilePath;
        if (string.IsNullOrEmpty(currentFilePath))
            return;

        if (typeSymbol.IsSealed) return;

        // Only events declared field-style, such as "public virtual event EventHandler E;", have a
        // VariableDeclaratorSyntax as their declaring syntax, so events written with add/remove
        // accessors are left out.
        var eventSymbols = new List<IEventSymbol>();
        eventSymbols.AddRange(
            typeSymbol.GetMembers().OfType<IEventSymbol>().Where(eventSymbol => 
            !eventSymbol.IsSealed 
            && (eventSymbol.IsVirtual || eventSymbol.IsOverride) 
            && eventSymbol.DeclaringSyntaxReferences.FirstOrDefault()?.GetSyntax() is VariableDeclaratorSyntax));
        if (!eventSymbols.Any())
            return;

        // The query is deferred and runs again for the Any check and for each event's scan; fields
        // and nested types are not searched.
        var members = node.Members.Where(member => 
        member is ConstructorDeclarationSyntax 
        || member is DestructorDeclarationSyntax 
        || member is MethodDeclarationSyntax 
        || member is PropertyDeclarationSyntax);
        if (!members.Any())
            return;

        foreach (var eventSymbol in eventSymbols)
        {
            var syntaxNode = eventSymbol.DeclaringSyntaxReferences.FirstOrDefault()?.GetSyntax();
            if (syntaxNode == null) continue;

            var eventFilePath = syntaxNode.GetLocation()?.SourceTree.FilePath;
            if (string.IsNullOrEmpty(eventFilePath)) continue;

            // At most four lines are collected per event: the fourth match sets the flag, which
            // ends both the identifier loop and the member loop.
            var linesNumbers = new List<int>();
            var hasMoreFourErrors = false;

            foreach (var member in members)
            {
                var variables = member.DescendantNodes().OfType<IdentifierNameSyntax>();
                foreach (var variable in variables)
                {
                    if (SyntaxNodeUtils.AreNodesTheSameVariable(model, syntaxNode, variable, NodesComparrisonOptions.CompareIdentifierForVarDeclarator) && !IsException(variable, member))
                    {
                        linesNumbers.Add(variable.GetLineNumber());
                        if (linesNumbers.Count >= 4) 
                        {
                            hasMoreFourErrors = true;
                            break;
                        }
                    }
                }
                if (hasMoreFourErrors) 
                    break;
            }

            if (linesNumbers.Any())
            {
                linesNumbers = linesNumbers.OrderBy(index => index).ToList();
                // File paths are compared ignoring case.
                if (currentFilePath.Equals(eventFilePath, StringComparison.InvariantCultureIgnoreCase))
                    linesNumbers.Add(syntaxNode.GetLineNumber());

                // Override events take the second message pair, and the event name fills the
                // verbose message's placeholder.
                var message = eventSymbol.IsVirtual ? AnalyzerResources.V3119Message1 : AnalyzerResources.V3119Message2;
                var verboseMessage = eventSymbol.IsVirtual ? AnalyzerResources.V3119VerboseMessage1 : AnalyzerResources.V3119VerboseMessage2;
                results.AppendError(
                                this,
                                linesNumbers,
                                message,
                                string.Format(verboseMessage, eventSymbol.Name),
                                Level);
            }
        }
    }

    /// <summary>
    /// Returns true when this exact identifier node lies in the left side of any assignment in the
    /// member, such as "E += h", or anywhere inside an == or != expression, such as "E != null".
    /// Matching is by node identity, so another occurrence of the same name elsewhere in the member
    /// does not count.
    /// </summary>
    private bool IsException(IdentifierNameSyntax variable, MemberDeclarationSyntax member)
    {
        foreach (var condition in member.DescendantNodes().Where(node => node is BinaryExpressionSyntax || node is AssignmentExpressionSyntax))
        {
            if (condition is AssignmentExpressionSyntax)
            {
                if ((condition as AssignmentExpressionSyntax).Left.DescendantNodesAndSelf().OfType<IdentifierNameSyntax>().Where(ident => ident == variable).Any())
                    return true;
            }

            if (condition is BinaryExpressionSyntax)
            {
                if ((condition.IsKind(SyntaxKind.EqualsExpression) || condition.IsKind(SyntaxKind.NotEqualsExpression)))
                {
                    if (condition.DescendantNodes().OfType<IdentifierNameSyntax>().Where(ident => ident == variable).Any())
                        return true;
                }
            }
        }
        return false;
    }
}
