using System;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;

namespace BelraVex.ObmeRix.Core.VirtualValues;

/// <summary>
/// Finds a path joined from two parts without a separator between them: "C:\dir" + "file.txt"
/// instead of "C:\dir\" + "file.txt" (by +, in an interpolated string, or by string.Format).
/// A join is flagged only when both parts are known strings, the first one holds a path
/// separator and ends without one, and the second one starts with neither a separator nor a dot.
/// </summary>
public static class IncorrectConcatenationUtils
{
    private static readonly Regex FormatPlaceholder = new(@"\{(\d+)(?:[,:][^}]*)?\}", RegexOptions.Compiled);

    public static bool IsIncorrectConcatenationOfConstant(ExpressionSyntax left, ExpressionSyntax right, SemanticModelAdapter model,
        VirtualValuesContainer container, out StringVirtualValue wrongPart)
    {
        return IsIncorrectJoin(GetConstant(model, left), GetConstant(model, right), out wrongPart);
    }

    public static bool IsIncorrectConcatenation(SemanticModelAdapter model, ExpressionSyntax left, ExpressionSyntax right,
        Func<ExpressionSyntax, StringVirtualValue> getValue, out StringVirtualValue wrongPart)
    {
        return IsIncorrectJoin(GetConstant(model, left) ?? GetSingleValue(getValue(left)),
            GetConstant(model, right) ?? GetSingleValue(getValue(right)), out wrongPart);
    }

    /// <summary>
    /// Two neighbouring parts of an interpolated string ($"{dir}{file}" or $"{dir}file") that
    /// join a path without a separator.
    /// </summary>
    public static bool IsIncorrectInterpolation(InterpolatedStringExpressionSyntax node, Func<ExpressionSyntax, StringVirtualValue> getValue)
    {
        var parts = node.Contents.Select(content => content switch
        {
            InterpolatedStringTextSyntax text => text.TextToken.ValueText,
            InterpolationSyntax interpolation => GetSingleValue(getValue(interpolation.Expression)),
            _ => null
        }).ToList();

        for (int i = 0; i + 1 < parts.Count; i++)
        {
            if (IsIncorrectJoin(parts[i], parts[i + 1], out _))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A call of string.Format whose format string puts two arguments next to each other
    /// ("{0}{1}") that join a path without a separator.
    /// </summary>
    public static bool IsIncorrectFormatting(InvocationExpressionSyntax node, SemanticModelAdapter model,
        Func<ExpressionSyntax, StringVirtualValue> getValue, out StringVirtualValue wrongPart)
    {
        wrongPart = null;
        if (model.GetSymbol(node) is not IMethodSymbol { Name: "Format", ContainingType.SpecialType: SpecialType.System_String }
            || node.ArgumentList.Arguments.Count < 3)
        {
            return false;
        }

        var arguments = node.ArgumentList.Arguments;
        var format = GetConstant(model, arguments[0].Expression);
        if (format is null)
        {
            return false;
        }

        var placeholders = FormatPlaceholder.Matches(format).Cast<Match>().ToList();
        for (int i = 0; i + 1 < placeholders.Count; i++)
        {
            if (placeholders[i].Index + placeholders[i].Length != placeholders[i + 1].Index)
            {
                continue;
            }

            var leftIndex = int.Parse(placeholders[i].Groups[1].Value) + 1;
            var rightIndex = int.Parse(placeholders[i + 1].Groups[1].Value) + 1;
            if (rightIndex >= arguments.Count || leftIndex >= arguments.Count)
            {
                continue;
            }

            var left = arguments[leftIndex].Expression;
            var right = arguments[rightIndex].Expression;
            if (IsIncorrectJoin(GetConstant(model, left) ?? GetSingleValue(getValue(left)),
                    GetConstant(model, right) ?? GetSingleValue(getValue(right)), out wrongPart))
            {
                return true;
            }
        }

        return false;
    }

    private static bool IsIncorrectJoin(string? left, string? right, out StringVirtualValue wrongPart)
    {
        wrongPart = null;
        if (string.IsNullOrEmpty(left) || string.IsNullOrEmpty(right))
        {
            return false;
        }

        var leftIsPath = left.IndexOfAny(new[] { '\\', '/' }) >= 0;
        var leftEndsWithSeparator = left.EndsWith("\\", StringComparison.Ordinal) || left.EndsWith("/", StringComparison.Ordinal);
        var rightStartsWithSeparator = right[0] is '\\' or '/' or '.';
        if (!leftIsPath || leftEndsWithSeparator || rightStartsWithSeparator || !char.IsLetterOrDigit(right[0]))
        {
            return false;
        }

        wrongPart = new StringVirtualValue();
        wrongPart.SetConstant(left);
        return true;
    }

    private static string? GetConstant(SemanticModelAdapter model, ExpressionSyntax expression)
    {
        var constant = model.GetConstantValue(expression);
        return constant.HasValue ? constant.Value as string : null;
    }

    private static string? GetSingleValue(StringVirtualValue? value)
        => value is { State: VirtualState.Set, Values.Count: 1 } ? value.Values.First() : null;
}
