/*
 * Flags an assignment whose right side contains a postfix increment or decrement of the variable
 * being assigned, as in x = x++, where the stored value is the one from before the change. It
 * walks the right side's nodes and takes the first postfix ++ or -- on that same variable. It then
 * reports once, naming the operator kind and the target text, unless the target's type is a
 * reference type or cannot be resolved.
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
	public class V3133CSharpRule :
		ISingleErrorCodeRule,
		IVisitAssignmentExpressionRule
	{
		public const string errorCode = "V3133";

		public AnalyzerType AnalyzerType => AnalyzerType.Dataflow;
		public string ErrorCode => errorCode;

		public uint Level => 1;
		public uint CWEId => 682;

		public void VisitAssignmentExpression(
			SemanticModelAdapter model,
			VisitInfo visitInfo,
			AssignmentExpressionSyntax node,
			AnalysisResults results)
		{
			string kind = null;
			foreach (var safeNode in node.Right.DescendantNodesAndSelf())
			{
				if (safeNode is PostfixUnaryExpressionSyntax postfix)
				{
					if (postfix.Kind() == SyntaxKind.PostIncrementExpression)
						kind = "increment";
					else if (postfix.Kind() == SyntaxKind.PostDecrementExpression)
						kind = "decrement";
					else
						continue;

					if (!SyntaxNodeUtils.AreNodesTheSameVariable(model, postfix.Operand, node.Left,
						SyntaxNodeUtils.NodesComparrisonOptions.CompareStructConditionalAccessAndMemberAccess,
						null, null, true))
						continue;

					// A null type symbol counts as a reference type. An unresolved target
					// therefore ends the whole check with no report, and later nodes are not
					// tried.
					if (model.GetTypeSymbol(node.Left)?.IsReferenceType ?? true)
						return;

					var message = string.Format(AnalyzerResources.V3133Message, kind);
					var verboseMessage = string.Format(AnalyzerResources.V3133VerboseMessage, kind, node.Left.GetNormalizedText());

					results.AppendError(this, node, message, verboseMessage);
					return;
				}
			}
		}
	}
}
