/*
 * Finds static fields and properties in a non-partial class, struct or record whose initializer
 * reads another static field or property of the same type that is declared at or after it. Each
 * visitor passes the type to ApplyRuleV3070, and ApplyRuleV3070_Impl walks the static members in
 * declaration order. For each initializer, FindPrematureInitializedMembers gathers the identifiers
 * it reads, and IsPrematureMemberInitialize searches only from the current member onward for the
 * member each identifier names. Each initialized member with hits becomes one report at its
 * identifier's line, naming every member it read too early.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using EvbenorReportsLibrary.AnalyzerReport.Enums;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Rules.Base;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
    public sealed class V3070CSharpRule : ISingleErrorCodeRule, IVisitClassDeclarationRule, IVisitStructDeclarationRule, IVisitRecordDeclarationRule
    {
        public const string errorCode = "V3070";

        private const uint defaultLevel = 1;
        /// <summary>
        /// Per-instance level that starts at defaultLevel and is exposed read-only through Level.
        /// </summary>
        uint level = defaultLevel;
        public V3070CSharpRule()
        {
        }
        public AnalyzerType AnalyzerType => AnalyzerType.CSharp;

        public string ErrorCode => errorCode;

        public uint Level => level;

        public uint CWEId => 457;

        public void VisitClassDeclaration(SemanticModelAdapter model, Core.Walkers.VisitInfo visitInfo, ClassDeclarationSyntax node, AnalysisResults results)
        {
            ApplyRuleV3070(model, node, results);
        }
        public void VisitStructDeclaration(SemanticModelAdapter model, Core.Walkers.VisitInfo visitInfo, StructDeclarationSyntax node, AnalysisResults results)
        {
            ApplyRuleV3070(model, node, results);
        }

        public void VisitRecordDeclaration(SemanticModelAdapter model, Core.Walkers.VisitInfo visitInfo, RecordDeclarationSyntax node, AnalysisResults results)
        {
            ApplyRuleV3070(model, node, results);
        }

        private void ApplyRuleV3070(SemanticModelAdapter model, TypeDeclarationSyntax node, AnalysisResults results)
        {
            List<KeyValuePair<SyntaxToken, List<SyntaxToken>>> errMembers;
            // With no hits the method returns before building any messages.
            if(!ApplyRuleV3070_Impl(model, node, out errMembers))
            {
                return;
            }

            foreach (KeyValuePair<SyntaxToken, List<SyntaxToken>> errMemPair in errMembers)
            {
                CreateMessages(errMemPair, out string message, out string verboseMessage);

                // The report is anchored to the line of the initialized member's identifier, not
                // to the identifiers that were read.
                results.AppendError(this, new List<int> { errMemPair.Key.GetLineNumber() }, message, verboseMessage);
            }
        }

        private bool ApplyRuleV3070_Impl(SemanticModelAdapter model, TypeDeclarationSyntax node, out List<KeyValuePair<SyntaxToken, List<SyntaxToken>>> errMembers)
        {
            errMembers = new List<KeyValuePair<SyntaxToken, List<SyntaxToken>>>();

            // Partial types are skipped as a whole, so they never produce reports.
            if (node.Modifiers.Any(p => p.IsKind(SyntaxKind.PartialKeyword)))
                return false;
            // Filtering keeps textual order, so a list index reflects declaration order; that is
            // what lets later checks treat higher indexes as declared later.
            var declNodes = node.Members.Where(p => p.IsKind(SyntaxKind.PropertyDeclaration) || p.IsKind(SyntaxKind.FieldDeclaration)).Where(IsStaticMember).ToList();
            for (int i = 0; i < declNodes.Count; ++i)
            {
                if (declNodes[i].IsKind(SyntaxKind.FieldDeclaration))
                {
                    var declVariables = ((declNodes[i] as FieldDeclarationSyntax).Declaration.Variables).ToList();
                    foreach (var varDecl in declVariables)
                    {
                        // Every declarator of a multi-variable field is checked on its own but
                        // shares index i, so the search for it starts at its own declaration.
                        FindPrematureInitializedMembers(model, varDecl, varDecl.Initializer, i, declNodes, ref errMembers);
                    }
                }
                else
                {
                    var propertyDecl = (declNodes[i] as PropertyDeclarationSyntax);
                    FindPrematureInitializedMembers(model, propertyDecl, propertyDecl.Initializer, i, declNodes, ref errMembers);
                }
            }

            return errMembers.Count != 0;
        }

        /// <summary>
        /// Adds at most one entry per initialized member, pairing its identifier token with every
        /// member its initializer read too early; members without an initializer add nothing.
        /// </summary>
        private void FindPrematureInitializedMembers(SemanticModelAdapter model, SyntaxNode currNode, EqualsValueClauseSyntax initializer, int currMemPos, List<MemberDeclarationSyntax> memDecls, ref List<KeyValuePair<SyntaxToken, List<SyntaxToken>>> errMembers)
        {
            if (initializer == null)
            {
                return;
            }

            var initializersObjects = GetInitializersObjects(initializer);
            var errVars = new List<SyntaxToken>();
            foreach (var initializerObj in initializersObjects)
            {
                // Identifiers inside nameof or inside a lambda are not counted as reads, so they
                // never trigger a report.
                if (IsNameofArgument(initializerObj) ||
                    initializerObj.IsInLambda())
                    continue;

                SyntaxNode foundMem;

                if (IsPrematureMemberInitialize(model, initializerObj, currMemPos, memDecls, out foundMem))
                {
                    errVars.Add(GetMemberIdentifierToken(foundMem));
                }
            }
            if (errVars.Count > 0)
            {
                errMembers.Add(new KeyValuePair<SyntaxToken, List<SyntaxToken>>(GetMemberIdentifierToken(currNode), errVars));
            }
        }

        /// <summary>
        /// Scans members from startPos on and stops at the first member that is the same variable
        /// as the identifier. It returns that test's result even when it is false, so a match in an
        /// earlier declarator of the same declaration ends the search.
        /// </summary>
        private bool IsPrematureMemberInitialize(SemanticModelAdapter model, SyntaxNode initializer, int startPos, List<MemberDeclarationSyntax> memDecls, out SyntaxNode foundMem)
        {
            foundMem = null;

            for (int i = startPos; i < memDecls.Count; ++i)
            {
                if (memDecls[i].IsKind(SyntaxKind.FieldDeclaration))
                {
                    var declVariables = ((memDecls[i] as FieldDeclarationSyntax).Declaration.Variables).Cast<SyntaxNode>().ToList();
                    foreach (var variable in declVariables)
                    {
                        if (CheckForEquality(model, initializer, variable, i, out foundMem))
                        {
                            // True when the identifier sits in a different field declaration, or
                            // in the same one at an earlier declarator. For static int a = b, b =
                            // 1, the identifier b in a's initializer matches declarator b; both
                            // share one declaration, and 0 < 1 gives true. A self-read such as a =
                            // a + 1 gives equal indexes and false.
                            return initializer.UpToKind(SyntaxKind.FieldDeclaration) != variable.UpToKind(SyntaxKind.FieldDeclaration) || declVariables.IndexOf(initializer.UpToKind(SyntaxKind.VariableDeclarator)) < declVariables.IndexOf(variable); 
                        }
                    }
                }
                else if (CheckForEquality(model, initializer, memDecls[i], i, out foundMem))
                {
                    var analyzedProperty = memDecls[i] as PropertyDeclarationSyntax;
                    var getter = analyzedProperty?.AccessorList?.Accessors.SingleOrDefault(p => p.IsKind(SyntaxKind.GetAccessorDeclaration));
                    // Only a matched property whose get accessor has neither a block body nor an
                    // expression body counts as read too early; a computed getter, or one with no
                    // get accessor, returns false.
                    return getter != null && getter.Body == null && getter.ExpressionBody == null;
                }
            }

            return false;
        }
        
        /// <summary>
        /// Returns every IdentifierName in the initializer value, including the value itself,
        /// except identifiers that sit inside a ref or out argument.
        /// </summary>
        private List<ExpressionSyntax> GetInitializersObjects(EqualsValueClauseSyntax initializer)
        {
            var result = initializer.Value
                .DescendantNodesAndSelf()
                .Where(p => p.IsKind(SyntaxKind.IdentifierName) && !IsRefOutArg(p))
                .Select(p => p as ExpressionSyntax).ToList();

            return result;
        }

        private static bool IsRefOutArg(SyntaxNode node)
        {
            // The nearest enclosing argument decides, so any identifier anywhere inside a ref or
            // out argument expression is excluded.
            var argument = node.UpToKind(SyntaxKind.Argument) as ArgumentSyntax;
            if(argument == null)
            {
                return false;
            }

            return !argument.RefOrOutKeyword.IsKind(SyntaxKind.None);
        }

        /// <summary>
        /// Expects only a variable declarator or a property declaration; any other node is cast as
        /// a property.
        /// </summary>
        private static SyntaxToken GetMemberIdentifierToken(SyntaxNode node)
        {
            if (node.IsKind(SyntaxKind.VariableDeclarator))
            {
                return (node as VariableDeclaratorSyntax).Identifier;
            }
            else
            {
                return (node as PropertyDeclarationSyntax).Identifier;
            }
        }

        private bool CheckForEquality(SemanticModelAdapter model, SyntaxNode comparedVal, SyntaxNode analyzedVal, int analyzedNodePos, out SyntaxNode foundMember)
        {
            // foundMember is set before the comparison, so it holds the compared member even when
            // the result is false; callers read it only after a true result.
            foundMember = analyzedVal;
            return SyntaxNodeUtils.AreNodesTheSameVariable(model, comparedVal, analyzedVal, SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways);
        }

        private bool IsStaticMember(MemberDeclarationSyntax memDecl)
        {
            SyntaxTokenList memberModifiers;
            // Called only on members already filtered to fields and properties, so anything that
            // is not a field is treated as a property.
            if (memDecl.IsKind(SyntaxKind.FieldDeclaration))
            {
                memberModifiers = (memDecl as FieldDeclarationSyntax).Modifiers;
            }
            else
            {
                memberModifiers = (memDecl as PropertyDeclarationSyntax).Modifiers;
            }

            return memberModifiers.Any(p => p.IsKind(SyntaxKind.StaticKeyword));
        }

        private bool IsNameofArgument(ExpressionSyntax expr)
        {
            // Only the nearest enclosing invocation is checked, and it must be named nameof.
            var invokedExpr = expr.UpToKind(SyntaxKind.InvocationExpression) as InvocationExpressionSyntax;
           
            return Equals(invokedExpr?.Expression?.GetTokenName(), "nameof");
        }

        private static void CreateMessages(KeyValuePair<SyntaxToken, List<SyntaxToken>> errMemPair, out string message, out string verboseMessage)
        {
            // Each referenced member is wrapped in single quotes before formatting.
            var errorList = errMemPair.Value.Select(p => $"'{p}'").ToList();

            // One referenced member selects the single-variable texts; several are joined with ",
            // " into the plural verbose text, and both verbose forms also name the initialized
            // member.
            if (errorList.Count == 1)
            {
                message = string.Format(AnalyzerResources.V3070OneVarMessage, errMemPair.Key.ValueText);
                verboseMessage = string.Format(AnalyzerResources.V3070OneVarVerboseMessage, errorList.Single(), errMemPair.Key.ValueText);
            }
            else
            {
                message = string.Format(AnalyzerResources.V3070Message, errMemPair.Key.ValueText);
                verboseMessage = string.Format(AnalyzerResources.V3070VerboseMessage, string.Join(", ", errorList), errMemPair.Key.ValueText);
            }
        }
    }
}
