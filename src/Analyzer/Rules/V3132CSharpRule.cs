/*
 * Reports a string literal whose unescaped value holds a null character followed by an 'x' and two
 * hex digits. It reports once per literal, with those two digits in the message.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using System;
using System.Globalization;
using EvbenorReportsLibrary.AnalyzerReport.Enums;
using Microsoft.CodeAnalysis.Text;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
	[ProjectAnalyzerRulesList(ProjectAnalyzerRulesList.RulesListNames.Dataflow)]
	public class V3132CSharpRule :
		ISingleErrorCodeRule,
		IVisitLiteralExpressionRule
	{
		public AnalyzerType AnalyzerType => AnalyzerType.Dataflow;
		public string ErrorCode => "V3132";

		public uint Level => 2;
		public uint CWEId => 665;
		public void VisitLiteralExpression(
			SemanticModelAdapter model,
			VisitInfo visitInfo,
			LiteralExpressionSyntax node,
			AnalysisResults results)
		{
			if (!node.IsKind(SyntaxKind.StringLiteralExpression))
				return;

			// ValueText is the literal after escape processing, so a \0 escape arrives here as one
			// null character. Lowercasing lets an uppercase X match too.
			var str = node.Token.ValueText.ToLowerInvariant();
			// Stopping before Length - 3 keeps i + 3 inside the string, so a 4-character value
			// tries only i = 0.
			for (var i = 0; i < str.Length - 3; i++)
			{
				if (
					str[i].Equals('\0') &&
					str[i + 1].Equals('x') &&
					int.TryParse(
						str.Substring(i + 2, 2),
						NumberStyles.HexNumber,
						CultureInfo.InvariantCulture,
						out var val
					)
				)
				{
					var message = string.Format(AnalyzerResources.V3132Message, str.Substring(i + 2, 2));
					results.AppendError(this, node, message);
					return;
				}
			}
		}
	}
}
