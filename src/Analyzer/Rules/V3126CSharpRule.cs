/*
 * Reports classes that list IEquatable of their own type and hold a working Equals for it, yet
 * override neither Equals nor GetHashCode. Each visited class declaration goes through
 * ApplyRuleV3126, which checks the type's own interfaces and overrides.
 * GetBestDeclarationToAppendError then picks one partial declaration, so the error is raised once
 * per type rather than once per part. IsMatchEquals and IsReferenceComparison decide whether a
 * declaration carries an Equals(T) whose body does more than test identity.
 */
using System.Collections.Generic;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using EvbenorReportsLibrary.AnalyzerReport.Enums;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using Microsoft.CodeAnalysis;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using System;
using System.Linq;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
    public class V3126CSharpRule : ISingleErrorCodeRule, IVisitClassDeclarationRule
    {
        public const string errorCode = "V3126";

        public AnalyzerType AnalyzerType => AnalyzerType.CSharp;

        public string ErrorCode => errorCode;

        public uint CWEId => 0;

        public uint Level { get; private set; } = 2;

        private const string IEquatableName = "IEquatable";
        private const string GetHashCodeName = "GetHashCode";
        private const string EqualsName = "Equals";
        private const string ReferenceEqualsName = "ReferenceEquals";


        public void VisitClassDeclaration(SemanticModelAdapter model, VisitInfo visitInfo, ClassDeclarationSyntax node, AnalysisResults results)
        {
            ApplyRuleV3126(model, visitInfo, node, results);
        }

        private void ApplyRuleV3126(SemanticModelAdapter model, VisitInfo visitInfo, ClassDeclarationSyntax node, AnalysisResults results)
        {
            var classTypeSymbol = model.GetSymbol(node) as ITypeSymbol;

            if (classTypeSymbol == null)
                return;

            // Only interfaces the type lists directly are checked, and the name is compared
            // without arity. Any IEquatable whose type argument is this very class counts.
            var isInterfaceImplemented = classTypeSymbol.Interfaces.Any(item => item.Name == IEquatableName
                                                                                && item.TypeArguments.Any(type => type.EqualsSymbol(classTypeSymbol)));

            // Overriding either GetHashCode or Equals is enough to skip the class, and only the
            // type's own members are inspected.
            var isInheritorOfEqualsMethods = classTypeSymbol.GetMembers().OfType<IMethodSymbol>().Any(item => item.IsOverride && (item.Name == GetHashCodeName || item.Name == EqualsName));

            if (!isInterfaceImplemented || isInheritorOfEqualsMethods)
                return;

            var bestNodeToAppend = GetBestDeclarationToAppendError(model, classTypeSymbol);

            // A partial class is visited once per declaration, and only the chosen declaration
            // reports. A null choice never equals the node, so nothing is reported when no
            // suitable Equals exists.
            if (bestNodeToAppend == node)
                results.AppendError(this, new List<int> { node.Identifier.GetLineNumber() }, AnalyzerResources.V3126Message,
                    string.Format(AnalyzerResources.V3126VerboseMessage, node.Identifier.Text),
                    Level);

        }

        /// <summary>
        /// Example: part 1 lists IEquatable&lt;A&gt; and part 2 holds Equals(A). Part 1 is
        /// collected but not acceptable, while part 2 is acceptable but not collected. The loop
        /// ends with the any-part flag true and one candidate, so part 1 is returned.
        /// </summary>
        private ClassDeclarationSyntax? GetBestDeclarationToAppendError(SemanticModelAdapter model, ITypeSymbol classTypeSymbol)
        {
            var notBestChoices = new List<ClassDeclarationSyntax>();
            var isAccaptableClass = false;

            foreach (var item in classTypeSymbol.DeclaringSyntaxReferences)
            {
                if (item.GetSyntax() is not ClassDeclarationSyntax classSyntax)
                    continue;

                // This flag covers only the current declaration. The similarly named
                // isAccaptableClass records whether any declaration had a matching Equals.
                var isAcceptableClass = false;

                if (classSyntax.Members.OfType<MethodDeclarationSyntax>().Any(method => IsMatchEquals(model, method, classTypeSymbol)))
                {
                    isAcceptableClass = true;
                    isAccaptableClass = true;
                }

                if (classSyntax.BaseList != null && classSyntax.BaseList.Types.Any(type => type.Type.GetTokenName() == IEquatableName))
                {
                    // Every declaration naming IEquatable is collected. One that also holds the
                    // matching Equals wins at once; otherwise the first collected is used after
                    // the loop.
                    notBestChoices.Add(classSyntax);
                    if (isAcceptableClass)
                        return classSyntax;
                }
            }

            if (!isAccaptableClass)
                return null;

            if (!notBestChoices.Any())
                return null;

            return notBestChoices[0];
        }

        private bool IsMatchEquals(SemanticModelAdapter model, MethodDeclarationSyntax method, ITypeSymbol classTypeSymbol)
        {
            var methodSymbol = model.GetSymbol(method);
            if (methodSymbol == null)
                return false;
            if (methodSymbol.Name != EqualsName || methodSymbol.IsAbstract)
                return false;
            if (method.ParameterList.Parameters.Count != 1)
                return false;
            // The single parameter must be the class type itself, so Equals(object) does not
            // match.
            if (!model.GetTypeSymbol(method.ParameterList.Parameters[0]).EqualsSymbol(classTypeSymbol))
                return false;
            // An expression-bodied method has a null Body. IsReferenceComparison then returns
            // false, so such an Equals is counted as a match.
            if (IsReferenceComparison(model, method.Body, classTypeSymbol))
                return false;

            return true;
        }

        private bool IsReferenceComparison(SemanticModelAdapter model, SyntaxNode body, ITypeSymbol classTypeSymbol)
        {
            if (body is null)
                return false;

            // Returns inside nested lambdas or local functions are counted too. Any body with
            // other than one return is not treated as an identity test.
            var returns = body.DescendantNodes().OfType<ReturnStatementSyntax>().ToList();

            if (returns.Count != 1)
                return false;

            var ret = returns[0].Expression.SkipParenthesize();

            if (ret.Kind() == SyntaxKind.EqualsExpression)
            {
                if (ret is not BinaryExpressionSyntax equalsExp)
                    return false;

                var equalsL = equalsExp.Left.SkipParenthesize();
                var equalsR = equalsExp.Right.SkipParenthesize();

                // Matches `this == other` in either order, where the other operand has the class
                // type.
                if ((equalsL.Kind() == SyntaxKind.ThisExpression && model.GetTypeSymbol(equalsR).EqualsSymbol(classTypeSymbol))
                    || (equalsR.Kind() == SyntaxKind.ThisExpression && model.GetTypeSymbol(equalsL).EqualsSymbol(classTypeSymbol)))
                {
                    return true;
                }
            }

            if (ret.Kind() == SyntaxKind.InvocationExpression)
            {
                if (ret is not InvocationExpressionSyntax invoke)
                    return false;
                bool isReferenceEquals = false;
                if (invoke.Expression.Kind() == SyntaxKind.SimpleMemberAccessExpression)
                {
                    if (invoke.Expression is not MemberAccessExpressionSyntax memberAcces)
                        return false;
                    // Lowercasing lets both object and Object qualify. Any other qualified call
                    // ends the check with false.
                    if (memberAcces.Expression.GetNormalizedText().ToLower() != "object" || memberAcces.Name.Identifier.Text != ReferenceEqualsName)
                        return false;

                    isReferenceEquals = true;
                }

                // Covers an unqualified ReferenceEquals call.
                if (invoke.Expression.GetNormalizedText() == ReferenceEqualsName)
                    isReferenceEquals = true;

                if (isReferenceEquals)
                {
                    if (invoke.ArgumentList.Arguments.Count != 2)
                        return false;

                    var arg0 = invoke.ArgumentList.Arguments[0].Expression.SkipParenthesize();
                    var arg1 = invoke.ArgumentList.Arguments[1].Expression.SkipParenthesize();

                    // As with ==, `this` may be either argument, as long as the other argument has
                    // the class type.
                    if ((arg0.Kind() == SyntaxKind.ThisExpression && model.GetTypeSymbol(arg1).EqualsSymbol(classTypeSymbol))
                        || (arg1.Kind() == SyntaxKind.ThisExpression && model.GetTypeSymbol(arg0).EqualsSymbol(classTypeSymbol)))
                    {
                        return true;
                    }
                }
            }
            
            return false;
        }
    }
}
