using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BelraVex.ObmeRix.Analyzer;
using BelraVex.ObmeRix.Analyzer.Core.Annotations;
using Xunit;

namespace BelraVex.ObmeRix.Tests;

/// <summary>
/// The taint rules (TaintRuleBase): a value from an annotated source (Console.ReadLine) reaches an
/// annotated sink on line 5; the same code with a constant gives nothing.
/// </summary>
public class V4000to5629TaintRuleTests
{
    internal static string Source(string stubs, string sink, string input) =>
        stubs + "\nclass C {\n void F() {\n  var s = " + input + ";\n  " + sink + ";\n }\n}";

    private const string Web = "namespace System.Web { public class HttpResponse { public extern void Write(string t); public extern void Redirect(string u); } }";

    [Theory]
    // V5608: SQL injection through the command text of SqlCommand.
    [InlineData("V5608", "namespace System.Data.SqlClient { public class SqlCommand { public SqlCommand(string q) { _ = q; } } }", "new System.Data.SqlClient.SqlCommand(s)")]
    // V5609: path traversal through File.ReadAllText.
    [InlineData("V5609", "", "System.IO.File.ReadAllText(s)")]
    // V5610: XSS through HttpResponse.Write.
    [InlineData("V5610", Web, "new System.Web.HttpResponse().Write(s)")]
    // V5620: LDAP injection through the filter of DirectorySearcher.
    [InlineData("V5620", "namespace System.DirectoryServices { public class DirectorySearcher { public DirectorySearcher(string f) { _ = f; } } }", "new System.DirectoryServices.DirectorySearcher(s)")]
    // V5623: open redirect through HttpResponse.Redirect.
    [InlineData("V5623", Web, "new System.Web.HttpResponse().Redirect(s)")]
    // V5624: configuration attack through an argument annotated as its target.
    [InlineData("V5624", "class D { public static void TestSink(string v) { _ = v; } }", "D.TestSink(s)")]
    public void Tainted_value_reaching_the_sink_is_reported_and_a_constant_is_not(string code, string stubs, string sink)
    {
        Assert.Equal(new[] { 5 }, RuleRunner.Lines(code, Source(stubs, sink, "System.Console.ReadLine()")));
        Assert.Empty(RuleRunner.Lines(code, Source(stubs, sink, "\"a\"")));
    }

    [Fact]
    public void V5620_tainted_value_assigned_to_the_annotated_filter_property()
    {
        const string stubs = "namespace System.DirectoryServices { public class DirectorySearcher { public string Filter { get; set; } } }";
        const string sink = "new System.DirectoryServices.DirectorySearcher().Filter = s";
        Assert.Equal(new[] { 5 }, RuleRunner.Lines("V5620", Source(stubs, sink, "System.Console.ReadLine()")));
        Assert.Empty(RuleRunner.Lines("V5620", Source(stubs, sink, "\"a\"")));
    }

    [Fact]
    public void V5608_is_filed_in_the_OWASP_group_that_the_group_switch_and_filters_key_on()
    {
        const string stubs = "namespace System.Data.SqlClient { public class SqlCommand { public SqlCommand(string q) { _ = q; } } }";
        var warning = RuleRunner.Run(Source(stubs, "new System.Data.SqlClient.SqlCommand(s)", "System.Console.ReadLine()")).Single(e => e.ErrorCode == "V5608");
        Assert.Equal(EvbenorReportsLibrary.AnalyzerReport.Enums.AnalyzerType.OWASP, warning.AnalyzerType);
    }

    [Fact]
    public void V5609_value_passed_through_the_validation_method_is_not_reported()
    {
        const string sink = "System.IO.File.ReadAllText(s)";
        Assert.Empty(RuleRunner.Lines("V5609", Source("", sink, "System.IO.Path.GetFullPath(System.Console.ReadLine())")));
    }

    [Fact]
    public void V5609_tainted_argument_of_a_user_method_that_reaches_the_sink()
    {
        const string faulty = "class C {\n void Handle(string p) {\n  System.IO.File.ReadAllText(p);\n }\n void F() {\n  Handle(System.Console.ReadLine());\n }\n}";
        Assert.Equal(new[] { 6 }, RuleRunner.Lines("V5609", faulty));
        Assert.Empty(RuleRunner.Lines("V5609", faulty.Replace("System.Console.ReadLine()", "\"a\"")));
    }

    [Fact]
    public void V5611_tainted_stream_deserialized_by_BinaryFormatter()
    {
        string Stream(string stream) => "class C {\n object F() {\n  var s = " + stream + ";\n  return new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter().Deserialize(s);\n }\n}";
        Assert.Equal(new[] { 4 }, RuleRunner.Lines("V5611", Stream("new System.IO.FileStream(\"d.bin\", System.IO.FileMode.Open)")));
        Assert.Empty(RuleRunner.Lines("V5611", Stream("new System.IO.MemoryStream()")));
    }
}

/// <summary>
/// Security rules that rest on the model and the syntax alone, or on the origins the data flow
/// gives a value.
/// </summary>
public class V4000to5629SecurityRuleTests
{
    [Theory]
    // V5613: a weak hash created through the static Create.
    [InlineData("V5613", "class C {\n object F() {\n  return System.Security.Cryptography.MD5.Create();\n }\n}", "MD5", "SHA256", 3)]
    // V5613: a weak keyed hash created through its constructor.
    [InlineData("V5613", "class C {\n object F() {\n  return new System.Security.Cryptography.HMACSHA1();\n }\n}", "HMACSHA1", "HMACSHA256", 3)]
    // V5621: an exception written into an object returned to the client.
    [InlineData("V5621", "namespace Microsoft.AspNetCore.Mvc { public class ObjectResult { public ObjectResult(object v) { _ = v; } } }\nclass C {\n object F() {\n  try { return null; }\n  catch (System.Exception ex) { return new Microsoft.AspNetCore.Mvc.ObjectResult($\"Error: {ex}\"); }\n }\n}", "{ex}", "{1}", 5)]
    // V5612: a deprecated protocol (TLS 1.0) assigned to ServicePointManager.SecurityProtocol.
    [InlineData("V5612", "class C {\n void F() {\n  int p = 192;\n  System.Net.ServicePointManager.SecurityProtocol = (System.Net.SecurityProtocolType)p;\n }\n}", "192", "3072", 4)]
    public void Rule_reports_the_fault_at_its_line_and_not_without_it(string code, string faulty, string fault, string fix, int line)
    {
        Assert.Equal(new[] { line }, RuleRunner.Lines(code, faulty));
        Assert.Empty(RuleRunner.Lines(code, faulty.Replace(fault, fix)));
    }

    [Fact]
    public void V5629_hidden_characters_in_a_comment_and_a_literal_each_at_their_own_level()
    {
        // A zero-width space in a comment is level 3; it must not lower the RLO in the literal after it.
        const string faulty = "// a\u200Bb\nclass C {\n string F() => \"ab\u202Ec\";\n}";
        var errors = RuleRunner.Run(faulty).Where(e => e.ErrorCode == "V5629").OrderBy(e => e.LineNumber).Select(e => (e.LineNumber, e.Level));
        Assert.Equal(new[] { (1, 3u), (3, 1u) }, errors);
        Assert.Empty(RuleRunner.Lines("V5629", faulty.Replace("\u200B", "").Replace("\u202E", "")));
    }
}

/// <summary>
/// Taint rules whose sinks the built-in annotations don't name: a user annotation file marks the
/// argument of a method as the sink, read and added to the tables as the project parser does.
/// They add to the shared tables, so they run in the user-annotation collection, apart.
/// </summary>
[Collection("UserAnnotationTests")]
public class V4000to5629UserAnnotatedSinkTests
{
    [Theory]
    // V5618: server-side request forgery.
    [InlineData("V5618", "SsrfTarget")]
    // V5619: log injection.
    [InlineData("V5619", "LogInjectionTarget")]
    // V5622: XPath injection.
    [InlineData("V5622", "XpathInjectionTarget")]
    public void Tainted_value_reaching_a_user_annotated_sink(string code, string attribute)
    {
        var path = Path.Combine(Path.GetTempPath(), $"part10d_{Guid.NewGuid()}.json");
        File.WriteAllText(path, "{ \"version\": 1, \"language\": \"CS\", \"annotations\": [ { \"type\": \"Method\", \"namespace_name\": \"UserSinks\", " +
                                "\"type_name\": \"Sink\", \"method_name\": \"Use\", \"params\": [ { \"attributes\": [ \"" + attribute + "\" ] } ] } ] }");
        List<CSharpUserMethodAnnotation> methods;
        using (var logger = new ErrorLoggerToTempDirectory("RuleTests"))
            Assert.True(new UserAnnotationsParser(path, logger).TryGetAllUserAnnotations(out methods, out _, out _, null));
        File.Delete(path);

        const string stubs = "namespace UserSinks { public static class Sink { public static extern void Use(string v); } }";
        const string sink = "UserSinks.Sink.Use(s)";
        CSharpMethodAnnotationList.Methods.AddRange(methods);
        try
        {
            Assert.Equal(new[] { 5 }, RuleRunner.Lines(code, V4000to5629TaintRuleTests.Source(stubs, sink, "System.Console.ReadLine()")));
            Assert.Empty(RuleRunner.Lines(code, V4000to5629TaintRuleTests.Source(stubs, sink, "\"a\"")));
        }
        finally
        {
            methods.ForEach(m => CSharpMethodAnnotationList.Methods.Remove(m));
        }
    }
}
