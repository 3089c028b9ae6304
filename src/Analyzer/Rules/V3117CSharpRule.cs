/*
 * Reports constructor parameters that the body and the constructor initializer never use, with one
 * warning that lists every such parameter. A shared helper decides which parameters count as
 * unused from the body, the parameter list, the attributes and the initializer, and a null result
 * means nothing is reported.
 */
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.Rules.RulesUtils;
using EvbenorReportsLibrary.AnalyzerReport.Enums;
using System.Linq;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
	/// <summary>
	/// Class for CS 3117 diagnostic rule inplementation
	/// </summary>
	public class V3117CSharpRule : ISingleErrorCodeRule, IVisitConstructorDeclarationRule
	{
		/// <summary>
		/// Error code
		/// </summary>
		public const string errorCode = "V3117";

		/// <summary>
		/// Analyzer name
		/// </summary>
		public AnalyzerType AnalyzerType => AnalyzerType.CSharp;

		/// <summary>
		/// Error code for Sonar
		/// </summary>
		public string ErrorCode => errorCode;

		/// <summary>
		/// Warning level
		/// </summary>
		public uint Level => 2;

		public uint CWEId => 0;

		public void VisitConstructorDeclaration(SemanticModelAdapter model, VisitInfo visitInfo, ConstructorDeclarationSyntax node, AnalysisResults results)
		{
			var attributes           = node.GetAllAttributes();
			var parameters           = node.ParameterList?.Parameters.ToList();
			var unusedParameterNodes = UnusedParameterRulesUtils.GetUnusedParametrsOrNull(node.Body, parameters, attributes, model, visitInfo, node.Initializer);

			if (unusedParameterNodes == null)
				return;

			if (unusedParameterNodes.Count > 0)
			{
				// Names are quoted and comma-joined, so unused a and b give 'a', 'b', and the
				// plural message pair is chosen when more than one parameter is unused.
				var paramsStr = string.Join(", ", unusedParameterNodes.Select(x => "'" + x.Identifier.Text + "'"));

				var messageKey = unusedParameterNodes.Count > 1 ? AnalyzerResources.V3117Message2 : AnalyzerResources.V3117Message1;
				var verboseMessage = string.Format(unusedParameterNodes.Count > 1 ? AnalyzerResources.V3117VerboseMessage2 : AnalyzerResources.V3117VerboseMessage1, paramsStr);
				// Each distinct line holding an unused parameter is attached once, even when
				// several parameters share it.
				var lineNumbers = unusedParameterNodes.Select(x => x.GetLineNumber()).Distinct();
				results.AppendError(this, lineNumbers, messageKey, verboseMessage);
			}
		}
	}
}
