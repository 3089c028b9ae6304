/*
 * Reports a class that declares a parameterless void Dispose that is not an override, when the
 * type neither implements Dispose directly according to ImplementsDisposeDirectly nor has an
 * explicit IDisposable.Dispose member. The report uses level 2 when IDisposable is among the types
 * GetBaseTypesAndSelf returns, and 3 otherwise. VisitNamespaceDeclaration sets Disable for System
 * namespaces, and a handler on VisitInfo.AfterNodeVisit clears it again.
 */
using System.Linq;

using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;

using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;

using EvbenorReportsLibrary.AnalyzerReport.Enums;
using System;
using System.Collections.Generic;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
    public partial class V3074CSharpRule
        : ISingleErrorCodeRule
        , IDisableableRule
        , IVisitNamespaceDeclarationRule
        , IVisitMethodDeclarationRule
    {
        public const string errorCode = "V3074";

        public AnalyzerType AnalyzerType { get; } = AnalyzerType.DevHub;

        public string ErrorCode => errorCode;

        public uint Level => 3;

        public bool Disable { get; set; }

        public uint CWEId => 0u;

        public void VisitNamespaceDeclaration(SemanticModelAdapter model, VisitInfo visitInfo, NamespaceDeclarationSyntax node, AnalysisResults results)
        {
            var symbol = model.GetSymbol(node);
            var name = symbol == null ? null : SymbolNameCache.GetCachedSymbolString(symbol);
            if (name == null || name.Equals("System") || name.StartsWith("System."))
            {
                // A null name also sets Disable, so an unresolved namespace is treated like a
                // System one. A name such as SystemX does not match, because only the exact name
                // or the "System." prefix counts.
                Disable = true;
            }
            // The handler is added on every namespace visit, whether the namespace is System or
            // not.
            visitInfo.AfterNodeVisit += VisitInfo_AfterBlockVisit;
        }
        
        /// <summary>
        /// Clears Disable on each AfterNodeVisit event, whatever node raised it.
        /// </summary>
        private void VisitInfo_AfterBlockVisit(object sender, AfterBlockVisitEventArgs e)
        {
            Disable = false;
        }

        public void VisitMethodDeclaration(SemanticModelAdapter model, VisitInfo visitInfo, MethodDeclarationSyntax node, AnalysisResults results)
        {
            if (!(model.GetSymbol(node) is IMethodSymbol symbol))
                return;

            // IsDefaultDispose limits this to a Dispose() with no parameters that returns void, so
            // Dispose(bool) is ignored.
            if (!(symbol.Name == "Dispose" && !symbol.IsOverride && IsDefaultDispose(symbol)))
                return;

            // Structs are skipped, and so are containing symbols that are not types.
            if (!(symbol.ContainingSymbol is ITypeSymbol typeSymbol) || typeSymbol.TypeKind == TypeKind.Struct)
                return;

            if (ImplementsDisposeDirectly(typeSymbol))
                return;

            // 'IDisposable explicit interface implementation' metod may not be present to apply this rule
            if (typeSymbol
                .GetMembers()
                .OfType<IMethodSymbol>()
                .Any(m => m.Name == "System.IDisposable.Dispose" || m.Name == "global::System.IDisposable.Dispose"))
                return;

            var isDirectlyImplement = model.GetBaseTypesAndSelf(typeSymbol)
                .Where(iFace => iFace.FullName() == typeof(IDisposable).FullName)
                .Any();

            // The nearest enclosing type declaration supplies the first reported line, and without
            // one nothing is reported.
            var classNodes = ((SyntaxNode)node).Ancestors()
                .OfType<TypeDeclarationSyntax>()
                .FirstOrDefault();
            if (classNodes != null)
            {
                results.AppendError(this,
                    new List<int> { classNodes.Identifier.GetLineNumber(), node.Identifier.GetLineNumber() },
                    string.Format(AnalyzerResources.V3074Message, typeSymbol.Name),
                    level: (uint)(isDirectlyImplement ? 2 : 3)
                );
            }
        }

        private static bool IsDefaultDispose(IMethodSymbol methodSymbol)
        {
            return methodSymbol.Kind == SymbolKind.Method && methodSymbol.Name == "Dispose"
                && methodSymbol.Parameters.Length == 0
                && methodSymbol.ReturnsVoid;
        }
    }
}
