/*
 * Reports a call whose single argument is the same expression as the object the method is called
 * on, such as list.Remove(list). VisitInvocationExpression runs ApplyRuleV3062, which applies a
 * chain of exclusions. On a match it returns the receiver and method text for the verbose message.
 * The level field is reset for every checked call and raised for names matching Copy, so Level
 * reflects the most recent call that was examined.
 */
using System;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using EvbenorReportsLibrary.AnalyzerReport.Enums;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
    public class V3062CSharpRule : ISingleErrorCodeRule, IVisitInvocationExpressionRule
    {
        public const string errorCode = "V3062";
        private const uint defaultLevel = 2;
        private static readonly string[] ExceptionAttributes = new[] { "Test", "TestMethod", "Fact" };
        private static readonly string[] ExceptionParamsNames = new[] { "SENDER", "SOURCE" };
        private static readonly string[] ExceptionWords = new[] { "RAND", "DOT", "THIS", "SELF", "ASSERT" };
        private static readonly string[] HighLevelWords = new[] { "Copy" };
        private uint level = 2;

        public AnalyzerType AnalyzerType => AnalyzerType.Viva64;

        public string ErrorCode => errorCode;

        public uint Level => level;
        public uint CWEId => 0;

        public void VisitInvocationExpression(SemanticModelAdapter model, VisitInfo visitInfo,
            InvocationExpressionSyntax node, AnalysisResults results)
        {
            if (ApplyRuleV3062(model, node, out string methodName, out string objName))
            {
                results.AppendError(this, node,
                    AnalyzerResources.V3062Message,
                    String.Format(AnalyzerResources.V3062VerboseMessage, objName, methodName));
            }
        }

        private bool ApplyRuleV3062(SemanticModelAdapter model, InvocationExpressionSyntax node,
            out string methodName,
            out string objName)
        {
            // Resetting here keeps a level raised for one call from carrying over to the next.
            level = defaultLevel;
            methodName = objName = String.Empty;

            if (!(model.GetSymbol(node) is IMethodSymbol methodSmb))
            {
                return false;
            }

            // Exactly one declared parameter and one written argument are required, so a method
            // with an extra optional parameter is skipped even when it is called with one
            // argument.
            if (methodSmb.Parameters.Count() != 1 || node.ArgumentList.Arguments.Count != 1)
            {
                return false;
            }

            if (methodSmb.MethodKind == MethodKind.DelegateInvoke)
            {
                return false;
            }

            var firstArg = node.ArgumentList.Arguments.Single();
            SyntaxNodeUtils.TryExplodeAccessExpression(node.Expression, out var objExpr, out var methodNameNode,
                processConditionalAccess: true);

            // The argument must match the receiver structurally: for x.Foo(x) both sides are x and
            // the check passes, while x.Foo(y) stops here.
            var result = SyntaxNodeUtils.CompareExpressions(
                model, firstArg.Expression, objExpr,
                SyntaxNodeUtils.NodesComparrisonOptions.CompareStructConditionalAccessAndMemberAccess);

            if (!result)
            {
                return false;
            }

            // An argument containing any invocation is skipped even when it matches the receiver,
            // as in GetA().Foo(GetA()).
            if (firstArg.Expression
                .DescendantNodesAndSelf()
                .OfType<InvocationExpressionSyntax>().Any())
            {
                return false;
            }

            if (firstArg.Expression.IsKind(SyntaxKind.NullLiteralExpression))
            {
                return false;
            }

            var param = methodSmb.Parameters.Single();

            var paramName = param.Name.ToUpper();

            if (node.IsInsideUnitTestMarked(model))
            {
                return false;
            }

            // The parameter name was upper-cased above, so a method whose name starts with On and
            // whose parameter is named sender or source, in any letter case, is skipped.
            if (methodSmb.Name.StartsWith("On") && ExceptionParamsNames.Contains(paramName))
            {
                return false;
            }

            if (IsMethodContainsExceptionNames(node))
            {
                return false;
            }

            // ref, out and in parameters all have a RefKind other than None and end the check.
            if (param.RefKind != RefKind.None)
            {
                return false;
            }

            // When SearchSubWord finds Copy in the method name, the report's level is raised
            // instead of the call being excluded.
            if (HighLevelWords.Any(p => SyntaxNodeUtils.SearchSubWord(methodSmb.Name, p, true)))
            {
                SyntaxNodeUtils.IncreaseWarningLevel(ref level);
            }

            methodName = methodNameNode?.GetNormalizedText();
            objName = objExpr?.GetNormalizedText();
            return true;
        }

        private bool IsMethodContainsExceptionNames(InvocationExpressionSyntax node)
        {
            // Takes the text of the node UpToKind finds for these statement and declaration kinds,
            // or of the call itself when it finds none, and upper-cases it. The word check is
            // therefore a case-insensitive substring test: a statement containing this., a random
            // variable or an Assert call anywhere excludes the call.
            var str = (node.UpToKind(SyntaxKind.LocalDeclarationStatement, SyntaxKind.FieldDeclaration,
                    SyntaxKind.PropertyDeclaration, SyntaxKind.ExpressionStatement) ?? node)
                .ToString()
                .ToUpper();
            return ExceptionWords.Any(str.Contains);
        }
    }
}
