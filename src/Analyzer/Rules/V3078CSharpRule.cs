/*
 * Flags a sort that throws away an ordering made just before it. In query syntax this is an
 * orderby clause whose immediately preceding clause in the same query body is also an orderby. In
 * method syntax it is an OrderBy or OrderByDescending call whose receiver is itself a call
 * returning a type named IOrderedEnumerable. Both visitor entry points go through ApplyRuleV3078,
 * which picks the check by syntax kind. The method names gathered by the invocation check then
 * pass through out parameters into CreateMessageInfo, which picks the reported line and message
 * for a single error.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Text;
using Newtonsoft.Json;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using EvbenorReportsLibrary.AnalyzerReport.Enums;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
    /// <summary>
    /// Detects repeated sorting that discards the previous ordering
    /// </summary>
    public class V3078CSharpRule : ISingleErrorCodeRule, IVisitInvocationExpressionRule, IVisitOrderByClauseRule
    {
        public const string errorCode = "V3078";

        private const uint defaultLevel = 2;
        private uint level = defaultLevel;
        /// <summary>
        /// Only these two calls start a new ordering; the message later suggests the matching
        /// ThenBy form for each.
        /// </summary>
        private static readonly string[] OrderByNames = { "OrderBy", "OrderByDescending" };
        private const string IOrdEnName = "IOrderedEnumerable";
        
        #region IRule members

        public AnalyzerType AnalyzerType => AnalyzerType.CSharp;
        public string ErrorCode => errorCode;
        public uint Level => level;
        public uint CWEId => 0;

        #endregion

        public void VisitOrderByClause(SemanticModelAdapter model, VisitInfo visitInfo, OrderByClauseSyntax node, AnalysisResults results)
        {
            ApplyRuleV3078(model, node, results);
        }
        
        public void VisitInvocationExpression(SemanticModelAdapter model, VisitInfo visitInfo,
            InvocationExpressionSyntax node, AnalysisResults results)
        {
            ApplyRuleV3078(model, node, results);
        }

        private void ApplyRuleV3078(SemanticModelAdapter model, SyntaxNode node, AnalysisResults results)
        {
            string prevMethodName = null;
            string methodName = null;
            // && binds tighter than ||, so each node kind is tested only by its own helper; for a
            // clause, both name variables stay null.
            if (node.IsKind(SyntaxKind.OrderByClause) && ApplyRuleV3078Clause(model, node as OrderByClauseSyntax) ||
                node.IsKind(SyntaxKind.InvocationExpression) &&
                ApplyRuleV3078Invocation(model, node as InvocationExpressionSyntax, out methodName,
                    out prevMethodName))
            {
                CreateMessageInfo(node, out int line, out string message, prevMethodName, methodName);
                
                results.AppendError(this, new List<int>() { line }, message);
            }
        }

        private bool ApplyRuleV3078Clause(SemanticModelAdapter model, OrderByClauseSyntax node)
        {
            var body = node.UpToKind(SyntaxKind.QueryBody) as QueryBodySyntax;
            // Without an enclosing query body there are no sibling clauses to compare, so nothing
            // is reported.
            if (body == null)
                return false;

            // Only the directly preceding clause counts: in "orderby a where p orderby b" the
            // second orderby follows a where clause and is not flagged.
            var qc = GetPrevClauseSyntax(node, body);
            return qc is OrderByClauseSyntax;
        }

        private bool ApplyRuleV3078Invocation(SemanticModelAdapter model, InvocationExpressionSyntax node,
            out string methodName, out string prevMethodName)
        {
            prevMethodName = null;
            methodName = node.GetTokenName();

            if (String.IsNullOrEmpty(methodName))
                return false;

            if (!OrderByNames.Contains(methodName))
                return false;

            (var prevType, prevMethodName) = GetPrevInvocationInfo(model, node);

            // Only the simple type name is compared, so the namespace and type arguments are
            // ignored; a null prevType, meaning the receiver was not a call, yields false.
            return Object.Equals(prevType?.Name, IOrdEnName);
        }

        private (ITypeSymbol, string) GetPrevInvocationInfo(SemanticModelAdapter model, InvocationExpressionSyntax node)
        {
            // Only a receiver shaped like call().OrderBy(...) is inspected; a local, field or
            // property receiver returns (null, null), so a sort on an already ordered variable is
            // not flagged.
            var exprPart = (node.Expression as MemberAccessExpressionSyntax)?.Expression as InvocationExpressionSyntax;
            if (exprPart == null)
                return (null, null);
            var t = model.GetTypeSymbol(exprPart);

            return (t, exprPart.GetTokenName());
        }

        private SyntaxNode GetPrevClauseSyntax(QueryClauseSyntax node, QueryBodySyntax queryBody)
        {
            var index = queryBody.Clauses.IndexOf(node);
            // The first clause has no predecessor; null is not an OrderByClauseSyntax, so the
            // caller reports nothing.
            if (index == 0)
                return null;

            return queryBody.Clauses.ElementAt(index - 1);
        }

        private void CreateMessageInfo(SyntaxNode node, out int line, out string message,
            string prevMethodName, string methodName)
        {
            // The switch picks the names for the message: ("OrderBy", "OrderBy") gives ("OrderBy",
            // "ThenBy"), ("OrderByDescending", "OrderBy") gives ("OrderBy...", "ThenBy"), and any
            // previous call before "OrderByDescending" gives ("OrderBy...", "ThenByDescending").
            if (node.IsKind(SyntaxKind.InvocationExpression))
            {
                (string methodNameMsg, string anotherMethodNameMsg) = (prevMethodName, methodName) switch
                {
                    ("OrderBy", "OrderBy") => (methodName, "ThenBy"),
                    (_, "OrderBy") => ("OrderBy...", "ThenBy"),
                    (_, "OrderByDescending") => ("OrderBy...", "ThenByDescending"),
                    (_, _) => (methodName, "ThenBy")
                };
                    
                // The cast holds because a match needs a member access receiver; using the name
                // after the dot puts the error on the line of the second sort, not at the start of
                // a multi-line chain.
                line = ((node as InvocationExpressionSyntax).Expression as MemberAccessExpressionSyntax).Name.GetLineNumber();
                message = string.Format(
                    AnalyzerResources.V3078InvocationMessage, 
                    methodNameMsg,
                    anotherMethodNameMsg);
            }
            else
            {
                line = node.GetLineNumber();
                message = AnalyzerResources.V3078ClauseMessage;
            }
        }
    }
}
