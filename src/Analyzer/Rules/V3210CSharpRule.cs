/*
 * Flags calls to UnityEngine.Object.Destroy or DestroyImmediate whose object argument has the type
 * UnityEngine.Transform. The invocation visitor passes each call to FindTransformDestroy. That
 * method resolves the called symbol and gets the object argument from FindArgumentUnityObject. It
 * reports one error for each matching call, and the message names the method that was called.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using EvbenorReportsLibrary.AnalyzerReport.Enums;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using Microsoft.CodeAnalysis.CSharp;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using Microsoft.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
    [ExcludeFromCodeCoverage]

    public class V3210CSharpRule : ISingleErrorCodeRule, IVisitInvocationExpressionRule
    {
        public AnalyzerType AnalyzerType => AnalyzerType.NUnityCS;

        public string ErrorCode => "V3210";

        public uint Level => 1;

        public uint CWEId => 686;

        public void VisitInvocationExpression(SemanticModelAdapter model, VisitInfo visitInfo, InvocationExpressionSyntax node, AnalysisResults results)
        {
            FindTransformDestroy(model, node, results);
        }

        private void FindTransformDestroy(
            SemanticModelAdapter model,
            Microsoft.CodeAnalysis.CSharp.Syntax.InvocationExpressionSyntax node, AnalysisResults results)
        {
            var symbol = model.GetSymbol(node);

            // Null-conditional access covers calls the model cannot bind, and past this check
            // symbol is known to be non-null.
            if (symbol?.Name == "Destroy" || symbol?.Name == "DestroyImmediate")
            {
                if (symbol.ContainingNamespace.Name == "UnityEngine" && symbol.ContainingType.Name == "Object")
                {
                    var arguments = node.ArgumentList.Arguments;

                    ExpressionSyntax ArgumentUnityObject = FindArgumentUnityObject(arguments, model);

                    var objectType = model.GetTypeSymbol(ArgumentUnityObject);
                    // A null type symbol makes this test false, so a call whose argument type
                    // cannot be resolved is not reported.
                    if(objectType?.ContainingNamespace.Name == "UnityEngine" && objectType.Name == "Transform")
                    {
                        results.AppendError(this, node, string.Format(AnalyzerResources.V3210Message, symbol.Name));
                    }

                }
            }
        }

        /// <summary>
        /// Returns null for an empty argument list. If the first argument is positional, it is
        /// taken as the object. Otherwise the named arguments are scanned, and the first one whose
        /// name expression the model types as UnityEngine.Object wins; if none does, the result is
        /// null.
        /// </summary>
        private ExpressionSyntax? FindArgumentUnityObject(SeparatedSyntaxList<ArgumentSyntax> DestroyArrguments, SemanticModelAdapter model)
        {
            if(DestroyArrguments.Count == 0)
            {
                return null;
            }

            ExpressionSyntax? ArgumentUnityObject = null;
                
            // The list is non-empty here, so FirstOrDefault always yields an argument and First
            // below cannot throw.
            if(DestroyArrguments.FirstOrDefault()?.NameColon == null)
            {
                ArgumentUnityObject = DestroyArrguments.First().Expression;
            }
            else
            {
                foreach(var argument in DestroyArrguments)
                {
                    if(argument.NameColon != null)
                    {
                        var argumentType = model.GetTypeSymbol(argument.NameColon.Expression);
                        if(argumentType.FullName() == "UnityEngine.Object")
                        {
                            ArgumentUnityObject = argument.Expression;
                            break;
                        }
                    }
                }
            }

            return ArgumentUnityObject;
        }

        public V3210CSharpRule()
        {
        }
    }
}
