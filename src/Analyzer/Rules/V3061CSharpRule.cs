/*
 * Reports parameters whose first reference in the body of a method, constructor, local function,
 * parenthesized lambda or anonymous method is the target of a plain assignment that does not read
 * the parameter. Each visitor hands its parameter list and body to ApplyRuleV3061. That method
 * skips an absent list or body and appends one error per pair found by ApplyRuleV3061_Impl. The
 * implementation flattens the body once into pre-order nodes and pairs each parameter with its
 * first identifier use. It then drops out and ref parameters, uses inside if, switch, try or loop
 * statements that fail the branch checks, captured parameters, and uses preceded by conditional
 * preprocessor directives.
 */
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using System.Collections.Generic;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using EvbenorReportsLibrary.AnalyzerReport.Enums;
using System.Linq;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
    /// <summary>
    /// Warning V3061.
    /// <br/><br/>
    /// Original diagnostic message:
    /// <br/>
    /// Parameter is always rewritten in method body before being used.
    /// </summary>
    public class V3061CSharpRule : ISingleErrorCodeRule, IVisitMethodDeclarationRule, IVisitParenthesizedLambdaExpressionRule, IVisitAnonymousMethodExpressionRule, IVisitConstructorDeclarationRule, IVisitLocalFunctionStatementRule
    {
        #region Rude visitor
        /// <summary>
        /// Each visitor passes its node's Body, so expression-bodied methods, constructors and
        /// local functions have a null body and are ignored by ApplyRuleV3061.
        /// </summary>
        public void VisitLocalFunctionStatement(SemanticModelAdapter model, VisitInfo visitInfo, LocalFunctionStatementSyntax node, AnalysisResults results)
        {
            ApplyRuleV3061(model, node.ParameterList.Parameters.ToList(), node.Body, results);
        }

        public void VisitConstructorDeclaration(SemanticModelAdapter model, VisitInfo visitInfo, ConstructorDeclarationSyntax node, AnalysisResults results)
        {
            ApplyRuleV3061(model, node.ParameterList.Parameters.ToList(), node.Body, results);
        }

        public void VisitMethodDeclaration(SemanticModelAdapter model, VisitInfo visitInfo, MethodDeclarationSyntax node, AnalysisResults results)
        {
            ApplyRuleV3061(model, node.ParameterList.Parameters.ToList(), node.Body, results);
        }

        public void VisitParenthesizedLambdaExpression(SemanticModelAdapter model, VisitInfo visitInfo, ParenthesizedLambdaExpressionSyntax node, AnalysisResults results)
        {
            // A lambda's Body is either a block or a bare expression, and both are searched the
            // same way.
            ApplyRuleV3061(model, node.ParameterList.Parameters.ToList(), node.Body, results);
        }

        public void VisitAnonymousMethodExpression(SemanticModelAdapter model, VisitInfo visitInfo, AnonymousMethodExpressionSyntax node, AnalysisResults results)
        {
            // The delegate { } form has no parameter list, so the conditional access yields null
            // and nothing is checked.
            ApplyRuleV3061(model, node.ParameterList?.Parameters.ToList(), node.Body, results);
        }

        public void ApplyRuleV3061(SemanticModelAdapter model, List<ParameterSyntax> parameters, SyntaxNode body, AnalysisResults results)
        {
            if (parameters is null || body is null)
            {
                return;
            }

            if (ApplyRuleV3061_Impl(model, parameters, body, out List<ParamNodePair> errNodesList))
            {
                // Each error lists the offending identifier first and the parameter declaration
                // second. The verbose text uses the parameter's ValueText, so an @-prefixed name
                // appears without the @.
                foreach (var errNode in errNodesList)
                {
                    results.AppendError(this, new List<SyntaxNode>
                    {
                        errNode.Node,
                        errNode.Param
                    }, AnalyzerResources.V3061Message, string.Format(AnalyzerResources.V3061VerboseMessage, errNode.Param.Identifier.ValueText));
                }
            }
        }
        #endregion

        public const string errorCode = "V3061";
        private const uint defaultLevel = 1;
        private uint level = defaultLevel;

        public AnalyzerType AnalyzerType => AnalyzerType.General;

        public string ErrorCode => errorCode;

        public uint Level => level;

        public uint CWEId => 0;

        /// <summary>
        /// Pairs a parameter with the identifier at its first reference in the body, which is also
        /// the node that gets reported.
        /// </summary>
        private struct ParamNodePair
        {
            public ParameterSyntax Param { get; set; }
            public IdentifierNameSyntax Node { get; set; }
        }

        /// <summary>
        /// Preprocessor directive kinds checked by AreConditionalTrivia. Any of them ahead of a
        /// candidate's first use drops that candidate.
        /// </summary>
        private static readonly SyntaxKind[] ConditionalDirectives =
        [
            SyntaxKind.IfDirectiveTrivia,
            SyntaxKind.ElseDirectiveTrivia,
            SyntaxKind.ElifDirectiveTrivia,
            SyntaxKind.EndIfDirectiveTrivia,
        ];

        private bool ApplyRuleV3061_Impl(SemanticModelAdapter model, List<ParameterSyntax> parameters, SyntaxNode body, out List<ParamNodePair> errNodesList)
        {
            errNodesList = [];
            // Materialized once in pre-order, which matches source order. GetParamNodeList,
            // AreConditionalTrivia and the if check all depend on this list and its ordering.
            var bodyNodes = body.DescendantNodes().ToList();

            foreach (ParamNodePair pnPair in GetParamNodeList(model, parameters, bodyNodes))
            {
                // Only a plain '=' whose left side is the first use qualifies. In p.X = 1 the
                // parent is a member access, and p += 1 is a compound assignment, so neither is
                // reported.
                if (pnPair.Node.Parent.IsKind(SyntaxKind.SimpleAssignmentExpression))
                {
                    var parent = (AssignmentExpressionSyntax)pnPair.Node.Parent;
                    // The right side must not mention the parameter. So p = p + 1, which reads the
                    // incoming value, is skipped, while p = 0 goes on to the next check.
                    if (parent.Left == pnPair.Node && !parent.Right.DescendantNodesAndSelf().OfType<IdentifierNameSyntax>().Any(p => SyntaxNodeUtils.CompareExpressions(model, pnPair.Node, p, SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways)))
                    {
                        // Assignments to out and ref parameters are seen by the caller, so such
                        // parameters are never candidates.
                        if (!pnPair.Param.Modifiers.Any(p => p.IsKind(SyntaxKind.OutKeyword) || p.IsKind(SyntaxKind.RefKeyword)))
                        {
                            // The statement returned here selects a branch check below. A null
                            // result bypasses the branch checks, leaving only the capture and
                            // directive tests.
                            var groupParent = parent.UpToKind(SyntaxKind.IfStatement,
                                                              SyntaxKind.SwitchStatement,
                                                              SyntaxKind.TryStatement,
                                                              SyntaxKind.WhileStatement,
                                                              SyntaxKind.ForStatement,
                                                              SyntaxKind.ForEachStatement,
                                                              SyntaxKind.ForEachVariableStatement);
                            if (groupParent != null)
                            {
                                // A continue inside this switch applies to the foreach over pairs,
                                // so the candidate is dropped whenever its branch check returns
                                // false.
                                switch (groupParent.Kind())
                                {
                                    case SyntaxKind.IfStatement:
                                        if (!IsIncorrectCorrectIfStatement(model, groupParent as IfStatementSyntax, pnPair.Node, bodyNodes))
                                        {
                                            continue;
                                        }

                                        break;
                                    case SyntaxKind.TryStatement:
                                        if (!IsIncorrectTryStatement(model, groupParent as TryStatementSyntax, pnPair.Node))
                                        {
                                            continue;
                                        }

                                        break;
                                    case SyntaxKind.SwitchStatement:
                                        if (!IsIncorrectSwitchStatement(model, groupParent as SwitchStatementSyntax, pnPair.Node))
                                        {
                                            continue;
                                        }

                                        break;
                                    case SyntaxKind.ForEachStatement:
                                    case SyntaxKind.ForEachVariableStatement:
                                        // A loop whose Statement is missing yields null nodes,
                                        // which IsUsedAtNodesAfterNode treats as no later use, so
                                        // the candidate is dropped.
                                        if (!IsIncorrectCicleBody(model, (groupParent as CommonForEachStatementSyntax)?.Statement?.DescendantNodes(), pnPair.Node))
                                        {
                                            continue;
                                        }

                                        break;
                                    case SyntaxKind.ForStatement:
                                        if (!IsIncorrectCicleBody(model, (groupParent as ForStatementSyntax)?.Statement?.DescendantNodes(), pnPair.Node))
                                        {
                                            continue;
                                        }

                                        break;
                                    case SyntaxKind.WhileStatement:
                                        if (!IsIncorrectCicleBody(model, (groupParent as WhileStatementSyntax)?.Statement?.DescendantNodes(), pnPair.Node))
                                        {
                                            continue;
                                        }
                                        
                                        break;
                                }
                            }

                            // IsClosedObject returns null when data flow analysis gives no result.
                            // That is treated like a capture, so only a definite false lets the
                            // pair through.
                            if (IsClosedObject(model, pnPair) != false || AreConditionalTrivia(bodyNodes, pnPair.Node))
                            {
                                continue;
                            }
                            
                            errNodesList.Add(new ParamNodePair { Param = pnPair.Param, Node = pnPair.Node });
                        }
                    }
                }
            }

            return errNodesList.Count != 0;
        }

        private List<ParamNodePair> GetParamNodeList(SemanticModelAdapter model, List<ParameterSyntax> parameters, List<SyntaxNode> bodyNodes)
        {
            var listNodes = new List<ParamNodePair>(parameters.Count);
            // With no parameters the body's identifiers are never collected.
            if (parameters.Count == 0)
            {
                return listNodes;
            }

            var identifiersInMethodBody = bodyNodes.OfType<IdentifierNameSyntax>().ToList();
            foreach (var param in parameters)
            {
                // Parameters never referenced in the body get no pair and so are never reported.
                var identifier = GetParamFirstNode(model, param, identifiersInMethodBody);
                if (identifier is not null)
                {
                    listNodes.Add(new ParamNodePair { Node = identifier, Param = param });
                }
            }

            return listNodes;
        }

        private IdentifierNameSyntax GetParamFirstNode(SemanticModelAdapter model, ParameterSyntax param, List<IdentifierNameSyntax> identifiersInMethodBody)
        {
            // A parameter the model resolves to no symbol cannot be matched and produces no pair.
            var symbolParam = model.GetSymbol(param);
            if (symbolParam is null)
            {
                return null;
            }

            // FirstOrDefault over the pre-order list picks the textually first identifier that
            // binds to this parameter.
            return identifiersInMethodBody.FirstOrDefault(p => model.GetSymbol(p).EqualsSymbol(symbolParam));
        }

        private bool AreConditionalTrivia(List<SyntaxNode> bodyNodes, SyntaxNode last)
        {
            // Ancestors of last come before it in pre-order. So a directive anywhere inside an
            // enclosing statement counts, even one placed after last in the source.
            return bodyNodes
                .TakeWhile(p => p != last)
                .Any(p => p.DescendantTrivia().Any(s => ConditionalDirectives.Any(q => s.IsKind(q))));
        }

        /// <summary>
        /// Looks for the parameter's symbol among the Captured variables of a data flow analysis
        /// run on its first-use identifier.
        /// </summary>
        private bool? IsClosedObject(SemanticModelAdapter model, ParamNodePair paramNode)
        {
            var dataFlow = model.AnalyzeDataFlow(paramNode.Node);
            if (dataFlow is null)
            {
                return null;
            }

            return dataFlow.Captured.Any(p => p.EqualsSymbol(model.GetSymbol(paramNode.Node)));
        }

        private bool IsIncorrectCorrectIfStatement(SemanticModelAdapter model, IfStatementSyntax node, IdentifierNameSyntax identifier, List<SyntaxNode> bodyNodes)
        {
            var firstPaths = (node.Statement as BlockSyntax);
            var secondPath = (node.Else?.Statement as BlockSyntax);

            // The then-branch must be a block, and so must the else-branch when one exists;
            // otherwise the candidate is dropped.
            if (firstPaths is null || (secondPath is null && node.Else is not null))
            {
                return false;
            }

            var alsoUsedAtUpNode = IsUsedAtNodesAfterNode(model, firstPaths.DescendantNodes(), identifier);
            var alsoUsedAtDownNode = IsUsedAtNodesAfterNode(model, secondPath?.DescendantNodes(), identifier);

            // For if (c) { p = 5; Use(p); } nothing outside the if mentions p and p is used after
            // the assignment, so this returns true. For if (c) { p = 5; } Use(p); the outer
            // reference makes it false.
            return !bodyNodes.Except(node.DescendantNodesAndSelf()).OfType<IdentifierNameSyntax>().Any(p => SyntaxNodeUtils.CompareExpressions(model, p, identifier, SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways))
                && (alsoUsedAtUpNode || alsoUsedAtDownNode);
        }

        private bool IsIncorrectTryStatement(SemanticModelAdapter model, TryStatementSyntax node, IdentifierNameSyntax identifier)
        {
            bool alsoUsedAtTryBlock = IsUsedAtNodesAfterNode(model, node.Block?.DescendantNodes(), identifier);
            bool alsoUsedAtCatchBlocks = node.Catches.Any(p => IsUsedAtNodesAfterNode(model, p.Block?.DescendantNodes(), identifier));
            bool alsoUsedAtFinallyBlock = IsUsedAtNodesAfterNode(model, node.Finally?.Block?.DescendantNodes(), identifier);

            // Here is how the three flags combine. A later use in the try block gives true.
            // Otherwise, a use in exactly one of the catches or the finally gives true. A use in
            // both, or in neither, gives false.
            if (!alsoUsedAtTryBlock && (!alsoUsedAtFinallyBlock || alsoUsedAtCatchBlocks))
            {
                return alsoUsedAtCatchBlocks && !alsoUsedAtFinallyBlock;
            }

            return true;
        }

        private bool IsIncorrectSwitchStatement(SemanticModelAdapter model, SwitchStatementSyntax node, IdentifierNameSyntax identifier)
        {
            // True when any section uses the parameter again after the first use. Sections that do
            // not contain that identifier contribute false.
            return node.Sections.Any(p => IsUsedAtNodesAfterNode(model, p.DescendantNodes(), identifier));
        }

        private bool IsIncorrectCicleBody(SemanticModelAdapter model, IEnumerable<SyntaxNode> nodes, IdentifierNameSyntax identifier)
        {
            return IsUsedAtNodesAfterNode(model, nodes, identifier);
        }

        /// <summary>
        /// Skips nodes up to and including identifier, then looks for a later expression that
        /// CompareExpressions matches to it. If identifier is not among nodes, nothing remains and
        /// the result is false.
        /// </summary>
        private bool IsUsedAtNodesAfterNode(SemanticModelAdapter model, IEnumerable<SyntaxNode> nodes, IdentifierNameSyntax identifier)
        {
            if (nodes is null)
            {
                return false;
            }

            return nodes
                .SkipWhile(p => p != identifier)
                .Skip(1)
                .OfType<ExpressionSyntax>()
                .Any(p => SyntaxNodeUtils.CompareExpressions(model, p, identifier, SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways));
        }
    }
}
