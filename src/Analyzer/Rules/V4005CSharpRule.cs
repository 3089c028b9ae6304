/*
 * Finds property reads and method calls that PerformanceDecreasingAccessUtils classes as heavy,
 * and turns them into V4005 warnings. The visit overrides filter nodes and pass matches to
 * AppendIssue, which stores an AccessAtHeavyMemberEvent in RuleIssues with the symbol and a
 * frequency estimate. Unlike V4004, the message builders also work out whether every reported
 * symbol is static, and they pass that flag to CreateMessagePrefix.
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
	public class V4005CSharpRule: PerformanceDegradationWhenAccessingRuleBase<AccessAtHeavyMemberEvent>, ISingleErrorCodeRule
	{
		public string ErrorCode		=> "V4005";
		public uint Level			=> 3U;
		public uint CWEId			=> 0U;
		public AnalyzerType AnalyzerType => AnalyzerType.CSharp;

		/// <summary>
		/// The base class reads these: it filters matching event pairs and allows at most 3
		/// warnings in one frequently called method.
		/// </summary>
		protected override bool FilterMatchPairEvents => true;
		protected override byte WarningNumberLimitInOneFrequentlyMethod => 3;

		protected override void VisitMemberAccessExpressionIfFrequent(SemanticModelAdapter model, VisitInfo visitInfo, MemberAccessExpressionSyntax node, AnalysisResults results)
		{
			// The heavy-property test gets both the model and the node, so the utility can resolve
			// the property behind the access itself.
			if (!PerformanceDecreasingAccessUtils.IsHeavyProperty(model, node))
				return;
			AppendIssue(node, model);
		}

		protected override void VisitInvocationExpressionIfFrequent(SemanticModelAdapter model, VisitInfo visitInfo, InvocationExpressionSyntax node, AnalysisResults results)
		{
			// GetSymbol can return null or a symbol that is not a method; the as cast turns both
			// into null before the heavy-method test.
			if (!PerformanceDecreasingAccessUtils.IsHeavyMethod(model.GetSymbol(node) as IMethodSymbol))
				return;
			AppendIssue(node, model);
		}

		private void AppendIssue(SyntaxNode node, SemanticModelAdapter model)
		{
			// Accesses for which IsInsideForEachExpression holds are not recorded.
			if (node.IsInsideForEachExpression())
				return;
			var symbol = model.GetSymbol(node);
			// A site is recorded only if it resolves to a symbol, because the builders below read
			// SiteSymbol.IsStatic from each event.
			if (symbol != null)
				RuleIssues.Add(new AccessAtHeavyMemberEvent(node, EstimateFrequency(node, model), symbol));
		}

		/// <summary>
		/// Returning this lets the V4005 code, level 3 and CWE id 0 declared above serve as the
		/// rule info.
		/// </summary>
		protected override IRuleInfo GetRuleInfo()
		{
			return this;
		}

		protected override void CreateMessages(SemanticModelAdapter model, List<AccessAtHeavyMemberEvent> resultEvents, out string defaultMessage, out string verboseMessage, out string verbMsgFormatString)
		{
			var resultNodes = resultEvents.Select(re => re.Site).ToList();
			// isStatic is true only when every event's symbol is static. For example, one static
			// and one instance member give false, and an empty list gives true.
			var isStatic = resultEvents.All(re => re.SiteSymbol.IsStatic);
			CreateMessagePrefix(model, resultNodes, out var insteadMethodName, out var verbMethodName, out var tagStr, isStatic);
			defaultMessage = string.Format(AnalyzerResources.V4005Message, insteadMethodName, tagStr);
			verboseMessage = string.Format(AnalyzerResources.V4005Message, verbMethodName, tagStr);
			// The format string is the raw V4005 resource followed by tagStr, with no placeholders
			// filled.
			verbMsgFormatString = AnalyzerResources.V4005Message + tagStr;
		}

		protected override void CreateInterproceduralMessages(SemanticModelAdapter model, List<AccessAtHeavyMemberEvent> resultEvents, InterproceduralNodeEventsInfo nodeEvents, out string defaultMessage, out string verboseMessage, out string verbMsgFormatString)
		{
			var resultNodes = resultEvents.Select(re => re.Site).ToList();
			var isStatic = resultEvents.All(re => re.SiteSymbol.IsStatic);
			CreateMessagePrefix(model, resultNodes, out var insteadMethodName, out var verbMethodName, out var tagStr, isStatic);
			defaultMessage = string.Format(AnalyzerResources.V4005Message, insteadMethodName, tagStr);
			// The verbose message adds the interprocedural node's name and kind as the third and
			// fourth format arguments, and the default message stays the same as in
			// CreateMessages.
			verboseMessage = string.Format(AnalyzerResources.V4005MessageInterprocVerbose, verbMethodName, tagStr, nodeEvents.InterprocNodeName, nodeEvents.InterprocNodeKindAsString);
			verbMsgFormatString = AnalyzerResources.V4005MessageInterprocVerbose + tagStr;
		}
	}
}
