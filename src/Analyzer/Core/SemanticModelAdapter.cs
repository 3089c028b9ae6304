using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace BelraVex.ObmeRix.Analyzer.Core
{
    /// <summary>
    /// The semantic model of one syntax tree as the rules and the data-flow engine see it: thin
    /// wrappers over Roslyn that never throw for a node of another tree (they go to that tree's
    /// model), plus the caches of the project the tree belongs to.
    /// </summary>
    public partial class SemanticModelAdapter
    {
        private readonly SemanticModel _model;

        public SemanticModelCachesContainer CachesContainer { get; }

        public CancellationToken CancellationToken { get; internal set; }

        public Compilation Compilation => _model.Compilation;

        public SyntaxTree SyntaxTree => _model.SyntaxTree;

        public TargetFrameworkInfo TFInfo => CachesContainer?.TargetFramework;

        /// <summary>
        /// The using directives of the tree, nested namespaces included.
        /// </summary>
        public IEnumerable<UsingDirectiveSyntax> UsingDirectives =>
            _usingDirectives ??= SyntaxTree.GetRoot(CancellationToken).DescendantNodes(n => n is CompilationUnitSyntax or BaseNamespaceDeclarationSyntax)
                                           .OfType<UsingDirectiveSyntax>().ToList();
        private List<UsingDirectiveSyntax> _usingDirectives;

        public SemanticModelAdapter(SemanticModel model, SemanticModelCachesContainer cachesContainer, CancellationToken cancellationToken)
        {
            _model = model;
            CachesContainer = cachesContainer;
            CancellationToken = cancellationToken;
        }

        /// <summary>
        /// True when the node belongs to this model's tree.
        /// </summary>
        public bool IsValidForNode(SyntaxNode node) => node != null && node.SyntaxTree == SyntaxTree;

        /// <summary>
        /// The model of the tree the node belongs to: this one, another tree of the project or one of
        /// the projects it references; null when the tree is not known.
        /// </summary>
        public SemanticModelAdapter GetModelAdapter(SyntaxNode node)
        {
            if (node == null)
                return null;
            if (IsValidForNode(node))
                return this;

            return CachesContainer?.GetModelForTree(node.SyntaxTree);
        }

        /// <summary>
        /// Returns true, instead of throwing, once the analysis of the file is cancelled or timed out.
        /// </summary>
        public bool ThrowIfCancellationRequested() => CancellationToken.IsCancellationRequested;

        public ISymbol GetSymbol(SyntaxNode node)
        {
            if (node == null)
                return null;
            if (!IsValidForNode(node))
                return GetModelAdapter(node)?.GetSymbol(node);

            var symbolInfo = _model.GetSymbolInfo(node, CancellationToken);
            var symbol = symbolInfo.Symbol;
            if (symbol == null && symbolInfo.CandidateReason == CandidateReason.OverloadResolutionFailure
                               && symbolInfo.CandidateSymbols.Length == 1)
                symbol = symbolInfo.CandidateSymbols[0];

            return symbol ?? _model.GetDeclaredSymbol(node, CancellationToken);
        }

        public bool TryGetSymbol<T>(SyntaxNode node, out T symbol) where T : class, ISymbol
        {
            symbol = GetSymbol(node) as T;
            return symbol != null;
        }

        /// <summary>
        /// The type of an expression, or the declared type of a declaration.
        /// </summary>
        public ITypeSymbol GetTypeSymbol(SyntaxNode node)
        {
            if (node == null)
                return null;
            if (!IsValidForNode(node))
                return GetModelAdapter(node)?.GetTypeSymbol(node);

            var type = _model.GetTypeInfo(node, CancellationToken).Type;
            if (type != null)
                return type;

            return _model.GetDeclaredSymbol(node, CancellationToken) switch
            {
                ITypeSymbol typeSymbol => typeSymbol,
                ILocalSymbol local => local.Type,
                IFieldSymbol field => field.Type,
                IPropertySymbol property => property.Type,
                IParameterSymbol parameter => parameter.Type,
                IEventSymbol @event => @event.Type,
                IMethodSymbol method => method.ReturnType,
                _ => null
            };
        }

        public Optional<object> GetConstantValue(SyntaxNode node, CancellationToken cancellationToken = default)
        {
            if (node == null)
                return default;
            if (!IsValidForNode(node))
                return GetModelAdapter(node)?.GetConstantValue(node, cancellationToken) ?? default;

            return _model.GetConstantValue(node, cancellationToken == default ? CancellationToken : cancellationToken);
        }

        public DataFlowAnalysis AnalyzeDataFlow(SyntaxNode node)
        {
            var model = GetModelAdapter(node);
            if (model == null)
                return null;

            var result = node is StatementSyntax statement
                ? model._model.AnalyzeDataFlow(statement)
                : model._model.AnalyzeDataFlow(node);
            return result is { Succeeded: true } ? result : null;
        }

        public DataFlowAnalysis AnalyzeDataFlow(StatementSyntax first, StatementSyntax last)
        {
            var model = GetModelAdapter(first);
            if (model == null || !model.IsValidForNode(last))
                return null;

            var result = model._model.AnalyzeDataFlow(first, last);
            return result is { Succeeded: true } ? result : null;
        }

        public ControlFlowAnalysis AnalyzeControlFlow(StatementSyntax statement)
        {
            var model = GetModelAdapter(statement);
            var result = model?._model.AnalyzeControlFlow(statement);
            return result is { Succeeded: true } ? result : null;
        }

        public ImmutableArray<ISymbol> LookupSymbols(int position, INamespaceOrTypeSymbol container = null, string name = null)
            => _model.LookupSymbols(position, container, name);

        /// <summary>
        /// True when a value of type <paramref name="source"/> can be assigned to <paramref name="target"/>.
        /// </summary>
        public bool IsAssignableFrom(ISymbol target, ISymbol source)
        {
            if (target is not ITypeSymbol targetType || source is not ITypeSymbol sourceType)
                return false;

            var conversion = Compilation.ClassifyCommonConversion(sourceType, targetType);
            return conversion.Exists && conversion.IsImplicit;
        }

        /// <summary>
        /// The type, its base types and the interfaces it implements.
        /// </summary>
        public IEnumerable<ITypeSymbol> GetBaseTypesAndSelf(ITypeSymbol type)
        {
            if (type == null)
                yield break;

            for (var current = type; current != null; current = current.BaseType)
                yield return current;

            foreach (var @interface in type.AllInterfaces)
                yield return @interface;
        }

        /// <summary>
        /// The symbol as it is declared in source, when it comes from a referenced project of the
        /// solution (metadata symbols of those projects are mapped back to their source).
        /// </summary>
        public ISymbol GetSourceDefinitionSymbol(ISymbol symbol)
        {
            if (symbol == null || symbol.Locations.Any(l => l.IsInSource))
                return symbol;

            return CachesContainer?.FindSourceDefinition(symbol) ?? symbol;
        }

        /// <summary>
        /// True when the member access calls an extension method in its reduced form (x.M()).
        /// </summary>
        public bool IsReducedExtensionMethod(MemberAccessExpressionSyntax memberAccess)
            => GetSymbol(memberAccess) is IMethodSymbol { MethodKind: MethodKind.ReducedExtension };

        /// <summary>
        /// True when the member access reads the member <paramref name="memberName"/> of a
        /// Nullable&lt;T&gt; value, such as HasValue or Value.
        /// </summary>
        public bool IsNullableMember(MemberAccessExpressionSyntax memberAccess, string memberName)
            => memberAccess.Name.Identifier.ValueText == memberName
               && GetTypeSymbol(memberAccess.Expression) is { OriginalDefinition.SpecialType: SpecialType.System_Nullable_T };

        /// <summary>
        /// True when the access is safe on a null receiver: a member of Nullable&lt;T&gt; other than
        /// Value, or a call of an extension method.
        /// </summary>
        public bool IsNullableMemberOrExtensionMethod(MemberAccessExpressionSyntax memberAccess)
        {
            if (IsReducedExtensionMethod(memberAccess))
                return true;

            return GetTypeSymbol(memberAccess.Expression) is { OriginalDefinition.SpecialType: SpecialType.System_Nullable_T }
                   && memberAccess.Name.Identifier.ValueText != "Value";
        }
    }
}
