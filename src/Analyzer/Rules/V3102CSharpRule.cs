/*
 * Reports a for loop whose condition or declaration reads a member access while the body indexes a
 * matching collection only with constant indexes. VisitForStatement hands the loop to ApplyRule,
 * which runs a fixed chain of checks and returns false at the first that fails: a member access in
 * the header, a body indexer whose root collection compares equal to that member access's
 * expression, constant-only indexes, exactly one counted element access, and every initialized
 * variable also being stepped by an incrementor. The remaining helpers take element access chains
 * apart and pick variables out of the loop header.
 */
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

namespace BelraVex.ObmeRix.Analyzer.Rules
{
    /// <summary>
    /// The 'for' statements termination condition and counter are not logically connected with the object that is used as loop container.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0300:Simplify collection initialization")]
    public class V3102CSharpRule : ISingleErrorCodeRule,
        IVisitForStatementRule
    {
        /// <summary>
        /// Class conatining constant string error code.
        /// </summary>
        public const string errorCode = ErrorCodes.V3102;

        /// <summary>
        /// Analyzer type <see cref="AnalyzerType"/>
        /// </summary>
        public AnalyzerType AnalyzerType { get; } = AnalyzerType.CSharp;

        /// <summary>
        /// Rule's error code.
        /// </summary>
        public string ErrorCode { get; } = V3102CSharpRule.errorCode;

        /// <summary>
        /// Vulnerability level
        /// </summary>
        public uint Level { get; } = 1;

        /// <summary>
        /// The 'CWE' ID of the error.
        /// </summary>
        public uint CWEId => 0;

        /// <summary>
        /// Substrings matched against invoked method names in IsExcludeMethodCall; a name only has
        /// to contain one of them, so RemoveAt or RemoveAll also match.
        /// </summary>
        private static readonly string[] _methodNamesForExclude = { "Remove", "GetAt" };

        /// <summary>
        /// Reports at most one error per loop, on the line of the single counted element access,
        /// with that collection's text in the verbose message.
        /// </summary>
        public void VisitForStatement(SemanticModelAdapter model, VisitInfo visitInfo, ForStatementSyntax node, AnalysisResults results)
        {
            int lastErrorLine = node.GetLineNumber();
            string lastElementName = string.Empty;
            if (ApplyRule(model, node, out lastErrorLine, out lastElementName))
            {
                results.AppendError(
                    currentRuleInfo: this,
                    lineNumbers: new[] { lastErrorLine },
                    message: AnalyzerResources.V3102Message,
                    verboseMessage: string.Format(AnalyzerResources.V3102VerboseMessage, lastElementName)
                );
            }
        }

        private bool ApplyRule(SemanticModelAdapter model, ForStatementSyntax node, out int lastErrorLine, out string lastElementName)
        {
            lastErrorLine = node.GetLineNumber();
            lastElementName = string.Empty;
            List<MemberAccessExpressionSyntax> condMemberExprList = new List<MemberAccessExpressionSyntax>();

            if (node.Condition is not null)
            {
                // The predicate stops descent into a simple member access but still yields it, so
                // only outermost member accesses are collected: for i < a.b.Count the list gets
                // a.b.Count and not a.b.
                condMemberExprList.AddRange(node.Condition.DescendantNodesAndSelf(x => !x.IsKind(SyntaxKind.SimpleMemberAccessExpression)).OfType<MemberAccessExpressionSyntax>());
            }
            if (node.Declaration is not null)
            {
                condMemberExprList.AddRange(node.Declaration.DescendantNodesAndSelf(x => !x.IsKind(SyntaxKind.SimpleMemberAccessExpression)).OfType<MemberAccessExpressionSyntax>());
            }
            if (condMemberExprList.Count == 0)
            {
                return false;
            }

            // Nested loop statements are yielded themselves but not descended into, so indexers
            // and calls inside an inner loop are ignored here.
            List<SyntaxNode> statementDescendants = node.Statement.DescendantNodesAndSelf(x =>
                !x.IsKind(SyntaxKind.ForStatement) &&
                !x.IsKind(SyntaxKind.ForEachStatement) &&
                !x.IsKind(SyntaxKind.ForEachVariableStatement) &&
                !x.IsKind(SyntaxKind.WhileStatement) &&
                !x.IsKind(SyntaxKind.DoStatement)
            ).ToList();
            // Keeps only the outermost access of a jagged chain, so m[0][1] counts once rather
            // than also as m[0]; an access used inside an index argument has an ArgumentSyntax
            // parent and is kept.
            List<ElementAccessExpressionSyntax> elementAccessNodes = statementDescendants.OfType<ElementAccessExpressionSyntax>().Where(x => x.Parent is not ElementAccessExpressionSyntax).ToList();

            // Counts element accesses whose root collection is not also the caller of a Remove- or
            // GetAt-named call; the rule needs this count to be exactly one.
            int listElemCounter = 0;
            //Find one from loop mem acc expr list and one from elem acc expression collections list match
            if (!condMemberExprList.Any(collectionAccess =>
                    elementAccessNodes.Any(elementAccess =>
                        SyntaxNodeUtils.CompareExpressions(model, collectionAccess.GetExpression(), GetMainCollectionNode(elementAccess), SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways))))
            {
                return false;
            }
            //Find element access expression with arg list contains something different from constant.
            foreach (ElementAccessExpressionSyntax elem in elementAccessNodes)
            {
                // Index arguments from every level of the chain are checked, and any non-constant
                // one, such as arr[i] or m[0][i], makes the whole loop unreportable.
                List<ExpressionSyntax> nestedArgs = GetAllElementAccessArgs(elem);
                if (nestedArgs.Any(x => !model.GetConstantValue(x).HasValue))
                {
                    return false;
                }
                ExpressionSyntax elementAccessCaller = GetMainCollectionNode(elem);
                // Accesses whose collection the body also passes through an excluded call are left
                // out of the count and do not set the reported name or line.
                if (!statementDescendants.OfType<InvocationExpressionSyntax>().Any(invocation => IsExcludeMethodCall(model, invocation, elementAccessCaller)))
                {
                    lastElementName = elementAccessCaller.GetNormalizedText();
                    lastErrorLine = elem.GetLineNumber();
                    listElemCounter++;
                }
            }
            // Zero counted accesses, or two or more such as arr[0] and arr[1], stop the report.
            if (listElemCounter != 1)
            {
                return false;
            }

            // Every variable set in the initializer must also be stepped by an incrementor, as
            // judged by EqualityNodeComparer; for (int i = 0, j = 0; ...; i++) fails because j is
            // never stepped, while an empty initializer passes trivially.
            List<SyntaxNode> loopInitVars = GetLoopInitVars(model, node);
            List<SyntaxNode> loopCounters = GetLoopCounters(model, node);
            EqualityNodeComparer comparer = new EqualityNodeComparer(model);
            foreach(SyntaxNode loopVar in loopInitVars)
            {
                if (!loopCounters.Contains(loopVar, comparer))
                {
                    return false;
                }
            }

            // Traced: for (int i = 0; i < arr.Length; i++) { x = arr[0]; } has one constant access
            // arr[0], no Remove call and counter i stepped by i++, so, if the header's member
            // access matches arr, it reaches here and is reported on the arr[0] line.
            return true;
        }

        /// <summary>
        /// Get list of variables in for loops initializer, if presented.
        /// </summary>
        /// <param name="model"></param>
        /// <param name="node"></param>
        /// <returns></returns>
        private List<SyntaxNode> GetLoopInitVars(SemanticModelAdapter model, ForStatementSyntax node)
        {
            // With a declaration every declarator counts; otherwise only the leading run of
            // assignments is read and the scan stops at the first initializer that is not an
            // assignment, so in i = 0, Log(), j = 0 only i is taken. An assignment to a
            // non-identifier, such as a.b = 0, is skipped without stopping the scan.
            List<SyntaxNode> loopInitVars = new List<SyntaxNode>();
            if (node.Declaration is not null)
            {
                foreach (VariableDeclaratorSyntax variable in node.Declaration.Variables)
                {
                    loopInitVars.Add(variable);
                }
            }
            else
            {
                if (node.Initializers.Count > 0)
                {
                    int i = 0;
                    while (i < node.Initializers.Count && node.Initializers[i] is AssignmentExpressionSyntax assignmentNode)
                    {
                        if (assignmentNode.Left is IdentifierNameSyntax)
                        {
                            loopInitVars.Add(assignmentNode.Left);
                        }
                        i++;
                    }
                }
            }
            return loopInitVars;
        }

        /// <summary>
        /// Get list of variales in for loop condition that affect loop counter(also in initializer) and end condition.
        /// </summary>
        /// <param name="model"></param>
        /// <param name="node"></param>
        /// <returns></returns>
        private List<SyntaxNode> GetLoopCounters(SemanticModelAdapter model, ForStatementSyntax node)
        {
            EqualityNodeComparer comparer = new EqualityNodeComparer(model);
            List<SyntaxNode> loopCountersVars = new List<SyntaxNode>();
            // Takes the identifier stepped by ++ or -- in either position, or the identifier left
            // of any assignment including compound ones such as i += 2; other incrementors, such
            // as method calls, add nothing.
            foreach (ExpressionSyntax incrementor in node.Incrementors)
            {
                IdentifierNameSyntax loopCounter = null;
                if (incrementor is PostfixUnaryExpressionSyntax)
                {
                    loopCounter = (incrementor as PostfixUnaryExpressionSyntax).Operand as IdentifierNameSyntax;
                }
                else if (incrementor is PrefixUnaryExpressionSyntax)
                {
                    loopCounter = (incrementor as PrefixUnaryExpressionSyntax).Operand as IdentifierNameSyntax;
                }
                else if (incrementor is AssignmentExpressionSyntax)
                {
                    loopCounter = (incrementor as AssignmentExpressionSyntax).Left as IdentifierNameSyntax;
                }
                // Duplicates are dropped, so i++, i++ yields one entry.
                if (loopCounter is not null && !loopCountersVars.Contains(loopCounter, comparer))
                {
                    loopCountersVars.Add(loopCounter);
                }
            }
            return loopCountersVars;
        }

        private ExpressionSyntax GetMainCollectionNode(ElementAccessExpressionSyntax elem)
        {
            // Walks down nested indexers to the root: m[0][1] yields m.
            ExpressionSyntax result = elem.Expression;
            while (result is ElementAccessExpressionSyntax elementAccess)
            {
                result = elementAccess.Expression;
            }
            return result;
        }

        private List<ExpressionSyntax> GetAllElementAccessArgs(ElementAccessExpressionSyntax elem)
        {
            // Arguments are gathered from the outermost indexer inward, so m[1][2, 3] yields 2, 3,
            // then 1.
            List<ExpressionSyntax> elementAccessArgs = new List<ExpressionSyntax>();
            ExpressionSyntax expressionSyntax = elem;
            while (expressionSyntax is ElementAccessExpressionSyntax elementAccess)
            {
                foreach (ArgumentSyntax arg in elementAccess.ArgumentList.Arguments)
                {
                    elementAccessArgs.Add(arg.Expression);
                }
                expressionSyntax = elementAccess.Expression;
            }
            return elementAccessArgs;
        }

        private bool IsExcludeMethodCall(SemanticModelAdapter model, InvocationExpressionSyntax invocation, ExpressionSyntax elementAccessCaller)
        {
            MemberAccessExpressionSyntax memExp = invocation.Expression as MemberAccessExpressionSyntax;
            ExpressionSyntax exprSyntaxCaller = SyntaxNodeUtils.GetCaller(invocation);
            // The caller has its indexers stripped, so arr[0].Remove(x) and arr.Remove(x) both
            // lead back to arr, which must be the same variable as the indexed collection.
            while (exprSyntaxCaller is ElementAccessExpressionSyntax te)
            {
                exprSyntaxCaller = te.Expression;
            }
            if (!SyntaxNodeUtils.AreNodesTheSameVariable(model, exprSyntaxCaller, elementAccessCaller, SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways))
            {
                return false;
            }
            // Only after the variable matches is the method name checked, by substring against the
            // exclusion list.
            if (!_methodNamesForExclude.Any(str => memExp.Name.GetNormalizedText().Contains(str)))
            {
                return false;
            }
            return true;
        }
    }
}
