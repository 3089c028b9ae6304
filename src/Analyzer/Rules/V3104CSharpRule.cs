/*
 * Reports non-sealed C# classes that implement ISerializable themselves and declare a
 * GetObjectData, public or explicit, that is neither virtual nor override. Each class declaration
 * goes through ApplySerializationRule, which needs TryGetBaseInfo to succeed at level 3 before
 * ApplyRuleV3104 reads the inherited typeSmb and typeMembers state. A hit produces one error
 * pointing at the class name and, when the method is declared in the same file, at the method name
 * too.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
    public sealed class V3104CSharpRule : SerializationCSharpBaseRule, IVisitClassDeclarationRule
    {
        private const uint RuleLevel = 3;

        public override string ErrorCode => "V3104";
        public override uint CWEId => 0;

        public void VisitClassDeclaration(
            SemanticModelAdapter model,
            VisitInfo visitInfo,
            ClassDeclarationSyntax node,
            AnalysisResults results
        )
        {
            // Check as class
            ApplySerializationRule(model, node, results);
        }

        private void ApplySerializationRule(
            SemanticModelAdapter model,
            TypeDeclarationSyntax node,
            AnalysisResults results
        )
        {
            // If all base classes are visited, execute the diagnostic rule [V3104]
            if (!TryGetBaseInfo(model, node, RuleLevel))
                return;

            if (ApplyRuleV3104(model, node, out List<int> errLines))
            {
                results.AppendError(this,
                    errLines,
                    AnalyzerResources.V3104Message,
                    string.Format(AnalyzerResources.V3104VerboseMessage,
                        node.Identifier.ValueText
                    )
                );
            }
        }

        private bool ApplyRuleV3104(
            SemanticModelAdapter model,
            TypeDeclarationSyntax node,
            out List<int>? errLines
        )
        {
            errLines = null;

            if (typeSmb.IsSealed)
                return false; // no sense to check sealed classes

            if (!ImplementISerializable(implicitlyCheckBase: false))
                return false;

            var methods = typeMembers.OfType<IMethodSymbol>();
            // Both lookups match by name only and take the first match, so overloads are not told
            // apart.
            var objectDataMethod = methods.FirstOrDefault(
                ms => Equals(ms.Name, "GetObjectData")
            );
            var explicitObjectDataMethod = methods.FirstOrDefault(
                ms => Equals(ms.Name, GetObjectDataUtils.ExplicitGetObjectDataName)
            );

            if (objectDataMethod is not null)
            {
                if (objectDataMethod.IsVirtual || objectDataMethod.IsOverride)
                {
                    return false; // it is extendable, it is ok.
                }
            }

            // A method named GetObjectData always takes precedence, so the explicit implementation
            // is examined only when no such method exists.
            if (!TryGetMethodDecl(objectDataMethod ?? explicitObjectDataMethod,
                    out MethodDeclarationSyntax? method))
            {
                return false;
            }

            // The class name's line is always the first entry, and it stays the only entry when
            // the method is declared in another file, as with a partial class split across files.
            errLines =
            [
                node.Identifier.GetLineNumber()
            ];

            if (Equals(method.SyntaxTree.FilePath, node.SyntaxTree.FilePath))
            {
                errLines.Add(method.Identifier.GetLineNumber());
                errLines.Reverse();
            }

            return true;
        }

        private static bool TryGetMethodDecl(
            IMethodSymbol? methodSmb,
            out MethodDeclarationSyntax? methodDecl
        )
        {
            methodDecl = null;
            var node = SerializationUtils.GetNodeDeclaration(methodSmb);

            methodDecl = node as MethodDeclarationSyntax;
            // A symbol that has no MethodDeclarationSyntax declaration makes the whole rule return
            // false, so no error is raised.
            if (methodDecl is null)
            {
                return false; // we don't want to check source-generated methods
            }

            // If method body contains only NotImplementedException or NotSupportedException,
            // we don't want to check it
            if (GetObjectDataUtils.IsOnlyThrowStatementAtBody(methodDecl))
            {
                return false;
            }

            return true;
        }
    }
}
