/*
 * Routes shift operations to one shared ApplyRule check, both binary forms like a << b and
 * compound assignments like a >>= b. Each visitor ignores every other kind of node. It passes on
 * the shifted operand, the shift count and the resolved operator symbol.
 */
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using EvbenorReportsLibrary.AnalyzerReport.Enums;
using Microsoft.CodeAnalysis.Text;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
	[ProjectAnalyzerRulesList(ProjectAnalyzerRulesList.RulesListNames.Dataflow)]
	public partial class V3134CSharpRule :
		ISingleErrorCodeRule,
		IVisitBinaryExpressionRule,
		IVisitAssignmentExpressionRule
	{
		public const string errorCode = "V3134";

		public AnalyzerType AnalyzerType => AnalyzerType.Dataflow;
		public string ErrorCode => errorCode;

		public uint Level => 2;
		public uint CWEId => 128;
		public void VisitBinaryExpression(
			SemanticModelAdapter model,
			VisitInfo visitInfo,
			BinaryExpressionSyntax node,
			AnalysisResults results)
		{
			if (!node.IsKind(SyntaxKind.LeftShiftExpression) &&
				!node.IsKind(SyntaxKind.RightShiftExpression))
				return;

			// The operator symbol goes in as IMethodSymbol, or as null when the resolved symbol is
			// missing or is not a method.
			ApplyRule(model, visitInfo, node.Left, node.Right, model.GetSymbol(node) as IMethodSymbol, results);
		}

		public void VisitAssignmentExpression(
			SemanticModelAdapter model,
			VisitInfo visitInfo,
			AssignmentExpressionSyntax node,
			AnalysisResults results)
		{
			if (!node.IsKind(SyntaxKind.LeftShiftAssignmentExpression) &&
				!node.IsKind(SyntaxKind.RightShiftAssignmentExpression))
				return;

			// Compound assignments take the same path, so a >>= b is checked just like a >> b.
			ApplyRule(model, visitInfo, node.Left, node.Right, model.GetSymbol(node) as IMethodSymbol, results);
		}
	}
}
