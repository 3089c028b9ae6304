/*
 * Finds every place in a document where a property, method, field, local or parameter is
 * referenced. It walks the document's top-level class, struct and record declarations once each
 * and caches, per type, a map from referenced symbol to the syntax references of its uses.
 * GetCallers and GetFilteredCallers both collect those root types (cached per file path) and run a
 * CallersWalker, which fills _callersCash for each root type not yet cached. They then poll
 * _findingStates until every root type is marked done before reading the cache. The caches are
 * static and shared across calls and threads, and the dictionaries compare symbols with
 * SimpleSymbolComparer rather than by instance.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using static BelraVex.ObmeRix.Analyzer.Core.Utils.ExpressionSyntaxExtensions;
using static BelraVex.ObmeRix.Analyzer.Core.Utils.SyntaxNodeExtensions;


namespace BelraVex.ObmeRix.Rules.RulesUtils;

internal static class CallersFindingUtils
{
    /// <summary>
    /// Keyed by syntax tree file path, so two trees with the same path share one entry; the value
    /// is that file's top-level class, struct and record symbols.
    /// </summary>
    private static ConcurrentDictionary<string, ConcurrentBag<ISymbol>> _rootTypeDeclarationsOfDocuments = new();
    /// <summary>
    /// For each root type symbol, maps each referenced symbol, normalized to its source original
    /// definition, to the references of its uses sorted by line number.
    /// </summary>
    private static ConcurrentDictionary<ISymbol, ConcurrentDictionary<ISymbol, List<SyntaxReference>>> _callersCash = new(SimpleSymbolComparer.Instance);
    /// <summary>
    /// False while a root type is being walked and true once its walk has finished; readers wait on
    /// this flag before reading _callersCash.
    /// </summary>
    private static ConcurrentDictionary<ISymbol, bool> _findingStates = new(SimpleSymbolComparer.Instance);
    /// <summary>
    /// Only references to these kinds are recorded and queried; types, namespaces, events and other
    /// kinds are ignored.
    /// </summary>
    private static ConcurrentBag<SymbolKind> _targetSymbolKinds = new()
    {
        SymbolKind.Property,
        SymbolKind.Method,
        SymbolKind.Field,
        SymbolKind.Local,
        SymbolKind.Parameter
    };

    public static List<SyntaxReference> GetCallers(SyntaxNode node, SemanticModelAdapter model)
    {
        // A node with no symbol, or whose symbol is of another kind, yields an empty list without
        // any walk.
        if (!model.TryGetSymbol(node, out ISymbol symb) || !_targetSymbolKinds.Contains(symb.Kind))
            return [];

        ConcurrentBag<ISymbol> rootTypeDeclarationsSymbols = GetSymbolsOfRootTypeDeclarations(model);

        CallersFindingUtils.CallersWalker walker = new();
        // Root types that already have a cache entry are skipped here, even if another thread is
        // still walking them; the loop below waits for those.
        walker.FindCallers(rootTypeDeclarationsSymbols, model);

        List<SyntaxReference> referenceCallers = [];
        // Normalized with the same two steps ProcessCaller applies to its keys, so a use of a
        // constructed generic member finds the entry stored under its definition.
        var originalDefinition = model.GetSourceDefinitionSymbol(symb.OriginalDefinition);
        foreach (var rootSymbol in rootTypeDeclarationsSymbols)
        {
            while (true)
            {
                if(_findingStates.TryGetValue(rootSymbol, out bool state) && state)
                {
                    break;
                }
                else
                {
                    // Waits for another thread (or this one) to finish walking this root type; the
                    // flag turns true after the walker has merged its results into the cache or
                    // after the walk has ended with an exception, so reading the cache before that
                    // could return a partial list.
                    Thread.Sleep(100);
                }
            };

            // A missing cache entry or a missing key means this root type holds no references to
            // the symbol, so it adds nothing.
            if (_callersCash.TryGetValue(rootSymbol, out var callersDictionary))
            {
                if(callersDictionary.TryGetValue(originalDefinition, out var list))
                {
                    referenceCallers.AddRange(list);
                }
            }
        }

        return referenceCallers;
    }


    /// <returns>Key = Caller symbol, Value = Found references</returns>
    public static Dictionary<ISymbol, List<SyntaxReference>> GetFilteredCallers(SemanticModelAdapter model, SymbolKind kind, SyntaxNode containingNode = null)
    {
        // Groups references by every referenced symbol of the given kind. When containingNode is
        // set, only references inside that node are kept, but a symbol's key is still added even
        // if all its references are filtered out.
        ConcurrentBag<ISymbol> rootTypeDeclarationsSymbols = GetSymbolsOfRootTypeDeclarations(model);
        CallersFindingUtils.CallersWalker walker = new();
        walker.FindCallers(rootTypeDeclarationsSymbols, model);

        // Results from several root types merge under one key when the comparer treats their
        // symbols as equal.
        Dictionary<ISymbol, List<SyntaxReference>> callers = new(SimpleSymbolComparer.Instance);

        foreach (var rootSymbol in rootTypeDeclarationsSymbols)
        {
            while (true)
            {
                if (_findingStates.TryGetValue(rootSymbol, out bool state) && state)
                {
                    break;
                }
                else
                {
                    Thread.Sleep(100);
                }
            };

            if (_callersCash.TryGetValue(rootSymbol, out var callersOfSymbol))
            {
                foreach (var kvp in callersOfSymbol)
                {
                    if(kvp.Key.Kind == kind)
                    {
                        if (!callers.ContainsKey(kvp.Key))
                        {
                            callers.Add(kvp.Key, []);
                        }

                        foreach (var reference in kvp.Value)
                        {
                            if (containingNode != null)
                            {
                                // File paths are compared first, so a node from another file is
                                // never tested for containment.
                                SyntaxNode referencedNode = reference.GetSyntax();

                                if (referencedNode.SyntaxTree.FilePath != containingNode.SyntaxTree.FilePath ||
                                    !containingNode.Contains(referencedNode))
                                    continue;
                            }

                            callers[kvp.Key].Add(reference);
                        }
                    };
                }
            }
        }


        return callers;
    }

    /// source symbols define in source code and not metadata by default
    public static bool AreEqualsSourceSymbols(ISymbol x, ISymbol y, SemanticModelAdapter model)
    {
        // Either side being null gives false, including when both are null.
        if (x is null || y is null)
            return false;

        // Both sides are reduced to their source definitions, so a constructed generic member and
        // its definition compare equal when they map to the same source symbol.
        x = model.GetSourceDefinitionSymbol(x.OriginalDefinition);
        y = model.GetSourceDefinitionSymbol(y.OriginalDefinition);

        return SimpleSymbolComparer.Instance.Equals(x, y);
    }

    /// <summary>
    /// Computes the root types on the first request for a file. Concurrent first calls may each
    /// compute a set; TryAdd keeps the first one stored, and the other caller still returns the set
    /// it computed.
    /// </summary>
    private static ConcurrentBag<ISymbol> GetSymbolsOfRootTypeDeclarations(SemanticModelAdapter model)
    {
        // Recurses into block and file-scoped namespaces but not into types, so nested types
        // belong to their outer root type and are walked with it. Top-level interfaces, enums,
        // delegates and statements are not collected.
        ConcurrentBag<ISymbol> FindRootTypeDeclarations(SyntaxNode rootNode)
        {
            // The comparer removes duplicates, such as two partial declarations of one class in
            // the same file that bind to the same symbol.
            HashSet<ISymbol> rootTypeDeclarationsSymbols = new(SimpleSymbolComparer.Instance); 
            foreach (var child in rootNode.ChildNodes())
            {
                switch (child)
                {
                    case ClassDeclarationSyntax:
                    case StructDeclarationSyntax:
                    case RecordDeclarationSyntax:
                        if (model.TryGetSymbol(child, out INamedTypeSymbol childSymbol))
                            rootTypeDeclarationsSymbols.Add(childSymbol);
                        break;
                    case BaseNamespaceDeclarationSyntax:
                        foreach (var c in FindRootTypeDeclarations(child))
                            rootTypeDeclarationsSymbols.Add(c);
                        break;
                }
            }

            var symbols = new ConcurrentBag<ISymbol>();
            foreach (var s in rootTypeDeclarationsSymbols)
                symbols.Add(s);

            return symbols;
        }

        var root = model.SyntaxTree.GetRoot();
        string syntaxTreeFilePath = root.SyntaxTree.FilePath;

        if (_rootTypeDeclarationsOfDocuments.TryGetValue(syntaxTreeFilePath, out var rootSymbols))
            return rootSymbols;

        rootSymbols = FindRootTypeDeclarations(root);
        _rootTypeDeclarationsOfDocuments.TryAdd(syntaxTreeFilePath, rootSymbols);

        return rootSymbols;
    }

    /// <summary>
    /// Symbols are equal when they are the same instance, or when their ToString text matches and
    /// each location of x has a location of y with the same text. The location test is one-way, so
    /// an x with no locations matches any y with the same text.
    /// </summary>
    public class SimpleSymbolComparer : IEqualityComparer<ISymbol>
    {
        private static SimpleSymbolComparer _instance;
        public static SimpleSymbolComparer Instance => _instance ??= new SimpleSymbolComparer();

        public bool Equals(ISymbol x, ISymbol y)
        {
            if (x is null || y is null)
                return false;

            if (ReferenceEquals(x, y))
                return true;

            if (x.ToString() != y.ToString())
                return false;

            bool compareSourceFileNames = x.Locations
               .All(l1 => y.Locations
               .Any(l2 => l1.ToString() == l2.ToString()));

            if (!compareSourceFileNames)
                return false;

            return true;
        }

        /// <summary>
        /// Location strings are sorted before the display string is appended, so the hash does not
        /// depend on the order of locations.
        /// </summary>
        public int GetHashCode(ISymbol symbol)
        {
            List<string> sortedHashcodes = symbol.Locations
                .Select(l => l.ToString())
                .ToList();
            sortedHashcodes.Sort();

            sortedHashcodes.Add(symbol.ToString());

            return string.Join("", sortedHashcodes).GetHashCode();
        }
    }

    /// <summary>
    /// Visits the declarations of each claimed root type. It records identifiers, generic names,
    /// invocations and object creations that bind to a target-kind symbol, keyed by that symbol's
    /// source original definition.
    /// </summary>
    private class CallersWalker : CSharpSyntaxWalker
    {
        private SemanticModelAdapter _model;
        /// <summary>
        /// Replaced for each root type this walker claims, then merged into that type's entry in
        /// _callersCash.
        /// </summary>
        private Dictionary<ISymbol, List<SyntaxReference>> _callers;
        private List<SymbolKind> _targetSymbolKinds;

        /// <param name="model">Model contains CompilationUnitSyntax node</param>
        public void FindCallers(
            ConcurrentBag<ISymbol> rootTypeDeclarationSymbols,
            SemanticModelAdapter model)
        {
            _targetSymbolKinds ??= [.. CallersFindingUtils._targetSymbolKinds];

            foreach (var symbol in rootTypeDeclarationSymbols)
            {
                // The lock makes check-then-add atomic, so exactly one walker claims each root
                // type. Its cache entry and its false flag are created together, and the flag
                // becomes true only after the merge below.
                lock(_callersCash)
                {
                    if (_callersCash.ContainsKey(symbol))
                        continue;

                    _callersCash.TryAdd(symbol, new ConcurrentDictionary<ISymbol, List<SyntaxReference>>(CallersFindingUtils.SimpleSymbolComparer.Instance));
                    _findingStates.TryAdd(symbol, false);

                    _callers = new(SimpleSymbolComparer.Instance);
                }

                try
                {
                // A partial type has one declaring reference per part; each part is visited with
                // the model of its own tree, which may belong to another file.
                foreach (var reference in symbol.DeclaringSyntaxReferences)
                {
                    SyntaxNode childNode = reference.GetSyntax();

                    try
                    {
                        _model = model.GetModelAdapter(childNode);

                        // it means what for currents syntax node no models at all
                        // (probably it not existed in project build)
                        if (_model is not null)
                            Visit(childNode);
                    }
                    catch
                    {
                        // there may be a situation when the model is no longer available 
                        // because the solution has been closed, 
                        // and exceptions will result from trying to access the model, 
                        // which can be caught here
                    }
                }

                // find all virtual symbols in this bag and 
                // also set virtual symbols of this symbol
                foreach (var baseSymbol in _callers.Keys)
                {
                    // References recorded for overrides of a virtual, override or abstract key in
                    // this root type are copied into that key's list. For example, if Base.M and
                    // Derived.M, which overrides Base.M, are both keys, Derived.M's references are
                    // appended under Base.M.
                    if (baseSymbol.IsVirtual || baseSymbol.IsOverride || baseSymbol.IsAbstract)
                    {
                        var overridesOfBase = _callers.Keys
                            .Where(s => !SimpleSymbolComparer.Instance.Equals(s, baseSymbol) && 
                                         IsBaseSymbol(baseSymbol, s));
                        foreach (var overrideSymb in overridesOfBase)
                        {
                            foreach (var refe in _callers[overrideSymb])
                            {
                                _callers[baseSymbol].Add(refe);
                            }
                        }
                    }
                }


                // Each list is sorted by line. If the key is already in the cache entry, the old
                // and new lists are unioned and re-sorted, and references with the same tree and
                // span appear once.
                foreach(var kvp in (_callers as Dictionary<ISymbol, List<SyntaxReference>>))
                {
                    _callersCash[symbol].AddOrUpdate(kvp.Key, kvp.Value
                            .OrderBy(r => r.GetSyntax().GetLineNumber()).ToList(), 
                            (symb, callers) => { return callers.Union(kvp.Value, SyntaxReferenceComparer.Instance).OrderBy(r => r.GetSyntax().GetLineNumber()).ToList(); });
                }

                }
                finally
                {
                    // Set in finally so that waiting loops in GetCallers and GetFilteredCallers
                    // end even if the walk throws.
                    _findingStates[symbol] = true;
                }
            }
        }

        /// <summary>
        /// Requires an override with the same kind and name. It then follows OverriddenMethod or
        /// OverriddenProperty up the chain and returns true when a step equals baseSymbol under the
        /// symbol's own Equals, not SimpleSymbolComparer.
        /// </summary>
        private bool IsBaseSymbol(ISymbol baseSymbol, ISymbol overrideSymbol)
        {
            ISymbol GetOverriddenSymbol(ISymbol symbol)
            {
                if (symbol is IMethodSymbol method && method.OverriddenMethod is not null)
                    return method.OverriddenMethod;

                if (symbol is IPropertySymbol prop && prop.OverriddenProperty is not null)
                    return prop.OverriddenProperty;

                return null;
            }  

            if (!overrideSymbol.IsOverride || 
                 baseSymbol.Kind != overrideSymbol.Kind || 
                 baseSymbol.Name != overrideSymbol.Name)
                return false;

            ISymbol currentSymbol = GetOverriddenSymbol(overrideSymbol);

            while (currentSymbol is not null)
            {
                if (currentSymbol.Equals(baseSymbol))
                    return true;

                currentSymbol = GetOverriddenSymbol(currentSymbol);
            }

            return false;
        }

        public override void VisitImplicitObjectCreationExpression(ImplicitObjectCreationExpressionSyntax node)
        {
            ProcessCaller(node);
            base.VisitImplicitObjectCreationExpression(node);
        }

        /// <summary>
        /// The creation itself is recorded through its constructor symbol, while the type name is
        /// skipped and the arguments and initializer are still visited.
        /// </summary>
        public override void VisitObjectCreationExpression(ObjectCreationExpressionSyntax node)
        {
            ProcessCaller(node);
            foreach (var child in node.ChildNodes())
            {
                // identifier name of created object type must not be in callers
                if (child != node.Type)
                    Visit(child);
            }
        }

        public override void VisitInvocationExpression(InvocationExpressionSyntax node)
        {
            // The invocation is recorded through its method symbol. The callee is visited only
            // through what GetExpression returns for node.Expression, and nothing is visited when
            // that is null.
            ProcessCaller(node);

            foreach (var child in node.ChildNodes())
            {
                if (child == node.Expression)
                {
                    var expr = node.Expression.GetExpression();

                    if (expr is not null)
                        Visit(expr);
                }
                else
                    Visit(child);
            }
        }

        /// <summary>
        /// No call to base, because an identifier has no child nodes that could hold another
        /// reference.
        /// </summary>
        public override void VisitIdentifierName(IdentifierNameSyntax node)
        {
            ProcessCaller(node);
        }

        public override void VisitGenericName(GenericNameSyntax node)
        {
            ProcessCaller(node);
        }

        private void ProcessCaller(ExpressionSyntax node)
        {
            // Uses _model, the model of the declaration currently being visited, set in
            // FindCallers before Visit.
            if (!_model.TryGetSymbol(node, out ISymbol symb))
                return;
            if (!_targetSymbolKinds.Contains(symb.Kind))
                return;

            // Only ordinary methods, delegate Invoke, reduced extension calls and constructors are
            // kept; accessors, operators, local functions and anonymous functions are dropped.
            if (symb is IMethodSymbol methodSymbol && 
                methodSymbol.MethodKind != MethodKind.Ordinary && 
                methodSymbol.MethodKind != MethodKind.DelegateInvoke && 
                methodSymbol.MethodKind != MethodKind.ReducedExtension && 
                methodSymbol.MethodKind != MethodKind.Constructor)
                return;

            var originalDefinition = _model.GetSourceDefinitionSymbol(symb.OriginalDefinition);

            // The first reference to a symbol creates its list, and later references are appended
            // in visiting order.
            if (!_callers.ContainsKey(originalDefinition))
            {
                _callers.Add(originalDefinition, []);
                _callers[originalDefinition].Add(node.GetReference());
            }
            else
            {
                _callers[originalDefinition].Add(node.GetReference());
            }            
        }

        #region opt
        /// <summary>
        /// These subtrees are not visited, so names in parameter lists, base lists, type arguments,
        /// array types and crefs are not recorded. Interfaces and delegates declared inside a root
        /// type are skipped entirely.
        /// </summary>
        public override void VisitInterfaceDeclaration(InterfaceDeclarationSyntax node) { }
        public override void VisitParameterList(ParameterListSyntax node) { }
        public override void VisitBaseList(BaseListSyntax node) { }
        public override void VisitAliasQualifiedName(AliasQualifiedNameSyntax node) { }
        public override void VisitArrayType(ArrayTypeSyntax node) { }
        public override void VisitTypeArgumentList(TypeArgumentListSyntax node) { }
        public override void VisitDelegateDeclaration(DelegateDeclarationSyntax node) { }
        public override void VisitBracketedParameterList(BracketedParameterListSyntax node) { }
        public override void VisitCrefParameterList(CrefParameterListSyntax node) { }
        public override void VisitFunctionPointerParameterList(FunctionPointerParameterListSyntax node) { }
        public override void VisitTypeParameterList(TypeParameterListSyntax node) { }
        public override void VisitCrefBracketedParameterList(CrefBracketedParameterListSyntax node) { }

        #endregion
    }

    /// <summary>
    /// Two references are equal when they share the same tree instance and span; this is used only
    /// by the union in the cache merge.
    /// </summary>
    private class SyntaxReferenceComparer : IEqualityComparer<SyntaxReference>
    {
        private static SyntaxReferenceComparer _instance;
        public static SyntaxReferenceComparer Instance => _instance ??= new SyntaxReferenceComparer();       

        public bool Equals(SyntaxReference x, SyntaxReference y)
        {
            return ReferenceEquals(x.SyntaxTree, y.SyntaxTree) && x.Span == y.Span;
        }

        public int GetHashCode(SyntaxReference obj)
        {
            // Built from the same two parts that Equals compares, so equal references hash alike.
            return obj.SyntaxTree.GetHashCode() ^ obj.Span.GetHashCode();
        }
    }
}
