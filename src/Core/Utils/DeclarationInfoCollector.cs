/*
 * Walks one declaration with the C# syntax walker and fills Result and
 * DeclarationsOfRecursionNodes as it goes. Collect sets the root and visits every node.
 * Assignments, ++ and --, call arguments and library calls on objects are recorded as changes,
 * random and thread-starting calls are flagged, and calls or property reads that reach other
 * declarations of the source are queued. Only after the walk does it add the dependencies of the
 * returned expressions. Nothing is cleared between calls, so a second Collect adds to the same
 * results.
 */
using System.Collections.Generic;
using System.Linq;
using BelraVex.ObmeRix.Analyzer.Core;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using AccessChain = BelraVex.ObmeRix.Analyzer.Core.Utils.SyntaxNodeUtils.AccessChain;

namespace BelraVex.ObmeRix.Core.Utils;

/// <summary>
/// Walks one declaration and fills a DeclarationInfo: what its result depends on, where it
/// changes variables, whether it calls a random generator or starts threads. Calls of other
/// declarations of the source are not followed: they are listed in DeclarationsOfRecursionNodes
/// (declaration → the call expressions) for DeclarationInfoUtils to merge.
/// </summary>
public class DeclarationInfoCollector : CSharpSyntaxWalker
{
    /// <summary>
    /// Matched against the full display name of the containing type; both calling a method of these
    /// types and constructing one set the random flag.
    /// </summary>
    private static readonly HashSet<string> RandomTypes =
        ["System.Random", "System.Security.Cryptography.RandomNumberGenerator"];

    /// <summary>
    /// Keys are the simple type name, a dot and the method name, e.g. "Task.Run", and are checked
    /// only when the method's namespace starts with System.Threading.
    /// </summary>
    private static readonly HashSet<string> ThreadStarters =
        ["Thread.Start", "Task.Run", "TaskFactory.StartNew", "ThreadPool.QueueUserWorkItem", "Parallel.For", "Parallel.ForEach", "Parallel.Invoke"];

    private readonly SemanticModelAdapter _model;
    /// <summary>
    /// The declaration being collected; AddRecursionNode skips calls that lead back to it.
    /// </summary>
    private SyntaxNode? _root;

    public DeclarationInfo Result { get; } = new();

    /// <summary>
    /// Keyed by the called declaration's syntax node; each call site or property read is appended,
    /// so two calls of one method give a list of two.
    /// </summary>
    public Dictionary<SyntaxNode, List<ExpressionSyntax>> DeclarationsOfRecursionNodes { get; } = new();

    public DeclarationInfoCollector(SemanticModelAdapter model)
    {
        _model = model;
    }

    public void Collect(SyntaxNode declaration)
    {
        // Must be set before the walk, because AddRecursionNode compares against it during Visit.
        _root = declaration;
        Visit(declaration);

        foreach (var result in GetResultExpressions(declaration))
            AddDependencies(result);
    }

    public override void VisitAssignmentExpression(AssignmentExpressionSyntax node)
    {
        // Compound assignments such as += are assignment expressions too and count as obvious
        // changes; an indexed target like a[i] also gets ChangeCollectionItem.
        AddChange(node.Left, node, node.Left is ElementAccessExpressionSyntax
            ? ValueChangeFlags.ObviousChange | ValueChangeFlags.ChangeCollectionItem
            : ValueChangeFlags.ObviousChange);
        base.VisitAssignmentExpression(node);
    }

    public override void VisitPrefixUnaryExpression(PrefixUnaryExpressionSyntax node)
    {
        // Only ++ and -- change their operand; other prefix operators such as ! or - are just
        // walked.
        if (node.IsKind(SyntaxKind.PreIncrementExpression) || node.IsKind(SyntaxKind.PreDecrementExpression))
            AddChange(node.Operand, node, ValueChangeFlags.ObviousChange);
        base.VisitPrefixUnaryExpression(node);
    }

    public override void VisitPostfixUnaryExpression(PostfixUnaryExpressionSyntax node)
    {
        if (node.IsKind(SyntaxKind.PostIncrementExpression) || node.IsKind(SyntaxKind.PostDecrementExpression))
            AddChange(node.Operand, node, ValueChangeFlags.ObviousChange);
        base.VisitPostfixUnaryExpression(node);
    }

    public override void VisitInvocationExpression(InvocationExpressionSyntax node)
    {
        var method = _model.GetSymbol(node) as IMethodSymbol;
        // Arguments are recorded even when the call does not resolve to a method.
        AddArgumentChanges(node.ArgumentList, method);

        if (method is not null)
        {
            var typeName = method.ContainingType?.ToDisplayString();
            // && binds tighter than ||, so this holds for any method of a random type, or for
            // Guid.NewGuid.
            if (typeName is not null && RandomTypes.Contains(typeName) || typeName == "System.Guid" && method.Name == "NewGuid")
                Result.HasRandomMethodInvocation = true;

            if (method.ContainingNamespace?.ToDisplayString().StartsWith("System.Threading") == true &&
                ThreadStarters.Contains(method.ContainingType!.Name + "." + method.Name))
                Result.ThreadingInvocationsInsideDeclaration.Add(node.GetReference());

            // A library method called on a mutable variable may change it.
            if (node.Expression is MemberAccessExpressionSyntax access && !method.IsStatic &&
                method.DeclaringSyntaxReferences.IsEmpty &&
                _model.GetTypeSymbol(access.Expression) is { SpecialType: SpecialType.None, IsValueType: false })
                AddChange(access.Expression, node, ValueChangeFlags.CallingLibraryAPI);

            // The stored call is the invoked expression, such as obj.M, not the whole invocation
            // with its arguments.
            AddRecursionNode(method, node.Expression);
        }

        base.VisitInvocationExpression(node);
    }

    public override void VisitObjectCreationExpression(ObjectCreationExpressionSyntax node)
    {
        var constructor = _model.GetSymbol(node) as IMethodSymbol;
        AddArgumentChanges(node.ArgumentList, constructor);
        if (constructor?.ContainingType is { } type && RandomTypes.Contains(type.ToDisplayString()))
            Result.HasRandomMethodInvocation = true;
        // A constructor is recorded with the whole creation expression as its call.
        if (constructor is not null)
            AddRecursionNode(constructor, node);
        base.VisitObjectCreationExpression(node);
    }

    /// <summary>
    /// Each property read that is not an assignment target is queued; for obj.P the member access
    /// is stored rather than the bare name.
    /// </summary>
    public override void VisitIdentifierName(IdentifierNameSyntax node)
    {
        // A property of the source that is read runs its getter.
        if (_model.GetSymbol(node) is IPropertySymbol property && !IsAssigned(node))
            AddRecursionNode(property, node.Parent is MemberAccessExpressionSyntax access && access.Name == node ? access : node);
        base.VisitIdentifierName(node);
    }

    private static bool IsAssigned(ExpressionSyntax node)
    {
        // For obj.P = x the assignment's left side is the member access, not the name, so the
        // check climbs to it first.
        var expression = node.Parent is MemberAccessExpressionSyntax access && access.Name == node ? access : node;
        return expression.Parent is AssignmentExpressionSyntax assignment && assignment.Left == expression;
    }

    private void AddArgumentChanges(ArgumentListSyntax? arguments, IMethodSymbol? method)
    {
        if (arguments is null)
            return;

        foreach (var argument in arguments.Arguments)
        {
            // ref, out and in arguments may be changed by the callee; plain arguments get
            // UsageAsArgument when the method resolved and UsageAsUnknownInvocArgument when it did
            // not.
            var flags = !argument.RefKindKeyword.IsKind(SyntaxKind.None)
                ? ValueChangeFlags.UsageAsPotentialChangeArgument
                : method is null ? ValueChangeFlags.UsageAsUnknownInvocArgument : ValueChangeFlags.UsageAsArgument;
            AddChange(argument.Expression, argument, flags);
        }
    }

    /// <summary>
    /// Records a change of every variable in the access chain of the expression.
    /// </summary>
    private void AddChange(ExpressionSyntax expression, SyntaxNode site, ValueChangeFlags flags)
    {
        // One list of chains covers the whole expression and is shared by every symbol found in
        // it, so for a[i] = 5 both a and i get an entry holding the chains of a and of i.
        var chains = new List<AccessChain>();
        var symbols = new List<ISymbol>();
        foreach (var (node, symbol) in GetVariables(expression))
        {
            symbols.Add(symbol);
            chains.Add(AccessChain.Parse(node, _model, true, true));
        }

        foreach (var symbol in symbols)
        {
            if (!Result.ChangePositionsOfDependencies.TryGetValue(symbol, out var positions))
                Result.ChangePositionsOfDependencies[symbol] = positions = [];
            positions.Add((site.GetReference(), chains, flags));
        }
    }

    private void AddDependencies(ExpressionSyntax expression)
    {
        foreach (var (node, symbol) in GetVariables(expression))
        {
            if (!Result.Dependencies.TryGetValue(symbol, out var chains))
                Result.Dependencies[symbol] = chains = [];
            chains.Add(AccessChain.Parse(node, _model, true, true));
        }
    }

    /// <summary>
    /// Yields every identifier in the expression that names a local, field, property or parameter,
    /// once per occurrence; method and type names are skipped.
    /// </summary>
    private IEnumerable<(ExpressionSyntax, ISymbol)> GetVariables(ExpressionSyntax expression)
    {
        foreach (var node in expression.DescendantNodesAndSelf().OfType<IdentifierNameSyntax>())
        {
            if (_model.GetSymbol(node) is { Kind: SymbolKind.Local or SymbolKind.Field or SymbolKind.Property or SymbolKind.Parameter } symbol)
                yield return (node, symbol);
        }
    }

    /// <summary>
    /// A call of a declaration of the source (not the one collected) is merged later.
    /// </summary>
    private void AddRecursionNode(ISymbol symbol, ExpressionSyntax call)
    {
        // Only the first declaring reference is used; symbols from libraries have none, so the
        // null result fails the check below.
        var declaration = symbol.DeclaringSyntaxReferences.FirstOrDefault()?.GetSyntax();
        // Lambdas, accessors and other kinds are not queued, and a direct call back into the root
        // is skipped as well.
        if (declaration is not (MethodDeclarationSyntax or PropertyDeclarationSyntax or LocalFunctionStatementSyntax
            or ConstructorDeclarationSyntax) || declaration == _root)
            return;

        if (!DeclarationsOfRecursionNodes.TryGetValue(declaration, out var calls))
            DeclarationsOfRecursionNodes[declaration] = calls = [];
        calls.Add(call);
    }

    /// <summary>
    /// The expressions whose value the declaration returns.
    /// </summary>
    private static IEnumerable<ExpressionSyntax> GetResultExpressions(SyntaxNode declaration)
    {
        // A property yields its expression body or its get accessor; a declaration with no body,
        // such as an abstract method, gives null and so no results.
        var body = declaration switch
        {
            LambdaExpressionSyntax lambda => (SyntaxNode?)lambda.ExpressionBody ?? lambda.Block,
            BaseMethodDeclarationSyntax method => (SyntaxNode?)method.ExpressionBody?.Expression ?? method.Body,
            LocalFunctionStatementSyntax function => (SyntaxNode?)function.ExpressionBody?.Expression ?? function.Body,
            PropertyDeclarationSyntax property => property.ExpressionBody?.Expression ??
                                                  (SyntaxNode?)property.AccessorList?.Accessors.FirstOrDefault(a => a.IsKind(SyntaxKind.GetAccessorDeclaration)),
            AccessorDeclarationSyntax accessor => (SyntaxNode?)accessor.ExpressionBody?.Expression ?? accessor.Body,
            _ => null
        };

        if (body is ExpressionSyntax expression)
            return [expression];
        // An expression-bodied getter gives one result; a block getter is searched for returns
        // below, and an auto-property's get; has neither, so it yields nothing.
        if (body is AccessorDeclarationSyntax { ExpressionBody.Expression: { } getterExpression })
            return [getterExpression];

        // Returns of nested lambdas and local functions belong to them.
        return body?.DescendantNodes(node => node == body || node is not (LambdaExpressionSyntax or LocalFunctionStatementSyntax))
                   .OfType<ReturnStatementSyntax>()
                   .Where(statement => statement.Expression is not null)
                   .Select(statement => statement.Expression!) ?? [];
    }
}
