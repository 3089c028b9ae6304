using System;
using System.Collections.Generic;
using System.IO;
using BelraVex.ObmeRix.Analyzer;
using BelraVex.ObmeRix.Analyzer.Core.Annotations;
using Xunit;

namespace BelraVex.ObmeRix.Tests;

/// <summary>
/// Faults of the data-flow engine seen through the rules that read its values, run as the
/// analysis unit runs them; each source has the fault, and the same source without it gives nothing.
/// </summary>
public class EngineFaultTests
{
    [Theory]
    // The taint of a concatenation's operand reaches the sink (V5609, V5608).
    [InlineData("V5609", "", "System.IO.File.ReadAllText(\"/d/\" + s)")]
    [InlineData("V5608", "namespace System.Data.SqlClient { public class SqlCommand { public SqlCommand(string q) { _ = q; } } }", "new System.Data.SqlClient.SqlCommand(\"select \" + s)")]
    public void Taint_passes_through_string_concatenation(string code, string stubs, string sink)
    {
        Assert.Equal(new[] { 5 }, RuleRunner.Lines(code, V4000to5629TaintRuleTests.Source(stubs, sink, "System.Console.ReadLine()")));
        Assert.Empty(RuleRunner.Lines(code, V4000to5629TaintRuleTests.Source(stubs, sink, "\"a\"")));
    }

    [Theory]
    // The parser's settings, made at its creation, are on the value read at the parsing call.
    [InlineData("V5614", "class C {\n void F() {\n  var s = System.Console.ReadLine();\n  new System.Xml.XmlDocument { XmlResolver = new System.Xml.XmlUrlResolver() }.LoadXml(s);\n }\n}", "new System.Xml.XmlUrlResolver()", "null", 4)]
    // Reading the parser held in a variable at the call does not undo its settings.
    [InlineData("V5614", "class C {\n void F() {\n  var s = System.Console.ReadLine();\n  var d = new System.Xml.XmlDocument { XmlResolver = new System.Xml.XmlUrlResolver() };\n  d.LoadXml(s);\n }\n}", "new System.Xml.XmlUrlResolver()", "null", 5)]
    // An enum constant gives the protocol its value.
    [InlineData("V5612", "class C {\n void F() {\n  System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls;\n }\n}", "Tls;", "Tls12;", 3)]
    // The message of a caught exception is sensitive data.
    [InlineData("V5621", "namespace Microsoft.AspNetCore.Mvc { public class ObjectResult { public ObjectResult(object v) { _ = v; } } }\nclass C {\n object F() {\n  try { return null; }\n  catch (System.Exception ex) { return new Microsoft.AspNetCore.Mvc.ObjectResult($\"Error: {ex.Message}\"); }\n }\n}", "{ex.Message}", "{1}", 5)]
    public void Rule_reports_the_fault_at_its_line_and_not_without_it(string code, string faulty, string fault, string fix, int line)
    {
        Assert.Equal(new[] { line }, RuleRunner.Lines(code, faulty));
        Assert.Empty(RuleRunner.Lines(code, faulty.Replace(fault, fix)));
    }

    [Fact]
    public void Else_if_on_a_value_compared_again_ends_without_failure()
    {
        // Lines asserts that no rule ends in an analyser failure.
        const string source = "class C {\n int F(System.Random r) {\n  if (r.Next() == 1) return 1;\n  else if (r.Next() == 1) return 3;\n  return 0;\n }\n}";
        Assert.Empty(RuleRunner.Lines("V3022", source));
    }
}

/// <summary>
/// V5626: the input of a regular expression built from a pattern with a nested repetition is the
/// target of ReDoS; the Regex methods' input is annotated as such in the built-in table.
/// </summary>
public class EngineFaultRegexTests
{
    [Theory]
    [InlineData("var r = new System.Text.RegularExpressions.Regex(\"^(a+)+$\");\n  r.IsMatch(s);")]
    [InlineData("System.Text.RegularExpressions.Regex.IsMatch(s, \"^(a+)+$\");")]
    public void Vulnerable_regex_run_on_user_input_is_reported_at_the_call(string call)
    {
        var faulty = "class C {\n void F() {\n  var s = System.Console.ReadLine();\n  " + call + "\n }\n}";
        var line = call.Contains('\n') ? 5 : 4;
        Assert.Equal(new[] { line }, RuleRunner.Lines("V5626", faulty));
        Assert.Empty(RuleRunner.Lines("V5626", faulty.Replace("^(a+)+$", "^a+$")));
    }
}
