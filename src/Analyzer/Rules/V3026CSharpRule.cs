/*
 * Reports a double literal whose text, once trimmed, is a prefix of the digit string stored for a
 * known math expression, and names that expression in the message. VisitLiteralExpression hands
 * each literal to ApplyRuleV3026. That method filters by type, by text length and by array context
 * through IsInBigArray, then scans the table in order and stops at the first match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using EvbenorReportsLibrary.AnalyzerReport;
using EvbenorReportsLibrary.AnalyzerReport.Enums;

namespace BelraVex.ObmeRix.Analyzer.Rules;

public class V3026CSharpRule : ISingleErrorCodeRule, IVisitLiteralExpressionRule
{
	public const string errorCode = "V3026";
	private const uint defaultLevel = 3;
	private uint level = defaultLevel;

	/// <summary>
	/// Each entry pairs the expression named in the message with a digit string. A literal matches
	/// when its trimmed text is a prefix of that string, and the first matching entry in table
	/// order wins.
	/// </summary>
	private readonly KeyValuePair<string, string>[] constsTable = new KeyValuePair<string, string>[]
	{
		new ("Math.PI", "3.1415926535897931"),
		new ("Math.PI * 2", "6.2831853071795862"),
		new ("Math.E", "2.7182818284590451"),
		new ("Math.Log(Math.E, 2)", "1.4426950408889634"),
		new ("Math.Log10(Math.E)", "0.43429448190325182"),
		new ("Math.Log(2)", "0.69314718055994529"),
		new ("Math.Log(10)", "2.3025850929940459"),
		new ("Math.PI / 2", "1.5707963267948966"),
		new ("Math.PI / 4", "0.78539816339744828"),
		new ("1 / Math.PI", "0.31830988618379069"),
		new ("2 / Math.PI", "0.63661977236758138"),
		new ("2 / Math.Sqrt(Math.PI)", "1.1283791670955126"),
		new ("Math.Sqrt(2)", "1.4142135623730952"),
		new ("Math.Sqrt(0.5)", "0.70710678118654757")
	};

	/// <summary>
	/// The bounds apply to the literal text, counting the decimal point, any suffix and the leading
	/// zero added for forms such as .5. Texts of five characters or fewer, or sixteen or more, are
	/// never reported.
	/// </summary>
	private const uint MIN_STR_LEN = 6;
	private const uint MAX_STR_LEN = 15;
	/// <summary>
	/// Initializers holding at least this many elements are treated as data tables, and their
	/// literals are skipped.
	/// </summary>
	private readonly uint big_array_size = 10;

	public AnalyzerType AnalyzerType => AnalyzerType.Common;
	public string ErrorCode => errorCode;
	public uint Level => level;
	public uint CWEId => 1339;

	public void VisitLiteralExpression(
		SemanticModelAdapter model,
		VisitInfo visitInfo,
		LiteralExpressionSyntax node,
		AnalysisResults results
	)
	{
		if (ApplyRuleV3026(model, node, out string mathOperationOrConstant))
		{
			results.AppendError(
				currentRuleInfo: this,
				message: string.Format(
					AnalyzerResources.V3026Message,
					node.GetNormalizedText(),
					mathOperationOrConstant
				),
				node: node,
				verboseMessage: string.Empty
			);
		}
	}

	private bool ApplyRuleV3026(SemanticModelAdapter model, LiteralExpressionSyntax node,
		out string mathOperationOrConstant
	)
	{
		mathOperationOrConstant = string.Empty;

		ITypeSymbol? literalType = model.GetTypeSymbol(node);
		if (literalType is null) { return false; }

		if (!string.Equals(literalType!.FullName(), typeof(double).FullName))
		{
			return false;
		}

		string literalText = node.ToString();
		// A literal like .78539 becomes 0.78539, so it can match table strings that start with a
		// zero digit.
		if (Equals(literalText.First(), '.'))
		{
			literalText = '0' + literalText;
		}

		if (literalText.Length < MIN_STR_LEN || literalText.Length > MAX_STR_LEN)
		{
			return false;
		}

		if (IsInBigArray(node, big_array_size))
		{
			return false;
		}

		// The last digit is dropped, plus one more character when the text ends with a suffix
		// letter, so a value rounded in its final place still matches. For example, 3.141593
		// becomes 3.14159, a prefix of the first entry's string, and 3.14159d becomes 3.1415.
		int cutLength = char.IsLetter(literalText.Last()) ? literalText.Length - 2 : literalText.Length - 1;

		string processedLiteralText = literalText.Substring(0, cutLength);

		foreach (KeyValuePair<string, string> currentConstant in constsTable)
		{
			if (currentConstant.Value.StartsWith(processedLiteralText))
			{
				mathOperationOrConstant = currentConstant.Key;
				return true;
			}
		}

		return false;
	}

	private bool IsInBigArray(LiteralExpressionSyntax literal, uint size)
	{
		SyntaxNode expr = literal;

		// A signed literal such as -3.14 sits under a unary node, so the walk starts from that
		// node in order to reach the initializer.
		if (literal.Parent.IsKind(SyntaxKind.UnaryMinusExpression) ||
		    literal.Parent.IsKind(SyntaxKind.UnaryPlusExpression))
		{
			expr = literal.Parent;
		}

		// The loop climbs through nested array initializers. A literal in a small inner row is
		// still skipped when any enclosing initializer, such as the outer list of a jagged table,
		// has size or more elements.
		while (expr.Parent.IsKind(SyntaxKind.ArrayInitializerExpression))
		{
			if ((expr.Parent as InitializerExpressionSyntax).Expressions.Count >= size)
			{
				return true;
			}

			expr = expr.Parent;
		}

		return false;
	}
}
