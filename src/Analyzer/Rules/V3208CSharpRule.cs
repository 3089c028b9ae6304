/*
 * Reports V3208 wherever a System.WeakReference is made to point at a Unity engine object, either
 * through a constructor (explicit or target-typed new) or through a SetTarget call. The walker
 * calls the three visitor entry points once per matching syntax node. Both creation paths share
 * one check that first extracts the target argument, while invocations take the first argument
 * directly. No state is kept between visits.
 */
using System.Linq;

using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

using PVSAnalyzer = BelraVex.ObmeRix.Analyzer;

using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Core.Utils;

using EvbenorReportsLibrary.AnalyzerReport.Enums;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
    public class V3208CSharpRule :
        ISingleErrorCodeRule,
        IVisitObjectCreationExpressionRule,
        IVisitInvocationExpressionRule,
        IVisitImplicitObjectCreationExpressionRule
    {
        public void VisitObjectCreationExpression(SemanticModelAdapter model, VisitInfo visitInfo,
           ObjectCreationExpressionSyntax node, AnalysisResults results)
        {
            FindUnityObjWeakRefCreation(model, node, results);
        }

        public void VisitImplicitObjectCreationExpression(SemanticModelAdapter model, VisitInfo visitInfo,
           ImplicitObjectCreationExpressionSyntax node, AnalysisResults results)
        {
            FindUnityObjWeakRefCreation(model, node, results);
        }

        public void VisitInvocationExpression(SemanticModelAdapter model, VisitInfo visitInfo, InvocationExpressionSyntax node, AnalysisResults results)
        {
            FindUnityObjWeakRefInvocationSet(model, node, results);
        }

        private void FindUnityObjWeakRefCreation(SemanticModelAdapter model, BaseObjectCreationExpressionSyntax node, AnalysisResults results)
        {
            var typeSym = model.GetTypeSymbol(node);
            // A symbol's Name excludes type arguments, so both the non-generic WeakReference and
            // WeakReference<T> pass this filter. A creation whose type does not resolve returns
            // here.
            if (typeSym?.Name != "WeakReference" || typeSym?.ContainingNamespace?.Name != "System")
                return;

            ExpressionSyntax? weakRefedExpr = WeakRefArgumentObjectExpression(node.ArgumentList.Arguments, model);
            if (weakRefedExpr == null)
                return;

            var weakRefedSym = model.GetSymbol(weakRefedExpr)?.Name;
            var weakRefedTypeName = model.GetTypeSymbol(weakRefedExpr)?.FullName();

            // The Unity check runs only when the argument has both a symbol and a resolvable type.
            // An argument such as the literal null has no symbol, so it is never reported.
            if (weakRefedSym == null || weakRefedTypeName == null)
                return;

                if (weakRefedExpr.IsUnityEngineObject(model))
                    results.AppendError(this, node, AnalyzerResources.V3208Message);
        }

        /// <summary>
        /// Picks the expression that becomes the weak reference's target. A positional first
        /// argument is taken as it is; otherwise the named arguments are scanned for one whose name
        /// expression resolves to System.Object. Returns null for an empty list or when no named
        /// argument matches, and the caller then skips the node.
        /// </summary>
        ExpressionSyntax? WeakRefArgumentObjectExpression(
            SeparatedSyntaxList<ArgumentSyntax> WeakRefArrguments,
            SemanticModelAdapter model)

        {
            if (WeakRefArrguments.Count == 0) return null;

            ExpressionSyntax? expr = null;
            // Only the first argument's form decides the path, so a positional first argument wins
            // even when later arguments are named.
            if (WeakRefArrguments.First().NameColon is null)
                expr = WeakRefArrguments.First().Expression;
            else
            {
                foreach(var arg in WeakRefArrguments)
                {
                    if (arg.NameColon is not null &&
                        model.GetTypeSymbol(arg.NameColon.Expression).FullName() == typeof(object).FullName)
                    {
                        expr = arg.Expression;
                        break;
                    }
                }
            }

            return expr;
        }

        /// <summary>
        /// Matches calls named SetTarget on a type named WeakReference in a namespace named System.
        /// It then applies the same Unity-object and resolvability checks used for constructors and
        /// reports on the whole invocation.
        /// </summary>
        private void FindUnityObjWeakRefInvocationSet(SemanticModelAdapter model, InvocationExpressionSyntax node, AnalysisResults results)
        {
            if (
                model.TryGetSymbol<IMethodSymbol>(node, out var invMethodSym) &&
                invMethodSym.ContainingType.Name == "WeakReference" &&
                invMethodSym.ContainingNamespace.Name == "System" &&
                invMethodSym.Name == "SetTarget")
            {
                // When the call has no arguments, FirstOrDefault with ?. yields a null expression.
                // The argument is taken by position, not by name.
                if ((node.ArgumentList.Arguments.FirstOrDefault()?.Expression).IsUnityEngineObject(model))
                {
                    var weakRefed = node.ArgumentList.Arguments.First().Expression;
                    var weakRefedSym = model.GetSymbol(weakRefed)?.Name;
                    var weakRefedTypeName = model.GetTypeSymbol(weakRefed)?.FullName();

                    if (weakRefedSym == null || weakRefedTypeName == null)
                        return;

                    results.AppendError(this, node, AnalyzerResources.V3208Message);
                }
            }
        }

        public string ErrorCode => "V3208";

        public uint Level => 1;

        public uint CWEId => 686;

        public AnalyzerType AnalyzerType => AnalyzerType.CSharp;
    }
}
