/*
 * Flags uses of a class's overridable members inside the body of one of its own public or
 * protected constructors. VisitConstructorDeclaration first filters the constructor and its type.
 * It then walks the body for identifiers and member accesses that point to the same type, and
 * keeps invoked methods and non-trivial properties that are virtual, abstract, or overrides with
 * an empty body. It reports each one it keeps. IsInsideLambda drops references nested in lambdas
 * or anonymous methods, and IsOverrideMemberEmpty decides the empty-override case from the
 * method's single declaration.
 */
using System.Linq;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using EvbenorReportsLibrary.AnalyzerReport.Enums;
using Microsoft.CodeAnalysis;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
    public sealed class V3068CSharpRule : ISingleErrorCodeRule, IVisitConstructorDeclarationRule
    {
        private const string ErrorCodeLabel = "V3068";

        public uint Level { get; } = 2;

        public AnalyzerType AnalyzerType { get; } = AnalyzerType.DevHub;

        public uint CWEId { get; } = 0;

        public string ErrorCode { get; } = ErrorCodeLabel;

        private const string MscorlibAssemblyName = "mscorlib";

        public void VisitConstructorDeclaration(SemanticModelAdapter model, VisitInfo visitInfo, ConstructorDeclarationSyntax node, AnalysisResults results)

        {
            // Level has no setter, so the severity is copied into a local that the non-abstract
            // branch can pass by ref.
            var level = Level;
            // Constructors without a block body, such as expression-bodied ones, are skipped.
            if (node.Body == null)
                return;

            var modifiers = node.Modifiers;

            //ignore ctors that are neither public nor protected
            if (!modifiers.Any(token => token.RawKind == (int)SyntaxKind.PublicKeyword || token.RawKind == (int)SyntaxKind.ProtectedKeyword))
                return;

            var ctorSymbol = model.GetSymbol(node);

            // A sealed type cannot have subclasses, so no override can run from its constructor.
            if (ctorSymbol == null || ctorSymbol.ContainingType.IsSealed)
                return;

            // Abstract types keep the base level, while any other type has it passed to
            // DecreaseWarningLevel.
            if (!ctorSymbol.ContainingType.IsAbstract)
                SyntaxNodeUtils.DecreaseWarningLevel(ref level);

            // The descent predicate stops at member accesses: for this.Foo() the whole this.Foo
            // node is yielded but the Foo identifier inside it is not, so each reference is
            // reported once.
            var descendants =
              node
                .DescendantNodes(n => !(n is MemberAccessExpressionSyntax))
                .Where(desc => desc is IdentifierNameSyntax || desc is MemberAccessExpressionSyntax)
                .Where(desc => ExpressionSyntaxExtensions.IsMemberThisClass((ExpressionSyntax)desc, model, checkSemantic: false) && !this.IsInsideLambda(desc))
                .Select(desc => new { desc, symbol = model.GetSymbol(desc) })
                .Where(a => {
                    if (a.symbol != null && a.symbol.ContainingType.EqualsSymbol(ctorSymbol.ContainingType, false, false, false))
                    {
                        // Methods count only when invoked, so a method group such as Action a =
                        // Foo; is not reported. Every other symbol must be a property that
                        // IsTrivialProperty rejects, so fields and trivial properties are dropped.
                        if (!(a.symbol.Kind == SymbolKind.Method && a.desc.Parent is InvocationExpressionSyntax))
                        {
                            if (!(a.symbol is IPropertySymbol property && 
                                TypeUtils.IsTrivialProperty(model, property, false) == false))
                                    return false;
                        }

                        if (!a.symbol.IsSealed)
                        {
                            // An override is reported only when its body is empty, e.g. protected
                            // override void Init() { }.
                            return a.symbol.IsVirtual || a.symbol.IsAbstract || (a.symbol.IsOverride && this.IsOverrideMemberEmpty(a.symbol));
                        }
                    }

                    return false;
                })
                .Select(a => a.desc as ExpressionSyntax);

            foreach (var desc in descendants)
            {
                results.AppendError(this,
                    desc,
                    AnalyzerResources.V3068Message,
                    string.Format(AnalyzerResources.V3068VerboseMessage, desc.GetTokenName()), level);
            }
        }

        public bool IsOverrideMemberEmpty(ISymbol symbol)
        {
            // Only methods qualify, so a property override is never treated as empty.
            if (symbol.Kind != SymbolKind.Method)
                return false;

            var references = symbol.DeclaringSyntaxReferences;

            // Symbols declared in several places, such as partial methods, have more than one
            // reference and yield false.
            if (references.Count() == 1)
            {
                var node = references.First().GetSyntax();

                if (node is MethodDeclarationSyntax methodDeclaration)
                {
                    var body = methodDeclaration.Body;

                    // Expression-bodied methods have no Body and count as non-empty.
                    if (body == null)
                        return false;

                    // Empty means no descendant other than nested blocks: { } and { { } } pass,
                    // while any statement fails. Comments are trivia and do not count.
                    return !body
                        .DescendantNodes()
                        .Where(node =>
                        {
                            return !(node is BlockSyntax);
                        })
                        .Any();
                }
            }

            return false;
        }

        public bool IsInsideLambda(SyntaxNode node)
        {
            SyntaxNode n = node;

            // Climbs from the parent until it meets a lambda or anonymous method, or until it
            // reaches the constructor, a class declaration or the root, so scopes outside the
            // constructor are not searched.
            do
            {
                n = n.Parent;

                if (n is ParenthesizedLambdaExpressionSyntax
                    || n is SimpleLambdaExpressionSyntax
                    || n is AnonymousMethodExpressionSyntax)
                    return true;
            }
            while (n != null
                && !(n is ConstructorDeclarationSyntax
                || n is ClassDeclarationSyntax));


            return false;
        }
    }
}
