using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.CodeAnalysis;
using BelraVex.ObmeRix.Core.VirtualValues;

namespace BelraVex.ObmeRix.Analyzer.Core
{
    /// <summary>
    /// The semantic models of one project's compilation, made on first use, with the caches the
    /// rules and the data-flow engine share between the files of the project. The models of the
    /// projects it references are reached through the dependent caches.
    /// </summary>
    public partial class SemanticModelCachesContainer
    {
        private readonly Compilation _compilation;
        private readonly CancellationToken _cancellationToken;
        private readonly Dictionary<string, SyntaxTree> _treesByPath;
        private readonly ConcurrentDictionary<SyntaxTree, SemanticModelAdapter> _models = new();
        private readonly ThreadLocal<Stack<InvocationStackItem>> _invocationEvaluationStacks = new(() => new Stack<InvocationStackItem>());
        private Dictionary<string, Lazy<SemanticModelCachesContainer>> _dependentCaches = new();
        private int _pendingAnalysisUnitsCount;

        public TargetFrameworkInfo TargetFramework { get; }

        public SemanticModelCachesContainer(Compilation compilation, IEnumerable<Document> documents, CancellationToken cancellationToken,
            TargetFrameworkInfo targetFramework = null)
        {
            _compilation = compilation;
            _cancellationToken = cancellationToken;
            TargetFramework = targetFramework;
            _treesByPath = new Dictionary<string, SyntaxTree>(StringComparer.OrdinalIgnoreCase);

            foreach (var tree in compilation.SyntaxTrees)
            {
                if (!string.IsNullOrEmpty(tree.FilePath))
                    _treesByPath[tree.FilePath] = tree;
            }
        }

        /// <summary>
        /// The caches of the referenced projects, keyed by project path; a lazy value may be null
        /// when the project does not compile.
        /// </summary>
        public void InitDependentCaches(Dictionary<string, Lazy<SemanticModelCachesContainer>> dependentCaches)
        {
            _dependentCaches = dependentCaches ?? new();
        }

        public void IncrementPendingAnalysisUnitsCount() => Interlocked.Increment(ref _pendingAnalysisUnitsCount);

        /// <summary>
        /// Called when the unit of a file is done: the file's model is dropped, and when no unit of
        /// the project is left, every model of the project.
        /// </summary>
        public void DecrementPendingAnalysisUnitsCount(string path)
        {
            if (path != null && _treesByPath.TryGetValue(path, out var tree))
                _models.TryRemove(tree, out _);

            if (Interlocked.Decrement(ref _pendingAnalysisUnitsCount) <= 0)
                _models.Clear();
        }

        /// <summary>
        /// The methods whose bodies the data-flow engine is evaluating on this thread, innermost first.
        /// </summary>
        public Stack<InvocationStackItem> GetInvocationEvaluationStackForCurrentThread() => _invocationEvaluationStacks.Value;

        /// <summary>
        /// The model of a file of this project.
        /// </summary>
        public SemanticModelAdapter GetModelForCurrentProject(string path)
        {
            if (path == null || !_treesByPath.TryGetValue(path, out var tree))
                throw new ArgumentException($"The file '{path}' is not part of the compilation.", nameof(path));

            return GetModel(tree);
        }

        /// <summary>
        /// The model of a tree of this project or of a referenced one; null when no project holds it.
        /// </summary>
        public SemanticModelAdapter GetModelForTree(SyntaxTree tree)
        {
            if (tree == null)
                return null;
            if (_compilation.ContainsSyntaxTree(tree))
                return GetModel(tree);

            foreach (var dependentCache in _dependentCaches.Values)
            {
                var model = dependentCache.Value?.GetModelForTree(tree);
                if (model != null)
                    return model;
            }

            return null;
        }

        /// <summary>
        /// Maps a metadata symbol of a referenced project back to its declaration in that project's source.
        /// </summary>
        public ISymbol FindSourceDefinition(ISymbol symbol)
        {
            if (symbol == null)
                return null;

            foreach (var dependentCache in _dependentCaches.Values)
            {
                var compilation = dependentCache.Value?._compilation;
                if (compilation == null
                    || !string.Equals(compilation.AssemblyName, symbol.ContainingAssembly?.Name, StringComparison.Ordinal))
                    continue;

                var found = SymbolKey(compilation, symbol);
                if (found != null)
                    return found;
            }

            return null;
        }

        private static ISymbol SymbolKey(Compilation compilation, ISymbol symbol)
        {
            var id = symbol.GetDocumentationCommentId();
            if (id == null)
                return null;

            return DocumentationCommentId.GetFirstSymbolForDeclarationId(id, compilation);
        }

        private SemanticModelAdapter GetModel(SyntaxTree tree)
            => _models.GetOrAdd(tree, t => new SemanticModelAdapter(_compilation.GetSemanticModel(t), this, _cancellationToken));
    }
}
