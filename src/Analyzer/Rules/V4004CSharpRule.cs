/*
 * Finds property reads and method calls that PerformanceDecreasingAccessUtils reports as creating
 * a new array, and turns them into V4004 warnings. Each visit override tests its node and passes
 * matches to AppendIssue, which adds an ArrayCreationAtAccessEvent to RuleIssues with the accessed
 * symbol and a frequency estimate. CreateMessages and CreateInterproceduralMessages receive lists
 * of these events and fill the V4004 resource strings.
 */
using System.Collections.Generic;
using System.Linq;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.Rules.Base;
using BelraVex.ObmeRix.Core.Utils;
using BelraVex.ObmeRix.Core.VirtualValues;
using EvbenorReportsLibrary.AnalyzerReport.Enums;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
	public class V4004CSharpRule: PerformanceDegradationWhenAccessingRuleBase<ArrayCreationAtAccessEvent>, ISingleErrorCodeRule
	{
		public string ErrorCode		=> "V4004";
		public uint Level			=> 3U;
		public uint CWEId			=> 0U;
		public AnalyzerType AnalyzerType => AnalyzerType.CSharp;

		/// <summary>
		/// These settings go to the base class: pair-event filtering is on, and the per-method
		/// warning limit is 3.
		/// </summary>
		protected override bool FilterMatchPairEvents => true;
		protected override byte WarningNumberLimitInOneFrequentlyMethod => 3;

		protected override void VisitMemberAccessExpressionIfFrequent(SemanticModelAdapter model, VisitInfo visitInfo, MemberAccessExpressionSyntax node, AnalysisResults results)
		{
			// A property read counts only if the utility says the accessed property builds a new
			// array; any other member access is ignored.
			if (!PerformanceDecreasingAccessUtils.IsPropertyThatCreatesNewArray(model, node))
				return;
			AppendIssue(node, model);
		}

		protected override void VisitInvocationExpressionIfFrequent(SemanticModelAdapter model, VisitInfo visitInfo, InvocationExpressionSyntax node, AnalysisResults results)
		{
			// The as cast turns a null symbol or a non-method symbol into null before the check.
			if (!PerformanceDecreasingAccessUtils.IsMethodThatCreatesNewArray(model.GetSymbol(node) as IMethodSymbol))
				return;
			AppendIssue(node, model);
		}

		private void AppendIssue(SyntaxNode node, SemanticModelAdapter model)
		{
			// Nodes for which IsInsideForEachExpression holds are skipped.
			if (node.IsInsideForEachExpression())
				return;
			var symbol = model.GetSymbol(node);
			// A node whose symbol cannot be resolved is dropped, because the event stores that
			// symbol along with the node.
			if (symbol != null)
				RuleIssues.Add(new ArrayCreationAtAccessEvent(node, EstimateFrequency(node, model), symbol));
		}

		/// <summary>
		/// The rule describes itself, so the ErrorCode, Level, CWEId and AnalyzerType declared
		/// above are the rule info.
		/// </summary>
		protected override IRuleInfo GetRuleInfo()
		{
			return this;
		}

		protected override void CreateMessages(SemanticModelAdapter model, List<ArrayCreationAtAccessEvent> resultEvents, out string defaultMessage, out string verboseMessage, out string verbMsgFormatString)
		{
			// Only the syntax sites are passed on. From them CreateMessagePrefix derives the name
			// for the default message, the name for the verbose message, and a tag added to both.
			var resultNodes = resultEvents.Select(re => re.Site).ToList();
			CreateMessagePrefix(model, resultNodes, out var insteadMethodName, out var verbMethodName, out var tagStr);
			defaultMessage = string.Format(AnalyzerResources.V4004Message, insteadMethodName, tagStr);
			verboseMessage = string.Format(AnalyzerResources.V4004Message, verbMethodName, tagStr);
			// This keeps the unformatted resource text and appends tagStr to it, unlike the two
			// formatted messages above.
			verbMsgFormatString = AnalyzerResources.V4004Message + tagStr;
		}

		protected override void CreateInterproceduralMessages(SemanticModelAdapter model, List<ArrayCreationAtAccessEvent> resultEvents, InterproceduralNodeEventsInfo nodeEvents, out string defaultMessage, out string verboseMessage, out string verbMsgFormatString)
		{
			var resultNodes = resultEvents.Select(re => re.Site).ToList();
			CreateMessagePrefix(model, resultNodes, out var insteadMethodName, out var verbMethodName, out var tagStr);
			defaultMessage = string.Format(AnalyzerResources.V4004Message, insteadMethodName, tagStr);
			// The verbose text uses the interprocedural resource, which also takes the
			// interprocedural node's name and kind as the third and fourth arguments.
			verboseMessage = string.Format(AnalyzerResources.V4004MessageInterprocVerbose, verbMethodName, tagStr, nodeEvents.InterprocNodeName, nodeEvents.InterprocNodeKindAsString);
			verbMsgFormatString = AnalyzerResources.V4004MessageInterprocVerbose + tagStr;
		}
	}
}
