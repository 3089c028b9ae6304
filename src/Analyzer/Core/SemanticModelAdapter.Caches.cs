using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Core.Utils;
using BelraVex.ObmeRix.Core.VirtualValues;

namespace BelraVex.ObmeRix.Analyzer.Core
{
    /// <summary>
    /// The caches of the data-flow engine. What depends on syntax nodes is kept per tree; what is
    /// keyed by symbols (the results of evaluated methods, their immutability, the dependencies of
    /// declarations) is shared by the files of the project through the caches container.
    /// </summary>
    public partial class SemanticModelAdapter
    {
        private readonly ConcurrentDictionary<(SyntaxNode, SyntaxNode, SyntaxNodeUtils.NodesComparrisonOptions), bool> _sameVariableCache = new();
        private readonly ConcurrentDictionary<(SyntaxNode, SyntaxNode), IEnumerable<ArgumentSyntax>> _collectedRefArgumentsCache = new();
        private readonly ConcurrentDictionary<(SyntaxNode, bool), List<(List<IVirtualValue> values, VirtualValuesContainer container)>> _loopContainers = new();
        private readonly ConcurrentDictionary<(SyntaxNode, VirtualValuesContainer), Dictionary<SyntaxNode, List<IVirtualVariable>>> _argumentAnnotations = new();

        private SemanticModelCachesContainer.SymbolCaches SymbolCaches => CachesContainer?.Caches ?? _ownSymbolCaches;
        private readonly SemanticModelCachesContainer.SymbolCaches _ownSymbolCaches = new();

        /// <summary>
        /// What the declarations of the project read and change, keyed by the declaration's symbol.
        /// </summary>
        public ConcurrentDictionary<ISymbol, DeclarationInfo> DependencesInfoOfDeclarationsCache => SymbolCaches.DeclarationsInfo;

        public Stack<InvocationStackItem> GetInvocationEvaluationStackForCurrentThread()
            => CachesContainer?.GetInvocationEvaluationStackForCurrentThread() ?? (_ownInvocationStack ??= new Stack<InvocationStackItem>());
        private Stack<InvocationStackItem> _ownInvocationStack;

        private readonly ConcurrentDictionary<SyntaxNode, List<Tuple<SyntaxNode, VariableValueInfo, VariableValueInfo>>> _functionValues = new();

        /// <summary>
        /// What the walk of the enclosing function knows about the variable at <paramref name="node"/>:
        /// its kind and its assignments. With <paramref name="wholeMember"/> the walk covers the whole
        /// member rather than the innermost lambda or local function. A node outside any function
        /// gets an info of kind Error.
        /// </summary>
        public VariableValueInfo GetVariableValueInfo(SyntaxNode node, bool wholeMember = false)
        {
            var function = GetFunctionBody(node, wholeMember);
            if (function == null)
                return new VariableValueInfo(this, node);

            var entry = GetFunctionValues(function).LastOrDefault(t => t.Item1 == node);
            return entry?.Item2 ?? entry?.Item3 ?? new VariableValueInfo(this, function);
        }

        /// <summary>
        /// Every value that the walk of the enclosing function records for the variable of <paramref name="node"/>.
        /// </summary>
        public IEnumerable<VariableValueInfo> GetAllVariableValueInfos(SyntaxNode node, bool wholeMember = false)
        {
            var function = GetFunctionBody(node, wholeMember);
            var symbol = GetSymbol(node);
            if (function == null || symbol == null)
                return Enumerable.Empty<VariableValueInfo>();

            return GetFunctionValues(function)
                   .Select(t => (node: t.Item1, info: t.Item2 ?? t.Item3))
                   .Where(t => t.info != null && SymbolEqualityComparer.Default.Equals(t.info.Symbol ?? GetSymbol(t.node), symbol))
                   .Select(t => t.info)
                   .ToList();
        }

        private List<Tuple<SyntaxNode, VariableValueInfo, VariableValueInfo>> GetFunctionValues(SyntaxNode function)
            => _functionValues.GetOrAdd(function, f => GetModelAdapter(f) is { } model ? VariableValueInfo.ParseFunction(model, f) : new());

        private static SyntaxNode GetFunctionBody(SyntaxNode node, bool wholeMember)
        {
            SyntaxNode body = null;
            for (var current = node; current != null; current = current.Parent)
            {
                SyntaxNode currentBody = current switch
                {
                    AnonymousFunctionExpressionSyntax lambda => lambda.Body,
                    LocalFunctionStatementSyntax local => (SyntaxNode)local.Body ?? local.ExpressionBody,
                    BaseMethodDeclarationSyntax method => (SyntaxNode)method.Body ?? method.ExpressionBody,
                    AccessorDeclarationSyntax accessor => (SyntaxNode)accessor.Body ?? accessor.ExpressionBody,
                    PropertyDeclarationSyntax property => property.ExpressionBody,
                    IndexerDeclarationSyntax indexer => indexer.ExpressionBody,
                    _ => null
                };

                if (currentBody != null && currentBody.Contains(node))
                {
                    body = currentBody;
                    if (!wholeMember || current is MemberDeclarationSyntax or AccessorDeclarationSyntax)
                        return body;
                }
            }

            return body;
        }

        public bool? GetCachedAreNodesTheSameVariable(SyntaxNode node1, SyntaxNode node2, SyntaxNodeUtils.NodesComparrisonOptions options)
            => _sameVariableCache.TryGetValue((node1, node2, options), out var value) ? value : null;

        public void SetCachedAreNodesTheSameVariable(SyntaxNode node1, SyntaxNode node2, SyntaxNodeUtils.NodesComparrisonOptions options, bool value)
            => _sameVariableCache[(node1, node2, options)] = value;

        public bool GetCachedImmutableState(ISymbol symbol, out bool? value)
        {
            value = null;
            return symbol != null && SymbolCaches.ImmutableStates.TryGetValue(symbol, out value);
        }

        public void SetCachedImmutableState(ISymbol symbol, bool? value)
        {
            if (symbol != null)
                SymbolCaches.ImmutableStates[symbol] = value;
        }

        public IEnumerable<ArgumentSyntax> GetCachedCollectedRefArguments(SyntaxNode fullExpression, SyntaxNode targetExpression)
            => _collectedRefArgumentsCache.TryGetValue((fullExpression, targetExpression), out var arguments) ? arguments : null;

        public void SetCachedCollectedRefArguments(SyntaxNode fullExpression, SyntaxNode targetExpression, IEnumerable<ArgumentSyntax> arguments)
            => _collectedRefArgumentsCache[(fullExpression, targetExpression)] = arguments;

        /// <summary>
        /// The values a loop leaves, once evaluated for the same values before it.
        /// </summary>
        public bool GetLoopContainer(SyntaxNode loop, List<IVirtualValue> values, bool flag, out VirtualValuesContainer container)
        {
            container = null;
            if (!_loopContainers.TryGetValue((loop, flag), out var entries))
                return false;

            lock (entries)
                container = entries.FirstOrDefault(e => e.values.SequenceEqual(values)).container;

            return container != null;
        }

        public void AddLoopContainer(SyntaxNode loop, List<IVirtualValue> values, bool flag, VirtualValuesContainer container)
        {
            var entries = _loopContainers.GetOrAdd((loop, flag), _ => new());
            lock (entries)
                entries.Add((values, container));
        }

        /// <summary>
        /// The annotated variables of the invocations of an expression, once evaluated in the same container.
        /// </summary>
        public bool GetArgumentAnnotationsFromCache(SyntaxNode expression, VirtualValuesContainer container,
            out Dictionary<SyntaxNode, List<IVirtualVariable>> annotations)
            => _argumentAnnotations.TryGetValue((expression, container), out annotations);

        public void AddArgumenAnnotataionsToCache(SyntaxNode expression, VirtualValuesContainer container,
            Dictionary<SyntaxNode, List<IVirtualVariable>> annotations)
            => _argumentAnnotations[(expression, container)] = new Dictionary<SyntaxNode, List<IVirtualVariable>>(annotations);

        /// <summary>
        /// The results of the evaluations of a method, keyed by the values of its arguments.
        /// </summary>
        public bool GetVirtualValuesFromCache(ISymbol methodSymbol, out InvocationCacheItem cacheItem)
        {
            cacheItem = null;
            return methodSymbol != null && SymbolCaches.Invocations.TryGetValue(methodSymbol, out cacheItem);
        }

        public void AddVirtualValuesToCache(ISymbol methodSymbol, IList<IVirtualValue> argValues, MemberContainingValue thisValue,
            ConcurrentBag<InvocationResults> results)
        {
            if (methodSymbol == null)
                return;

            var caches = SymbolCaches;
            var added = false;
            var item = caches.Invocations.GetOrAdd(methodSymbol, _ =>
            {
                added = true;
                return new InvocationCacheItem(argValues, thisValue, results, caches.VirtualValuesInternTable);
            });

            if (!added)
                item.AddResultForValues(argValues, thisValue, results);
        }
    }

    public partial class SemanticModelCachesContainer
    {
        /// <summary>
        /// The symbol-keyed caches that the files of one project share.
        /// </summary>
        public class SymbolCaches
        {
            public ConcurrentDictionary<ISymbol, DeclarationInfo> DeclarationsInfo { get; } = new(SymbolEqualityComparer.Default);

            public ConcurrentDictionary<ISymbol, bool?> ImmutableStates { get; } = new(SymbolEqualityComparer.Default);

            public ConcurrentDictionary<ISymbol, InvocationCacheItem> Invocations { get; } = new(SymbolEqualityComparer.Default);

            public ConcurrentDictionary<IVirtualValue, IVirtualValue> VirtualValuesInternTable { get; } = new();
        }

        public SymbolCaches Caches { get; } = new();
    }
}
