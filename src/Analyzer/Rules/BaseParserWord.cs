/*
 * Collects left and right sides from a block's child statements, for declared variables with
 * initializers and for assignment statements, and hands them to a derived rule through
 * SearchAntagonists. Each pair is a BoxIdentifiers that keeps the statement's position among the
 * children, both side nodes, and the tokens that the derived GetTokensToNode extracts while
 * FilterNodes walks each side. Declarations go in one call and assignments in a second, and both
 * calls write to the same results.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Text;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
    public abstract class BaseParserWord
    {
        /// <summary>
        /// Setting Token also sets Text to the token's text, while setting Text resets Token to
        /// default, so whichever of the two is set last is the one that holds.
        /// </summary>
        protected class TokensToNode
        {
            public SyntaxToken Token
            {
                get => token;
                set
                {
                    token = value;
                    text = Token.Text;
                }
            }

            public string Text
            {
                get => text;
                set
                {
                    text = value;
                    token = default(SyntaxToken);
                }
            }

            public SyntaxNode Node { get; set; }

            private SyntaxToken token;
            private string text;
        }

        protected class BoxIdentifiers
        {
            public int Index { get; }
            public ImmutableArray<TokensToNode> Left { get; }
            public List<TokensToNode> Right { get; }
            public SyntaxNode LeftNode { get; }
            public SyntaxNode RightNode { get; }

            /// <summary>
            /// A null side becomes an empty collection, so Left and Right are never null, and
            /// building the collections here runs the lazy query that FilterNodes returns.
            /// </summary>
            public BoxIdentifiers(int index, IEnumerable<TokensToNode> left, IEnumerable<TokensToNode> right,
                SyntaxNode leftNode, SyntaxNode rightNode)
            {
                Index = index;
                Left = left != null ? left.ToImmutableArray() : ImmutableArray<TokensToNode>.Empty;
                Right = right != null ? right.ToList() : new List<TokensToNode>();
                LeftNode = leftNode;
                RightNode = rightNode;
            }
        }

        protected abstract void SearchAntagonists(SemanticModelAdapter model, SyntaxNode blockNode,
            List<BoxIdentifiers> identifiers, AnalysisResults results);

        protected abstract IEnumerable<TokensToNode> GetTokensToNode(SemanticModelAdapter model,
            SyntaxNode expressionSyntax, bool isAddLiteralExpression);

        protected void ParserIdentifiers(SemanticModelAdapter model, SyntaxNode blockNode,
            IEnumerable<SyntaxNode> childNodes, AnalysisResults results)
        {
            if (childNodes == null || childNodes.Count() <= 0)
            {
                return;
            }

            // index is the statement's position in childNodes, so int a = 1, b = 2; yields two
            // pairs with the same index; a variable without an initializer has a null RightNode
            // and is dropped by the Where filter.
            var identifiers = childNodes
                .SelectMany((n, index) =>
                {
                    var declaration =
                        (n as LocalDeclarationStatementSyntax)?.Declaration ??
                        (n as FieldDeclarationSyntax)?.Declaration;

                    if (declaration == null)
                    {
                        return new List<BoxIdentifiers>();
                    }

                    return declaration.Variables.Select((v) => new BoxIdentifiers(index,
                        new[]
                        {
                            new TokensToNode()
                            {
                                Node = v,
                                Token = v.Identifier
                            }
                        },
                        FilterNodes(model, v.Initializer), v, v.Initializer?.Value));
                })
                .Where(n => n != null && n.LeftNode != null && n.RightNode != null)
                .ToList();

            SearchAntagonists(model, blockNode, identifiers, results);

            // Only an expression statement holding an assignment, including compound ones such as
            // x += y, yields a pair; any other statement maps to null and is filtered out.
            identifiers = childNodes
                .Select((n, index) =>
                {
                    if (!(((n as ExpressionStatementSyntax)?.Expression as AssignmentExpressionSyntax)
                        is AssignmentExpressionSyntax expression))
                    {
                        return null;
                    }

                    return new BoxIdentifiers(index, FilterNodes(model, expression.Left),
                        FilterNodes(model, expression.Right),
                        expression.Left, expression.Right);
                })
                .Where(n => n != null && n.LeftNode != null && n.RightNode != null)
                .ToList();

            SearchAntagonists(model, blockNode, identifiers, results);
        }

        /// <summary>
        /// Returns null for a null node, otherwise a lazy sequence. The walk still yields lambdas,
        /// member and element accesses, invocations, initializers and identifier names, but it does
        /// not enter their children, so for a.b.c only the outer access is visited. Each visited
        /// node goes to GetTokensToNode with isAddLiteralExpression false, and results without a
        /// real token are dropped.
        /// </summary>
        private IEnumerable<TokensToNode> FilterNodes(SemanticModelAdapter model, SyntaxNode sourceNode)
        {
            if (sourceNode == null)
            {
                return null;
            }

            var nodes = sourceNode
                .DescendantNodesAndSelf(
                    dn => !((dn is SimpleLambdaExpressionSyntax) ||
                            (dn is MemberAccessExpressionSyntax) ||
                            (dn is ElementAccessExpressionSyntax) ||
                            (dn is InvocationExpressionSyntax) ||
                            (dn is InitializerExpressionSyntax) ||
                            (dn is IdentifierNameSyntax)))
                .SelectMany((dn) =>
                {
                    return GetTokensToNode(model, dn, false);
                })
                .Where((dn) => dn != null && dn.Token != default(SyntaxToken));

            return nodes;
        }
    }
}
