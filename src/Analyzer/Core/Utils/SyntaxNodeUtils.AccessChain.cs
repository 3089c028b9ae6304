/*
 * Compares, hashes and joins AccessChain instances, and decides which expression kinds can be part
 * of a chain. Two chains are equal when they have the same number of chunks and each pair of
 * chunks resolves to the same symbol through the semantic model. A syntax walker gathers
 * member-like expressions under a starting node into an ordered list. Its FindMemberOptions decide
 * whether member accesses, element accesses and calls are recorded whole or walked into. An
 * optional predicate can stop descent into any node.
 */
using System.Threading;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core.Annotations;
using BelraVex.ObmeRix.Core.Utils;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace BelraVex.ObmeRix.Analyzer.Core.Utils
{
    public static partial class SyntaxNodeUtils
    {
        public partial class AccessChain
        {
            /// <summary>
            /// Cheap checks run first: reference identity, then chunk count. Only then are the
            /// chunks compared pairwise by symbol.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (this == obj)
                    return true;

                if (obj is AccessChain other)
                {
                    // Zip stops at the shorter sequence, so without this count check a chain would
                    // equal any longer chain that starts with the same chunks.
                    if (other._cashedChunks.Count != _cashedChunks.Count)
                        return false;

                    foreach (var (chunk1, chunk2) in Chunks.Zip(other.Chunks, (x, y) => (x, y)))
                    {
                        if (!ChunkEquals(chunk1, chunk2, _model, _comparrisonOptions))
                            return false;
                    }

                    return true;
                }

                return false;

                // A chunk equals itself. Distinct creation expressions are never equal, whatever
                // symbol they resolve to, so two separate `new` expressions never count as the
                // same access.
                static bool ChunkEquals(SyntaxNode chunk1, SyntaxNode chunk2, SemanticModelAdapter model, NodesComparrisonOptions options)
                {
                    if (chunk1 == chunk2)
                        return true;

                    if (chunk1 is BaseObjectCreationExpressionSyntax or ArrayCreationExpressionSyntax ||
                        chunk2 is BaseObjectCreationExpressionSyntax or ArrayCreationExpressionSyntax)
                    {
                        return false;
                    }

                    ISymbol? f, g;
                    f = model.GetSymbol(chunk1);
                    g = model.GetSymbol(chunk2);

                    // Two nodes that both resolve to no symbol count as unequal, even though the
                    // comparer alone would treat null and null as equal.
                    return (f != null || g != null) && SymbolEqualityComparer.Default.Equals(f, g);
                }
            }
            /// <summary>
            /// Returns the value stored by UpdateHash, so any change to the chunks must be followed
            /// by a call to UpdateHash.
            /// </summary>
            public override int GetHashCode()
            {
                return _hash;
            }

            public AccessChain ConcatWith(AccessChain other)
            {
                // The chunks of this chain come first, then those of other, so `a.b` joined with
                // `c` gives `a`, `b`, `c`.
                var result = new AccessChain
                {
                    _cashedChunks = _cashedChunks.Concat(other._cashedChunks).ToList(),
                };

                // The semantic model comes from this chain if it has one, otherwise from other.
                result._model = _model ?? other._model;

                // The combined chunks differ from both inputs, so the hash is computed again here.
                result.UpdateHash(result.Chunks);

                return result;
            }

            internal static bool IsChainableExpression(SyntaxNode expression)
            {
                if (expression is not ExpressionSyntax)
                    return false;

                if (expression is MemberAccessExpressionSyntax or
                                  MemberBindingExpressionSyntax or
                                  ElementBindingExpressionSyntax or
                                  InvocationExpressionSyntax or
                                  ConditionalAccessExpressionSyntax or
                                  ElementAccessExpressionSyntax or
                                  ParenthesizedExpressionSyntax or
                                  BaseObjectCreationExpressionSyntax or
                                  PostfixUnaryExpressionSyntax or
                                  PrefixUnaryExpressionSyntax or
                                  CastExpressionSyntax or
                                  IdentifierNameSyntax or BinaryExpressionSyntax)
                {
                    // The only binary expression accepted is `as`: `x as T` can be chained, but `a
                    // + b` is rejected.
                    if (expression is not BinaryExpressionSyntax || expression.IsKind(SyntaxKind.AsExpression))
                        return true;
                }

                return false;
            }
        }

        /// <summary>
        /// The collected expressions are stored in Expressions in visit order. The root FirstNode
        /// is walked into rather than recorded.
        /// </summary>
        private class GetMemberNodesWalker : CSharpSyntaxWalker
        {
            public List<ExpressionSyntax> Expressions { get; }

            private SemanticModelAdapter Model { get; }

            private SyntaxNode FirstNode { get; }

            private FindMemberOptions FindMemberOptions { get; }

            private Func<SyntaxNode, bool>? DescendIntoChildren { get; }

            public GetMemberNodesWalker(
                SemanticModelAdapter model,
                SyntaxNode firstNode,
                FindMemberOptions findMemberOptions,
                Func<SyntaxNode, bool>? descendIntoChildren = null)
            {
                Model = model;
                FirstNode = firstNode;
                FindMemberOptions = findMemberOptions;
                Expressions = new List<ExpressionSyntax>();
                DescendIntoChildren = descendIntoChildren;
            }

            public override void DefaultVisit(SyntaxNode node)
            {
                // Base visits end up here, so a predicate that returns false leaves that node's
                // children unvisited. A null predicate walks everything.
                if (DescendIntoChildren is null || DescendIntoChildren(node))
                    base.DefaultVisit(node);
            }

            public override void VisitInvocationExpression(InvocationExpressionSyntax node)
            {
                if (CommonVisitInvocationOrCreationExpression(node, node.ArgumentList))
                {
                    base.VisitInvocationExpression(node);
                }
            }

            public override void VisitElementAccessExpression(ElementAccessExpressionSyntax node)
            {
                // The starting node is opened rather than recorded. Walking from `a[i]` therefore
                // collects `a` and `i`, not the whole expression.
                if (FirstNode == node)
                {
                    base.VisitElementAccessExpression(node);
                    return;
                }

                // With SkipMemberAccess the walker descends, so the target and the index are
                // collected separately. Otherwise `a[i]` is recorded whole, and its arguments are
                // walked only if AlwaysParseArguments is also set.
                if (FindMemberOptions.AreEqual(FindMemberOptions.SkipMemberAccess))
                    base.VisitElementAccessExpression(node); // skip right part
                else
                {
                    Expressions.Add(node);

                    if (FindMemberOptions.AreEqual(FindMemberOptions.AlwaysParseArguments))
                        Visit(node.ArgumentList);
                }
            }

            public override void VisitConditionalAccessExpression(ConditionalAccessExpressionSyntax node)
            {
                if (FirstNode == node)
                {
                    base.VisitConditionalAccessExpression(node);
                    return;
                }

                // Without SkipMemberAccess, `a?.b` is recorded whole. For an element binding such
                // as `a?[i]`, the binding part is also walked under AlwaysParseArguments, so index
                // expressions are found.
                if (!FindMemberOptions.AreEqual(FindMemberOptions.SkipMemberAccess))
                {
                    Expressions.Add(node);

                    if (node.WhenNotNull is ElementBindingExpressionSyntax
                        && FindMemberOptions.AreEqual(FindMemberOptions.AlwaysParseArguments))
                    {
                        // Walking WhenNotNull reaches the bracketed arguments of the element
                        // binding.
                        Visit(node.WhenNotNull);
                    }
                }
                else if (node.WhenNotNull is ElementBindingExpressionSyntax) // skip right part
                    base.VisitConditionalAccessExpression(node);
                else
                    Expressions.Add(node);
            }

            public override void VisitMemberAccessExpression(MemberAccessExpressionSyntax node)
            {
                if (FirstNode == node)
                {
                    // first visit to this node
                    base.VisitMemberAccessExpression(node);
                    return;
                }

                // A nested member access is recorded whole and not walked into, so `a.b.c` below
                // the root yields one entry.
                Expressions.Add(node);
            }

            public override void VisitIdentifierName(IdentifierNameSyntax node)
            {
                // Identifiers are leaves of a chain and are recorded directly.
                Expressions.Add(node);
            }

            public override void VisitGenericName(GenericNameSyntax node)
            {
                Expressions.Add(node);
            }

            public override void VisitThisExpression(ThisExpressionSyntax node)
            {
                Expressions.Add(node);
            }

            public override void VisitBaseExpression(BaseExpressionSyntax node)
            {
                Expressions.Add(node);
            }

            public override void VisitObjectCreationExpression(ObjectCreationExpressionSyntax node)
            {
                if (CommonVisitInvocationOrCreationExpression(node, node.ArgumentList))
                {
                    base.VisitObjectCreationExpression(node);
                }
            }

            public override void VisitImplicitObjectCreationExpression(ImplicitObjectCreationExpressionSyntax node)
            {
                if (CommonVisitInvocationOrCreationExpression(node, node.ArgumentList))
                {
                    base.VisitImplicitObjectCreationExpression(node);
                }
            }

            /// <summary>
            /// The return value tells the caller whether to walk children through the base visit.
            /// Under Method, `Foo(x)` is recorded whole, `x` is collected only with
            /// AlwaysParseArguments, and false is returned. Otherwise true is returned, and the
            /// base visit then records `Foo` and `x` separately.
            /// </summary>
            private bool CommonVisitInvocationOrCreationExpression(ExpressionSyntax node, ArgumentListSyntax argumentList)
            {
                if (FindMemberOptions.AreEqual(FindMemberOptions.Method))
                {
                    Expressions.Add(node);

                    if (FindMemberOptions.AreEqual(FindMemberOptions.AlwaysParseArguments))
                        Visit(argumentList);

                    // Returning false here keeps the caller from walking the same arguments a
                    // second time.
                    return false;
                }

                return true;
            }
        }
    }
}
