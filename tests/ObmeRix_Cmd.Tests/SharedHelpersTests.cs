/*
 * Tests for shared helpers: parsing and comparing target framework versions, the bounds, equality
 * and text of integer ranges, content equality and add-or-update on dictionaries, and searches
 * through inner exceptions. Each test builds its values directly and checks the helper's result,
 * with no state shared between tests.
 */
using System;
using System.Collections.Generic;
using BelraVex.ObmeRix.Analyzer;
using BelraVex.ObmeRix.Core.VirtualValues;
using Xunit;

namespace BelraVex.ObmeRix.Tests;

public class TargetFrameworkVersionTests
{
    [Theory]
    [InlineData((int)TargetFrameworkType.NETFramework, "472", "4.7.2")]
    [InlineData((int)TargetFrameworkType.NETFramework, "45", "4.5")]
    [InlineData((int)TargetFrameworkType.NET, "8", "8.0")]
    [InlineData((int)TargetFrameworkType.NETCore, "3.1", "3.1")]
    [InlineData((int)TargetFrameworkType.Unknown, "8.0", "0.0")]
    [InlineData((int)TargetFrameworkType.NET, "not-a-version", "0.0")]
    public void Parse_reads_the_moniker_digits_of_each_framework_kind(int type, string text, string expected)
    {
        // The moniker "472" yields "4.7.2" and "8" yields "8.0". An Unknown kind, or text that
        // does not parse, yields "0.0".
        Assert.Equal(expected, TargetFrameworkVersion.Parse((TargetFrameworkType)type, text).GetFullVersionString());
    }

    [Fact]
    public void Comparison_orders_versions_and_puts_null_first()
    {
        var net48 = TargetFrameworkVersion.Parse(TargetFrameworkType.NETFramework, "48");
        var net8 = TargetFrameworkVersion.Parse(TargetFrameworkType.NET, "8");
        TargetFrameworkVersion none = null;

        Assert.True(net48 < net8);
        Assert.True(net8 >= net48);
        // A null version sorts below any parsed one. Two nulls are not less than each other but
        // are less-or-equal, so they compare as equal.
        Assert.True(none < net48);
        Assert.False(none < none);
        Assert.True(none <= none);
        // "8" and "8.0" for the same kind parse to equal versions.
        Assert.True(net8 == TargetFrameworkVersion.Parse(TargetFrameworkType.NET, "8.0"));
        Assert.True(net8 != none);
    }
}

public class IntegerRangeTests
{
    [Fact]
    public void Bounds_are_inclusive_and_precision_does_not_change_equality()
    {
        var range = new IntegerRange(1, 5);

        Assert.True(range.Contains(1));
        Assert.True(range.Contains(5));
        Assert.False(range.Contains(6));
        // Passing both extra flags as true gives a range equal to the two-argument one.
        Assert.Equal(new IntegerRange(1, 5, true, true), range);
        // A range equals a BigInteger only when it holds a single value, as 7..7 does.
        Assert.False(range.Equals(new System.Numerics.BigInteger(1)));
        Assert.True(new IntegerRange(7, 7).Equals(new System.Numerics.BigInteger(7)));
        Assert.Equal("1..5", range.ToString());
    }
}

public class DictionaryExtensionsTests
{
    [Fact]
    public void EqualsByContent_compares_keys_and_values_with_the_given_comparer()
    {
        var a = new Dictionary<string, string> { ["x"] = "A" };
        var b = new Dictionary<string, string> { ["x"] = "a" };

        // With a null comparer, "A" and "a" differ, so the default comparison is case-sensitive.
        Assert.False(a.EqualsByContent(b, null));
        Assert.True(a.EqualsByContent(b, StringComparer.OrdinalIgnoreCase));
        // A null dictionary gives false rather than an exception.
        Assert.False(a.EqualsByContent(null, null));
        Assert.False(a.EqualsByContent(new Dictionary<string, string> { ["y"] = "A" }, null));
    }

    [Fact]
    public void AddOrUpdate_hands_an_existing_value_to_the_updater_and_GetOrAdd_builds_only_once()
    {
        var lists = new Dictionary<string, List<int>>();
        // The first call stores the list. The second hands the stored list and the new one to the
        // updater, giving [1, 2].
        lists.AddOrUpdate("k", new List<int> { 1 }, (stored, added) => stored.AddRange(added));
        lists.AddOrUpdate("k", new List<int> { 2 }, (stored, added) => stored.AddRange(added));
        Assert.Equal(new[] { 1, 2 }, lists["k"]);

        int calls = 0;
        var counts = new Dictionary<string, int>();
        counts.GetOrAdd("a", _ => ++calls);
        // The factory ran only on the first add; the second call returns the stored 1 without
        // calling it.
        Assert.Equal(1, counts.GetOrAdd("a", _ => ++calls));
        Assert.Equal(1, calls);
    }
}

public class ExceptionExtensionsTests
{
    [Fact]
    public void Inner_exception_search_skips_the_outer_one_and_reaches_nested_ones()
    {
        var nested = new Exception("outer", new Exception("middle", new TimeoutException()));

        Assert.True(nested.AnyOfInnerExceptions<TimeoutException>());
        // The outer exception itself is never counted, only its inner chain.
        Assert.False(new TimeoutException().AnyOfInnerExceptions<TimeoutException>());
        Assert.False(((Exception)null).AnyOfInnerExceptions<TimeoutException>());

        var aggregate = new AggregateException(new ArgumentException("a"), new TimeoutException("t"));
        // The search covers the inner exceptions of an aggregate and returns the first match, or
        // null when none matches.
        Assert.Equal("t", aggregate.FirstInnerException<TimeoutException>(_ => true).Message);
        Assert.Null(aggregate.FirstInnerException<FormatException>(_ => true));
    }
}
