/*
 * Decides whether a node sits directly in a parameterless override of ToString. It finds the
 * nearest method-like ancestor, then checks the name, the parameters, the override modifier and,
 * when a symbol is available, the return type.
 */
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
    public partial class V3108CSharpRule
    {
        /// <summary>
        /// The statement belongs to an override of the parameterless ToString() itself, not to a
        /// lambda, anonymous method or local function inside it.
        /// </summary>
        private bool IsTargetMethod(SemanticModelAdapter model, VisitInfo visitInfo, SyntaxNode node, AnalysisResults results)
        {
            // The first match is the nearest owner, so a statement in a lambda inside ToString
            // finds the lambda and is rejected below.
            var owner = node.Ancestors().FirstOrDefault(a => a is BaseMethodDeclarationSyntax
                                                          || a is AnonymousFunctionExpressionSyntax
                                                          || a is LocalFunctionStatementSyntax
                                                          || a is AccessorDeclarationSyntax);
            // Constructors, operators, accessors, local functions and anonymous functions stop the
            // search but are not MethodDeclarationSyntax, so they return false, as does a node
            // with no such ancestor.
            if (owner is not MethodDeclarationSyntax method)
                return false;
            if (method.Identifier.ValueText != "ToString" || method.ParameterList.Parameters.Count != 0)
                return false;
            if (!method.Modifiers.Any(SyntaxKind.OverrideKeyword))
                return false;
            // With no method symbol from the model, the syntax checks decide alone and the result
            // is true. Otherwise an override of ToString that returns anything but string is
            // rejected.
            return model.GetSymbol(method) is not IMethodSymbol symbol || symbol.ReturnType.SpecialType == SpecialType.System_String;
        }
    }
}
