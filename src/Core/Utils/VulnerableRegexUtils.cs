using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Core.VirtualValues;

namespace BelraVex.ObmeRix.Core.Utils;

/// <summary>
/// Regular expressions open to catastrophic backtracking (ReDoS): a pattern where a group that
/// holds an unbounded quantifier is itself repeated without bound, such as <c>(a+)+</c>, run
/// with no match timeout.
/// </summary>
public static class VulnerableRegexUtils
{
    private const string RegexNamespace = "System.Text.RegularExpressions";
    private const string RegexClass = "Regex";

    /// <summary>
    /// A call of a static method of Regex (Regex.IsMatch(input, pattern) ...).
    /// </summary>
    public static bool IsStaticInvocation(InvocationExpressionSyntax invocation, SemanticModelAdapter model) =>
        GetRegexMethod(invocation, model) is { IsStatic: true };

    /// <summary>
    /// A static Regex call with no match timeout whose pattern may be vulnerable; the patterns
    /// that are go to <paramref name="unsafeRegexes"/>.
    /// </summary>
    public static bool IsUnsafeStaticInvocation(InvocationExpressionSyntax invocation, SemanticModelAdapter model,
        VirtualValuesContainer container, CancellationToken cancellationToken, out List<string>? unsafeRegexes)
    {
        unsafeRegexes = null;
        if (GetRegexMethod(invocation, model) is not { IsStatic: true } method
            || GetArgument(invocation, method, "matchTimeout") != null
            || GetArgument(invocation, method, "pattern") is not { } pattern)
        {
            return false;
        }

        var constant = model.GetConstantValue(pattern.Expression, cancellationToken);
        IEnumerable<string> patterns = constant is { HasValue: true, Value: string text }
            ? [text]
            : VirtualValuesUtils.GetStringVirtualValue(model, container, pattern.Expression, cancellationToken: cancellationToken).Values;

        unsafeRegexes = patterns.Where(IsVulnerablePattern).Distinct().ToList();
        return unsafeRegexes.Count > 0;
    }

    /// <summary>
    /// A call on a Regex instance whose value was created from a vulnerable pattern with no match
    /// timeout (the evaluator marks such values with <see cref="OriginType.VulnerableRegexPattern"/>).
    /// </summary>
    public static bool IsUnsafeNotStaticInvocation(InvocationExpressionSyntax invocation, SemanticModelAdapter model,
        VirtualValuesContainer container, CancellationToken cancellationToken, out List<string>? unsafeRegexes)
    {
        unsafeRegexes = null;
        if (GetRegexMethod(invocation, model) is not { IsStatic: false }
            || invocation.Expression is not MemberAccessExpressionSyntax memberAccess)
        {
            return false;
        }

        var regexValue = VirtualValuesUtils.GetReferenceVirtualValue(model, container, memberAccess.Expression, cancellationToken: cancellationToken);
        unsafeRegexes = regexValue?.FindAnnotations(OriginType.VulnerableRegexPattern)
            .Select(a => a.ValueAtSite)
            .OfType<StringVirtualValue>()
            .SelectMany(v => v.Values)
            .Distinct()
            .ToList();
        return unsafeRegexes is { Count: > 0 };
    }

    public static string UnsafeRegexesToString(IEnumerable<string> unsafeRegexes) =>
        string.Join(", ", unsafeRegexes.Select(r => $"\"{r}\""));

    /// <summary>
    /// The known string values that are vulnerable patterns.
    /// </summary>
    public static bool IsPotentiallyVulnerablePattern(this StringVirtualValue value, out List<string>? vulnerabilities)
    {
        vulnerabilities = value.Values.Where(IsVulnerablePattern).Distinct().ToList();
        return vulnerabilities.Count > 0;
    }

    /// <summary>
    /// The pattern argument has a known value in the code (a constant, or the default value of
    /// the optional parameter it names) and that value is a vulnerable pattern.
    /// </summary>
    public static bool IsDefaultValueVulnerable(this ExpressionSyntax expression, SemanticModelAdapter model, out List<string>? vulnerabilities)
    {
        vulnerabilities = null;
        var constant = model.GetConstantValue(expression);
        var text = constant.HasValue
            ? constant.Value as string
            : model.GetSymbol(expression) is IParameterSymbol { HasExplicitDefaultValue: true } parameter ? parameter.ExplicitDefaultValue as string : null;

        if (text == null || !IsVulnerablePattern(text))
            return false;

        vulnerabilities = [text];
        return true;
    }

    /// <summary>
    /// True when a group holding an unbounded quantifier (*, + or {n,}) is repeated by an
    /// unbounded quantifier.
    /// </summary>
    public static bool IsVulnerablePattern(string pattern)
    {
        // For each open group: whether an unbounded quantifier stands inside it.
        var groups = new Stack<bool>();
        var lastGroupHadQuantifier = false;
        for (int i = 0; i < pattern.Length; i++)
        {
            var c = pattern[i];
            var closedGroupJustBefore = lastGroupHadQuantifier;
            lastGroupHadQuantifier = false;
            switch (c)
            {
                case '\\':
                    i++;
                    break;
                case '[':
                    // A character class is one atom; skip to its end.
                    for (i++; i < pattern.Length && pattern[i] != ']'; i++)
                    {
                        if (pattern[i] == '\\')
                            i++;
                    }
                    break;
                case '(':
                    groups.Push(false);
                    break;
                case ')':
                    if (groups.Count > 0)
                    {
                        var inner = groups.Pop();
                        lastGroupHadQuantifier = inner;
                        if (inner && groups.Count > 0)
                        {
                            groups.Pop();
                            groups.Push(true);
                        }
                    }
                    break;
                default:
                    if (IsUnboundedQuantifierAt(pattern, i, out var end))
                    {
                        if (closedGroupJustBefore)
                            return true;
                        if (groups.Count > 0)
                        {
                            groups.Pop();
                            groups.Push(true);
                        }
                        i = end;
                    }
                    break;
            }
        }
        return false;
    }

    private static bool IsUnboundedQuantifierAt(string pattern, int i, out int end)
    {
        end = i;
        if (pattern[i] is '*' or '+')
            return true;
        if (pattern[i] != '{')
            return false;

        var close = pattern.IndexOf('}', i);
        if (close < 0)
            return false;
        var body = pattern.Substring(i + 1, close - i - 1);
        end = close;
        return body.EndsWith(',') && body.TrimEnd(',').All(char.IsDigit) && body.Length > 1;
    }

    private static IMethodSymbol? GetRegexMethod(InvocationExpressionSyntax invocation, SemanticModelAdapter model) =>
        model.GetSymbol(invocation) is IMethodSymbol { ContainingType: { Name: RegexClass } type } method
        && type.ContainingNamespace?.ToDisplayString() == RegexNamespace
            ? method
            : null;

    private static ArgumentSyntax? GetArgument(InvocationExpressionSyntax invocation, IMethodSymbol method, string parameterName)
    {
        var arguments = invocation.ArgumentList.Arguments;
        for (int i = 0; i < arguments.Count; i++)
        {
            var name = arguments[i].NameColon?.Name.Identifier.ValueText
                       ?? (i < method.Parameters.Length ? method.Parameters[i].Name : null);
            if (name == parameterName)
                return arguments[i];
        }
        return null;
    }
}
