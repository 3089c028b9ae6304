/*
 * Reports each variable of a non-static field declaration that carries the ThreadStatic attribute.
 * That attribute only gives per-thread storage to static fields, so on an instance field it has no
 * effect. VisitFieldDeclaration asks ApplyRuleV3079 for the offending declarators and appends one
 * error per variable, tagged as a synchronization issue.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Newtonsoft.Json;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using EvbenorReportsLibrary.AnalyzerReport.Enums;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
    /// <summary>
    /// Analysis of the misuse of thread-static field.
    /// </summary>
    public class V3079CSharpRule : ISingleErrorCodeRule, IVisitFieldDeclarationRule
    {
        public const string errorCode = "V3079";
        
        private const uint defaultLevel = 2;
        private uint level = defaultLevel;
        /// <summary>
        /// Compared against each attribute's resolved type, so [ThreadStatic] and
        /// [ThreadStaticAttribute] match alike.
        /// </summary>
        private static readonly string ThreadStaticAttributeName = typeof(System.ThreadStaticAttribute).FullName;

        #region IRule members

        public AnalyzerType AnalyzerType => AnalyzerType.CSharp;
        public string ErrorCode => errorCode;
        public uint Level => level;
        public uint CWEId => 0;

        #endregion

        public void VisitFieldDeclaration(SemanticModelAdapter model, VisitInfo visitInfo, FieldDeclarationSyntax node, AnalysisResults results)
        {
            if (ApplyRuleV3079(model, node, out List<VariableDeclaratorSyntax> errNodes))
            {
                // One error per declarator: "[ThreadStatic] int a, b;" yields two errors, each
                // naming its own identifier.
                foreach (var n in errNodes)
                    results.AppendError(this, n, 
                        AnalyzerResources.V3079Message, 
                        string.Format(AnalyzerResources.V3079VerboseMessage, n.Identifier.ValueText), 
                        securityTags: new [] { "SEC-SYNCHRONIZATION" }
                        );
            }
        }

        bool ApplyRuleV3079(SemanticModelAdapter model, FieldDeclarationSyntax node, out List<VariableDeclaratorSyntax> errNodes)
        {
            errNodes = null;

            // Static fields are the valid use of the attribute, so they are never reported.
            if (node.Modifiers.Any(p => p.IsKind(SyntaxKind.StaticKeyword)))
                return false;

            if (!IsAttributeApplyForFieldDeclaration(model, node, ThreadStaticAttributeName))
                return false;

            // errNodes is only filled on a true result; on false it stays null and the caller does
            // not read it.
            errNodes = node.Declaration.Variables.ToList();

            return true;
        }
        
        bool IsAttributeApplyForFieldDeclaration(SemanticModelAdapter model, FieldDeclarationSyntax node,
            string attributeFullName)
        {
            // Every attribute in every attribute list is checked; an attribute whose type cannot
            // be resolved gives a null name and does not match.
            return node.AttributeLists.Any(p => p.Attributes.Any(s =>
            {
                var t = model.GetTypeSymbol(s);

                return Object.Equals(t?.FullName(), attributeFullName);
            }));
        }
    }
}
