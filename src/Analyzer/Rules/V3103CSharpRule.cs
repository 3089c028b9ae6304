/*
 * Flags the serialization constructor of a class or struct when its access level does not fit the
 * type, with message text chosen from that access level and whether the type is sealed.
 * VisitConstructorDeclaration passes each constructor to ApplyRuleV3103, which returns false at
 * the first failing check: serialization constructor, base info, ISerializable implementation,
 * public constructors, abstract type, then the access test. The access test also writes the
 * inherited level, and CreateMessages builds the texts reported on the constructor declaration's
 * line.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using EvbenorReportsLibrary.AnalyzerReport.Enums;
using System;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0300:Simplify collection initialization")]
    public class V3103CSharpRule : SerializationCSharpBaseRule,
        IVisitConstructorDeclarationRule
    {
        /// <summary>
        /// Access keywords suggested as replacements: private for sealed types, protected
        /// otherwise.
        /// </summary>
        private const string PrivateName = "private";
        private const string ProtectedName = "protected";

        public override string ErrorCode { get; } = ErrorCodes.V3103;

        public override uint CWEId => 0;

        public void VisitConstructorDeclaration(SemanticModelAdapter model, VisitInfo visitInfo, ConstructorDeclarationSyntax node, AnalysisResults results)
        {
            ApplySerializationRule(model, node, results);
        }

        private void ApplySerializationRule(SemanticModelAdapter model, ConstructorDeclarationSyntax node, AnalysisResults results)
        {
            if (ApplyRuleV3103(model, node, out var errLineNumber, out string message, out string verboseMessage))
            {
                results.AppendError(
                    currentRuleInfo: this,
                    lineNumbers: new[] { errLineNumber },
                    message: message,
                    verboseMessage: verboseMessage
                );
            }
        }

        private bool ApplyRuleV3103(SemanticModelAdapter model, ConstructorDeclarationSyntax node, out int errLineNumber, out string message, out string verboseMessage)
        {
            errLineNumber = -1;
            message = verboseMessage = string.Empty;

            // Constructors the semantic model cannot resolve, or that SerializationUtils does not
            // treat as serialization constructors, end the check at once.
            if (model.GetSymbol(node) is not IMethodSymbol ctorSmb || !SerializationUtils.IsSerializationConstructor(ctorSmb))
            {
                return false;
            }
            var typeDecl = node.UpToKind(SyntaxKind.ClassDeclaration, SyntaxKind.StructDeclaration) as TypeDeclarationSyntax;
            // The later checks read the inherited members typeSmb, typeMembers and
            // IncludeBaseTypes, and they run only after this call succeeds.
            if (!TryGetBaseInfo(model, typeDecl, 1u))
            {
                return false;
            }
            if (!ImplementISerializable(IncludeBaseTypes))
            {
                return false;
            }
            if (!SerializationMembersUtils.AreImplementedPublicConstructors(model, SerializationMembersUtils.GetCtors(typeMembers)))
            {
                return false;
            }
            // Abstract types cannot be instantiated directly, so their serialization constructor's
            // access is not reported unless it is private.
            if (typeSmb.IsAbstract && ctorSmb.DeclaredAccessibility != Accessibility.Private)
            {
                return false;
            }
            if (!IsStrangeConstructorAccessability(ctorSmb))
            {
                return false;
            }

            // The reported line comes from the symbol's declaration node; if none is found nothing
            // is reported.
            var ctrNode = SerializationUtils.GetNodeDeclaration(ctorSmb);
            int? ctrLineNumber = ctrNode?.GetLineNumber();
            if (!ctrLineNumber.HasValue)
            {
                return false;
            }
            errLineNumber = ctrLineNumber.Value;

            return CreateMessages(typeSmb.IsSealed, ctorSmb.DeclaredAccessibility, node.Identifier.ValueText, out message, out verboseMessage);
        }

        private bool IsStrangeConstructorAccessability(IMethodSymbol ctorSmb)
        {
            // Public and internal constructors always qualify and set level to 3.
            if (ctorSmb.DeclaredAccessibility == Accessibility.Public || ctorSmb.DeclaredAccessibility == Accessibility.Internal)
            {
                level = 3u;
                return true;
            }
            // A private constructor qualifies only on a non-sealed type; level becomes 2 unless
            // IncludeBaseTypes is set, in which case it keeps its prior value. Any other access,
            // such as protected, or private on a sealed type, is not reported.
            if (ctorSmb.DeclaredAccessibility == Accessibility.Private && !typeSmb.IsSealed)
            {
                if (!IncludeBaseTypes)
                {
                    level = 2u;
                }
                return true;
            }
            return false;
        }

        private static bool CreateMessages(bool isSealed, Accessibility access, string typeName, out string message, out string verboseMessage)
        {
            message = string.Empty;
            verboseMessage = string.Empty;
            if (access == Accessibility.Private)
            {
                message = AnalyzerResources.V3103PrivateAccessMessage;
                verboseMessage = string.Format(AnalyzerResources.V3103PrivateAccessVerboseMessage, typeName);
            }
            else
            {
                // Only public or internal reach this branch, so keyword is public or internal; a
                // public constructor on a sealed type gives public with the suggestion private,
                // and on an unsealed type the suggestion protected.
                var keyword = access.ToString().ToLower();
                var replacement = isSealed ? PrivateName : ProtectedName;
                message = string.Format(AnalyzerResources.V3103PublicAccessMessage, keyword, replacement);
                verboseMessage = string.Format(AnalyzerResources.V3103PublicAccessVerboseMessage, typeName, keyword, replacement);
            }
            // Reporting depends on the chosen resource text being non-empty.
            return !string.IsNullOrEmpty(message);
        }
    }
}
