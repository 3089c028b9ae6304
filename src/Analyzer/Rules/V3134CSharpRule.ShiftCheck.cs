using System;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
	public partial class V3134CSharpRule
	{
		/// <summary>
		/// A built-in shift of a 32- or 64-bit value by a constant count that is negative or not
		/// less than the width of the shifted type is reported; a user-defined operator is skipped.
		/// </summary>
		private void ApplyRule(
			SemanticModelAdapter model,
			VisitInfo visitInfo,
			ExpressionSyntax shifted,
			ExpressionSyntax count,
			IMethodSymbol operatorMethod,
			AnalysisResults results)
		{
			if (operatorMethod != null && operatorMethod.MethodKind == MethodKind.UserDefinedOperator)
				return;

			var type = model.GetTypeSymbol(shifted);
			int bits = GetShiftedBitSize(type);
			if (bits == 0)
				return;

			var constant = model.GetConstantValue(count);
			if (!constant.HasValue || constant.Value == null || constant.Value is bool || constant.Value is string)
				return;

			long countValue;
			try
			{
				countValue = Convert.ToInt64(constant.Value);
			}
			catch (Exception ex) when (ex is InvalidCastException || ex is OverflowException || ex is FormatException)
			{
				return;
			}

			string message;
			if (countValue < 0)
				message = string.Format(AnalyzerResources.V3134MessageNegative, countValue);
			else if (countValue >= bits)
				message = string.Format(AnalyzerResources.V3134Message, countValue, type.Name);
			else
				return;

			results.AppendError(this, count.Parent, message,
				string.Format(AnalyzerResources.V3134VerboseMessage, countValue, type.Name, shifted.GetNormalizedText()),
				verbMsgFormatString: AnalyzerResources.V3134VerboseMessage);
		}

		/// <summary>
		/// The width that the shift count is masked by: byte, short and char are promoted to int.
		/// </summary>
		private static int GetShiftedBitSize(ITypeSymbol type)
		{
			switch (type?.SpecialType)
			{
				case SpecialType.System_Byte:
				case SpecialType.System_SByte:
				case SpecialType.System_Int16:
				case SpecialType.System_UInt16:
				case SpecialType.System_Char:
				case SpecialType.System_Int32:
				case SpecialType.System_UInt32:
					return 32;
				case SpecialType.System_Int64:
				case SpecialType.System_UInt64:
					return 64;
				default:
					return 0;
			}
		}
	}
}
