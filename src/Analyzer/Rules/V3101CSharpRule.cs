/*
 * Reports diagnostic V3101 when a C# finalizer may let the object escape by storing `this` or
 * passing it out, which could keep a finalized object reachable. VisitDestructorDeclaration hands
 * each destructor to ApplyRule, which collects the finalizer body plus the bodies of methods it
 * calls directly. If any collected block calls GC.ReRegisterForFinalize, the destructor is not
 * reported. Otherwise it first checks assignments and local initializers for a bare `this`, then
 * call arguments. The first hit ends the search.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using EvbenorReportsLibrary.AnalyzerReport.Enums;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
    public class V3101CSharpRule : ISingleErrorCodeRule, IVisitDestructorDeclarationRule
    {
        public AnalyzerType AnalyzerType => AnalyzerType.CSharp;

        public string ErrorCode => "V3101";
        public uint Level => 2;
        public uint CWEId => 0;

        public void VisitDestructorDeclaration(SemanticModelAdapter model, VisitInfo visitInfo,
            DestructorDeclarationSyntax node, AnalysisResults results)
        {
            // `lines` always holds the destructor's own line first, and may add one more line for
            // the escaping `this`.
            if (ApplyRule(model, node, out var lines))
            {
                results.AppendError(this, lines, AnalyzerResources.V3101Message);
            }
        }

        private bool ApplyRule(SemanticModelAdapter model, DestructorDeclarationSyntax destructor, out List<int> lines)
        {
            // When Body is null, as with an expression-bodied destructor, `blocks` stays empty,
            // nothing is found, and the method returns false.
            lines = new List<int> {destructor.GetLineNumber()};
            var blocks = new List<BlockSyntax>();
            if (destructor.Body != null)
            {
                blocks.Add(destructor.Body);
                // Only calls written as `Foo()`, `this.Foo()` or `base.Foo()` are followed, and
                // only one level deep. Methods named Dispose, unresolved symbols, anything not
                // declared as a method with a block body, and declarations outside the first
                // syntax reference are skipped.
                blocks.AddRange(
                    destructor.Body.DescendantNodes()
                        .OfType<InvocationExpressionSyntax>()
                        .Where(invocation =>
                            invocation.Expression is IdentifierNameSyntax
                            || (invocation.Expression as MemberAccessExpressionSyntax)?.Expression is
                                ThisExpressionSyntax
                            || (invocation.Expression as MemberAccessExpressionSyntax)?.Expression is
                                BaseExpressionSyntax)
                        .Select(invocation =>
                            (
                                invocation: invocation,
                                symbol: model.GetSymbol(invocation)))
                        .Where(a => a.symbol != null && a.symbol.Name != "Dispose")
                        .Select(a => (a.invocation, declaration: a.symbol.DeclaringSyntaxReferences.FirstOrDefault()?.GetSyntax()))
                        .Where(a => a.declaration != null && a.declaration is MethodDeclarationSyntax)
                        .Select(a => (a.invocation, body: (a.declaration as MethodDeclarationSyntax)?.Body))
                        .Where(a => a.body != null)
                        .Select(a => a.body));
            }

            // An explicit GC.ReRegisterForFinalize anywhere in the collected code suppresses the
            // report entirely.
            if (blocks.Any(block => ContainsFinalizerRegistration(block, model)))
            {
                return false;
            }

            var assignmentExpressions = new List<ExpressionSyntax>();
            assignmentExpressions.AddRange(blocks.SelectMany(block => block.DescendantNodes().OfType<AssignmentExpressionSyntax>())
                .Select(assignment => assignment.Right));
            assignmentExpressions.AddRange(blocks.SelectMany(block => block.DescendantNodes().OfType<LocalDeclarationStatementSyntax>()).SelectMany(declaration => declaration.Declaration.Variables).Where(variable => variable.Initializer != null).Select(variable => variable.Initializer.Value));
            // The traversal does not descend into member access expressions. So `x = this` or `x =
            // new Holder(this)` count, but `x = this.field` does not.
            var possibleLeak = assignmentExpressions.SelectMany(assignment => assignment.DescendantNodesAndSelf(desc => !(desc is MemberAccessExpressionSyntax))).FirstOrDefault(node => node is ThisExpressionSyntax);
            if (possibleLeak != null)
            {
                // If `this` was found in a callee declared in another syntax tree, the report
                // keeps only the destructor line.
                if (Equals(possibleLeak.SyntaxTree, destructor.SyntaxTree))
                {
                    lines.Add(possibleLeak.GetLineNumber());
                }

                return true;
            }

            var invocations = blocks.SelectMany(block => block.DescendantNodes().OfType<InvocationExpressionSyntax>());
            // Arguments of GC.SuppressFinalize, Monitor.Enter, Monitor.Exit and any method named
            // Dispose are ignored. For example, `list.Add(this)` is reported, but
            // `GC.SuppressFinalize(this)` is not.
            possibleLeak = invocations.Where(invocation =>
                {
                    var symbol = model.GetSymbol(invocation);
                    if (symbol == null)
                    {
                        // Calls whose symbol cannot be resolved are treated as suspicious, so
                        // their arguments are still inspected.
                        return true;
                    }
                    return !(symbol.ContainingType.FullName().Equals(typeof(System.GC).FullName) && symbol.Name.Equals("SuppressFinalize"))
                        && !(symbol.ContainingType.FullName().Equals(typeof(System.Threading.Monitor).FullName) && symbol.Name.Equals("Enter"))
                        && !(symbol.ContainingType.FullName().Equals(typeof(System.Threading.Monitor).FullName) && symbol.Name.Equals("Exit"))
                        && !(symbol.Name.Equals("Dispose"));
                })
                .Where(invocation => !Equals(invocation, null) && !Equals(invocation.ArgumentList, null))
                .SelectMany(invocation => invocation.ArgumentList.Arguments)
                .SelectMany(argument => argument.Expression?.DescendantNodesAndSelf(desc => !(desc is MemberAccessExpressionSyntax)) ?? new SyntaxNode[] { })
                .FirstOrDefault(desc => desc is ThisExpressionSyntax);
            if (possibleLeak != null)
            {
                if (Equals(possibleLeak.SyntaxTree, destructor.SyntaxTree))
                {
                    lines.Add(possibleLeak.GetLineNumber());
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Looks for a GC.ReRegisterForFinalize call by resolved symbol. Calls that cannot be
        /// resolved count as no registration.
        /// </summary>
        private bool ContainsFinalizerRegistration(BlockSyntax block, SemanticModelAdapter model)
        {
            return block.DescendantNodes().OfType<InvocationExpressionSyntax>().Any(invocation =>
            {
                var symbol = model.GetSymbol(invocation);
                if (symbol == null)
                {
                    return false;
                }
                return symbol.ContainingType.FullName().Equals(typeof(System.GC).FullName) &&
                       symbol.Name.Equals("ReRegisterForFinalize");
            });
        }
    }
}
