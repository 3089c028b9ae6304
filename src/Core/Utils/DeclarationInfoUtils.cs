/*
 * Works out, for a piece of code, which variables, fields, properties and parameters its value
 * depends on, and through which access chains they are reached. GetAllExpressionDependenciesInfo
 * walks the identifiers inside an expression's access chain and records each symbol. For methods
 * and properties, it also pulls in the callee's own dependency info through
 * GetInfoOfExpressionDeclaration. It then maps the callee's parameters back onto the arguments at
 * the call site. The private worker collects a declaration's info, merges in what it calls, and
 * caches only top-level results in the model's cache, bounded by a path of at most four symbols.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;

using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;

using AccessChain = BelraVex.ObmeRix.Analyzer.Core.Utils.SyntaxNodeUtils.AccessChain;

namespace BelraVex.ObmeRix.Core.Utils;

// A class containing information about the dependencies of expressions in the declaration, calculation of the controllability of variables.
public static class DeclarationInfoUtils
{
    /// <summary>
    /// Returns true when at least one of the owner chains is among the chains recorded for the
    /// shared symbol; the match relies on AccessChain equality.
    /// </summary>
    public static bool HasVarsInDependencies(ISymbol varsCommonSymbol, List<AccessChain> ownersOfVars, Dictionary<ISymbol, List<AccessChain>> dependenciesInfo)
    {
        // Checking the key first avoids a KeyNotFoundException on the indexer when the symbol has
        // no recorded dependencies.
        if (!dependenciesInfo.ContainsKey(varsCommonSymbol))
            return false;
        return ownersOfVars.Any(dependenciesInfo[varsCommonSymbol].Contains);
    }

    /// <summary>
    /// Builds a map from each referenced symbol to the access chains through which the expression
    /// reaches it, including symbols reached through called methods and properties.
    /// </summary>
    public static Dictionary<ISymbol, List<AccessChain>> GetAllExpressionDependenciesInfo(ExpressionSyntax expression, SemanticModelAdapter model)
    {
        Dictionary<ISymbol, List<AccessChain>> dependencies = new Dictionary<ISymbol, List<AccessChain>>();

        AccessChain expressionAccessChain = AccessChain.Parse(expression, model, false, false);

        foreach (SyntaxNode node in expressionAccessChain.Chunks)
        {
            foreach (SyntaxNode innerNode in node.DescendantNodesAndSelf())
            {
                // Only simple names and variable declarators can name a symbol here; every other
                // node is walked past.
                if (innerNode is not IdentifierNameSyntax and not VariableDeclaratorSyntax)
                    continue;

                if (!model.TryGetSymbol<ISymbol>(innerNode, out ISymbol? symbol) || !symbol.IsKindEqual(SymbolKind.Local, SymbolKind.Field, SymbolKind.Property, SymbolKind.Method, SymbolKind.Parameter))
                    continue;

                // A VariableDeclaratorSyntax is not an expression, so in that case the cast yields
                // null and the symbol is recorded with an empty chain.
                ExpressionSyntax innerExpression = innerNode as ExpressionSyntax;
                AccessChain innerExpressionAccessChain = innerExpression != null ? AccessChain.Parse(innerExpression, model, true, true) : new AccessChain();

                // Methods themselves are not dependencies; only their data (parameters, fields) is
                // recorded through the code below.
                if (!symbol.IsKindEqual(SymbolKind.Method))
                    dependencies.AddOrUpdate(symbol, [innerExpressionAccessChain], (prev, current) => prev.AddRange(current));

                // Only methods and properties reached through an expression have a callee
                // declaration whose info can be merged in.
                if (innerExpression == null || !symbol.IsKindEqual(SymbolKind.Method, SymbolKind.Property))
                    continue;

                // The argument list is taken from an invocation or an object creation; for any
                // other expression it is null.
                ArgumentListSyntax argumentList = (innerExpression as InvocationExpressionSyntax)?.ArgumentList ?? (innerExpression as BaseObjectCreationExpressionSyntax)?.ArgumentList;

                bool hasMapping = SyntaxNodeUtils.TryGetArgumentParametersMapping(model, innerExpression, argumentList, out var pairs,
                    out var paramsPair);

                // Fetches the callee's dependency info through the cached, depth-limited path in
                // GetInfoOfDeclaration_Internal.
                var parameterToArgumentPairs = innerExpression.GetInfoOfExpressionDeclaration(model).Dependencies;

                foreach (var (parameterSymbol, argumentsExpressions) in parameterToArgumentPairs)
                {
                    // Locals of the callee have no meaning at the call site, so they are dropped.
                    if (parameterSymbol.Kind == SymbolKind.Local)
                        continue;

                    // Fields, properties and other non-parameter symbols, or any parameter when no
                    // argument mapping exists, are kept under their own symbol, with their chains
                    // prefixed by the call-site chain.
                    if (parameterSymbol is not IParameterSymbol param || !hasMapping)
                    {
                        dependencies.AddOrUpdate(parameterSymbol, argumentsExpressions.Select(innerExpressionAccessChain.ConcatWith).ToList(), (prev, current) => prev.AddRange(current));
                        continue;
                    }

                    bool HasParameterToExactParameterPair((IParameterSymbol, ExpressionSyntax) pair)
                    {
                        return pair.Item1.Equals(param);
                    }

                    List<ExpressionSyntax> expressions = null;
                    // A params parameter maps to every argument collected for it; any other
                    // parameter maps to at most one argument.
                    if (param.IsParams)
                    {
                        if (paramsPair.Item1 != null && paramsPair.Item1.Equals(param))
                            expressions = paramsPair.Item2;
                    }
                    else
                    {
                        // When no pair matches, FirstOrDefault yields a default tuple whose Item2
                        // is null, which the next check filters out.
                        ExpressionSyntax singleArgExpression = pairs.FirstOrDefault(HasParameterToExactParameterPair).Item2;

                        if (singleArgExpression != null)
                            expressions = [singleArgExpression];
                    }

                    if (expressions == null)
                        continue;

                    // Each argument that resolves to a symbol inherits the callee parameter's
                    // chains. For example, an argument x passed for parameter p, which the callee
                    // reaches as p.A, gets the chain for p.A prefixed with the call chain.
                    foreach (ISymbol argSymbol in expressions.Select(model.GetSymbol))
                    {
                        if (argSymbol == null)
                            continue;

                        dependencies.AddOrUpdate(argSymbol, argumentsExpressions.Select(innerExpressionAccessChain.ConcatWith).ToList(), (prev, current) => prev.AddRange(current));
                    }
                }
            }
        }

        return dependencies;
    }

    // External call for a given expression
    public static DeclarationInfo GetInfoOfExpressionDeclaration(this ExpressionSyntax expression, SemanticModelAdapter model)
    {
        // Resolves the expression to the syntax that declares its symbol.
        SyntaxNode declaration = expression.GetDeclaringSyntax(model);

        // The lambda stored in a variable is analysed instead of the declarator, because
        // IsDeclaration accepts lambdas but not declarators.
        if (declaration is VariableDeclaratorSyntax { Initializer.Value: LambdaExpressionSyntax })
            // Lambda expression. Use the value stored in the variable
            declaration = (declaration as VariableDeclaratorSyntax)?.Initializer?.Value;

        return GetInfoOfDeclaration_Internal(declaration, model);
    }

    // External call for a given fragment
    public static DeclarationInfo GetInfoOfContainingDeclaration(this SyntaxNode? nodeFromDeclaration, SemanticModelAdapter model)
    {
        // Walks up through the parents until it reaches a declaration kind. When none is found,
        // null is passed on, and the worker returns an empty DeclarationInfo.
        SyntaxNode? declaration = nodeFromDeclaration;

        while (declaration is not null && !IsDeclaration(declaration))
            declaration = declaration.Parent;

        return GetInfoOfDeclaration_Internal(declaration!, model);
    }

    // External call for a given description
    public static DeclarationInfo GetInfoOfDeclaration(this SyntaxNode declaration, SemanticModelAdapter model)
    {
        if (declaration is VariableDeclaratorSyntax { Initializer.Value: LambdaExpressionSyntax })
            // Lambda expression. Use the value stored in the variable
            declaration = (declaration as VariableDeclaratorSyntax)?.Initializer?.Value;

        return GetInfoOfDeclaration_Internal(declaration, model);
    }

    /// <summary>
    /// The recursionCache holds the symbols on the current call path, and each nested call gets its
    /// own copy. With the default depth of four, a chain A→B→C→D→E stops at E, because the path
    /// [A,B,C,D] is already full, so E contributes nothing.
    /// </summary>
    private static DeclarationInfo GetInfoOfDeclaration_Internal(SyntaxNode declaration, SemanticModelAdapter model,
                                                                 List<ISymbol> recursionCache = null, int recursionDepth = 4)
    {
        // Deep call graphs throw InsufficientExecutionStackException here instead of overflowing
        // the stack.
        RuntimeHelpers.EnsureSufficientExecutionStack();

        if (declaration == null)
            return new DeclarationInfo();

        if (!IsDeclaration(declaration))
            return new DeclarationInfo();

        recursionCache ??= [];

        // Recognized recursion
        if (recursionCache.Count == recursionDepth)
            return new DeclarationInfo();

        // Declarations without a symbol, and symbols already on the path (direct or mutual
        // recursion), yield empty info, which breaks the cycle.
        if (!model.TryGetSymbol<ISymbol>(declaration, out ISymbol declarationSymbol) || recursionCache.Contains(declarationSymbol))
            return new DeclarationInfo();

        recursionCache.Add(declarationSymbol);

        // A stored result is reused. Only top-level results are stored, since deeper ones may be
        // cut short by the depth limit or the cycle check.
        if (model.DependencesInfoOfDeclarationsCache.TryGetValue(declarationSymbol, out DeclarationInfo retVal))
            return retVal;

        DeclarationInfoCollector collector = new DeclarationInfoCollector(model);
        collector.Collect(declaration);

        DeclarationInfo result = collector.Result;

        // Decides which callee dependencies flow back to the caller. Fields and properties always
        // do. Symbols of a local function or lambda only flow back when the current result already
        // has them, such as captured variables. Parameters and other symbols do not.
        bool IsActualDependence(ISymbol depSymbol, SyntaxNode containingDeclaration)
        {
            if ((containingDeclaration is LocalFunctionStatementSyntax or LambdaExpressionSyntax) && result.Dependencies.ContainsKey(depSymbol))
                return true;

            if (depSymbol.Kind == SymbolKind.Field || depSymbol.Kind == SymbolKind.Property)
                return true;

            return false;
        }

        foreach (var recursionNode in collector.DeclarationsOfRecursionNodes.Keys)
        {
            // Information from the node of recursion
            var inner = GetInfoOfDeclaration_Internal(recursionNode, model, recursionCache.ToList(), recursionDepth);

            // We will copy the information, taking into account the arguments of the recursive call
            foreach (var info in inner.Dependencies.Keys)
            {
                if (!IsActualDependence(info, recursionNode)) continue;

                // A hash set removes duplicate chains when several call sites or an earlier entry
                // produce the same chain.
                HashSet<AccessChain> argAccessChains = [];

                foreach (var memberAccess in collector.DeclarationsOfRecursionNodes[recursionNode])
                {
                    bool isObjectCreation = memberAccess is BaseObjectCreationExpressionSyntax or ArrayCreationExpressionSyntax;
                    // Every callee chain is prefixed with the chain of each call site that reaches
                    // this callee.
                    AccessChain dependenciesRootAccessChain = AccessChain.Parse(memberAccess, model, !isObjectCreation);

                    foreach (var accessChain in inner.Dependencies[info])
                        argAccessChains.Add(dependenciesRootAccessChain.ConcatWith(accessChain));
                }

                // When the symbol is already present, its old chains are merged into the set, and
                // the list is replaced by the union.
                if (!result.Dependencies.TryAdd(info, argAccessChains.ToList()))
                {
                    foreach (AccessChain argAccessChain in result.Dependencies[info])
                        argAccessChains.Add(argAccessChain);

                    result.Dependencies[info] = argAccessChains.ToList();
                }
            }

            if (inner.HasRandomMethodInvocation)
                result.HasRandomMethodInvocation = true;

            // Any threading use in the callee marks each call site of that callee as a threading
            // position in the caller.
            if (inner.ThreadingInvocationsInsideDeclaration.Any())
            {
                foreach (var access in collector.DeclarationsOfRecursionNodes[recursionNode])
                    result.ThreadingInvocationsInsideDeclaration.Add(((SyntaxNode)access).GetReference());
            }

            foreach (var info in inner.ChangePositionsOfDependencies.Keys)
            {
                if (!IsActualDependence(info, recursionNode))
                    continue;

                if (!result.ChangePositionsOfDependencies.ContainsKey(info))
                    result.ChangePositionsOfDependencies.Add(info, []);

                // The flags of all the callee's change positions are ORed together. For example,
                // one position with flag A and another with flag B give A|B for each call site.
                ValueChangeFlags changeFlags = ValueChangeFlags.Default;
                List<(SyntaxReference, List<AccessChain>, ValueChangeFlags)> changePositions = inner.ChangePositionsOfDependencies[info];

                foreach ((_, _, ValueChangeFlags flags) in changePositions)
                    changeFlags |= flags;

                foreach (var access in collector.DeclarationsOfRecursionNodes[recursionNode])
                {
                    bool isObjectCreation = access is BaseObjectCreationExpressionSyntax or ArrayCreationExpressionSyntax;
                    HashSet<AccessChain> argAccessChains = [];
                    // Gathers the chains from every change position of the callee. Each call site
                    // then gets a single entry holding its own reference, those chains prefixed
                    // with its access chain, and the combined flags.
                    IEnumerable<AccessChain> chains = changePositions.SelectMany(info => info.Item2);

                    foreach (AccessChain accessChain in chains)
                        argAccessChains.Add(accessChain);

                    AccessChain dependenciesRootAccessChain = AccessChain.Parse(access, model, !isObjectCreation);

                    argAccessChains = argAccessChains.Select(dependenciesRootAccessChain.ConcatWith).ToHashSet();
                    result.ChangePositionsOfDependencies[info].Add((((SyntaxNode)access).GetReference(), argAccessChains.ToList(), changeFlags));
                }
            }
        }
        // Cached only result of GetInfoOfDeclaration (recursion the least deep)
        if (recursionCache.Count == 1)
            model.DependencesInfoOfDeclarationsCache.TryAdd(declarationSymbol, result);

        // Results with a path deeper than one are returned to the caller without being stored.
        return result;
    }

    // Is a node a description
    private static bool IsDeclaration(SyntaxNode node) =>
      node is MethodDeclarationSyntax
           or LambdaExpressionSyntax
           or PropertyDeclarationSyntax
           or LocalFunctionStatementSyntax
           or ConstructorDeclarationSyntax
           or DestructorDeclarationSyntax
           or AccessorDeclarationSyntax;
}
