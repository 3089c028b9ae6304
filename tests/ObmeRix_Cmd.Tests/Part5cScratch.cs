using System;
using BelraVex.ObmeRix.Analyzer;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using System.Linq;
using BelraVex.ObmeRix.Core.VirtualValues;
using Xunit;
using Xunit.Abstractions;

namespace BelraVex.ObmeRix.Tests;

public class Part5cScratch
{
    private readonly ITestOutputHelper _out;
    public Part5cScratch(ITestOutputHelper o) => _out = o;

    [Fact]
    public void Debug()
    {
        var src = Environment.GetEnvironmentVariable("P5C_SRC") ?? "";
        var path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "P5c.cs");
        var tree = Microsoft.CodeAnalysis.CSharp.CSharpSyntaxTree.ParseText(src, path: path);
        var refs = ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")).Split(System.IO.Path.PathSeparator).Select(p => (Microsoft.CodeAnalysis.MetadataReference)Microsoft.CodeAnalysis.MetadataReference.CreateFromFile(p));
        var compilation = Microsoft.CodeAnalysis.CSharp.CSharpCompilation.Create("P5c", new[] { tree }, refs, new Microsoft.CodeAnalysis.CSharp.CSharpCompilationOptions(Microsoft.CodeAnalysis.OutputKind.DynamicallyLinkedLibrary));
        var caches = new BelraVex.ObmeRix.Analyzer.Core.SemanticModelCachesContainer(compilation, Array.Empty<Microsoft.CodeAnalysis.Document>(), System.Threading.CancellationToken.None);
        var model = caches.GetModelForCurrentProject(path);
        var options = new AnalyzerOptions();
        var results = new BelraVex.ObmeRix.Analyzer.AnalysisResults(new SourceFileInfo("P5c", path, src.Split('\n'), null), options, System.Threading.CancellationToken.None);
        var rules = new RulesContainer(new[] { typeof(Part5cDebugRule) });
        using (var walker = new BelraVex.ObmeRix.Analyzer.Core.Walkers.CSharpRulesWalker(model, tree, options, rules.GetOriginalRulesContainer(new System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, bool>>()), results, System.Threading.CancellationToken.None))
            walker.WalkFullTree();
    }

    [Fact]
    public void Probe()
    {
        var m = typeof(Part5DataFlowTests).GetMethod("Seen", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
        foreach (var body in (Environment.GetEnvironmentVariable("P5C_BODY") ?? "").Split("@@"))
            System.IO.File.AppendAllText("/tmp/p5c_trace.txt", "PROBE " + body + " => " + m.Invoke(null, new object[] { body, Environment.GetEnvironmentVariable("P5C_MEMBERS") ?? "" }) + "\n");
    }

    [Fact]
    public void Scratch()
    {
        var src = Environment.GetEnvironmentVariable("P5C_SRC") ?? "";
        var codes = Environment.GetEnvironmentVariable("P5C_EX") ?? "NotSupportedException";
        EventHandler<System.Runtime.ExceptionServices.FirstChanceExceptionEventArgs> h = (s, e) =>
        {
            if (codes.Contains(e.Exception.GetType().Name)) System.IO.File.AppendAllText("/tmp/p5c_trace.txt", e.Exception + "\n" + Environment.StackTrace + "\n-----\n");
        };
        AppDomain.CurrentDomain.FirstChanceException += h;
        try
        {
            foreach (var e in Part10RuleRunner.Run(src))
                System.IO.File.AppendAllText("/tmp/p5c_trace.txt", $"ERR {e.ErrorCode} {e.LineNumber} {e.Message}\n");
        }
        finally { AppDomain.CurrentDomain.FirstChanceException -= h; }
    }
}

public class Part5cDebugRule : BelraVex.ObmeRix.Analyzer.Rules.Base.ISingleErrorCodeRule, BelraVex.ObmeRix.Analyzer.Rules.Base.IVisitInvocationExpressionRule
{
    public string ErrorCode => "P5CDBG";
    public uint Level => 3;
    public uint CWEId => 0;
    public EvbenorReportsLibrary.AnalyzerReport.Enums.AnalyzerType AnalyzerType => EvbenorReportsLibrary.AnalyzerReport.Enums.AnalyzerType.CSharp;

    public void VisitInvocationExpression(BelraVex.ObmeRix.Analyzer.Core.SemanticModelAdapter model, BelraVex.ObmeRix.Analyzer.Core.Walkers.VisitInfo visitInfo, Microsoft.CodeAnalysis.CSharp.Syntax.InvocationExpressionSyntax node, BelraVex.ObmeRix.Analyzer.AnalysisResults results)
    {
        var ann = model.GetMethodAnnotation(node, skipImportanceCheck: true);
        var log = $"INV {node} ann={ann != null} callerIsXml={ann?.CallerIsXMLParser}";
        if (node.Expression is Microsoft.CodeAnalysis.CSharp.Syntax.MemberAccessExpressionSyntax ma)
        {
            var v = BelraVex.ObmeRix.Core.VirtualValues.VirtualValuesUtils.GetReferenceVirtualValue(model, visitInfo.ParentContainer, ma.Expression, true);
            var fc = VirtualValuesFinder.Create(model, visitInfo.ParentContainer, ma.Expression).GetVirtualValuesContainer(ma.Expression);
            var v2 = VirtualValuesUtils.GetReferenceVirtualValue(model, fc, ma.Expression, false);
            var v3 = VirtualValuesUtils.GetReferenceVirtualValue(model, fc, ma.Expression, true, default, false);
            log += $" nofull=[{string.Join(",", v2.Annotations.Select(a => a.GetType().Name + (a is VariableAnnotation<UtilizationEventType> u ? u.Type.ToString() : a is VariableAnnotation<OriginType> o ? o.Type.ToString() : "")))} {v2.State} {v2.IsNull}] nodescend=[{string.Join(",", v3.GetXmlReaderStateAnnotations().Select(a => a.Setting))}]";
            log += $" vars=[{string.Join(";", fc.AllVariables.Select(x => x.GetType().Name + ":" + x.GetNode() + "/" + x.GetValue().Annotations.Count()))}]";
            log += $" caller states=[{string.Join(",", System.Linq.Enumerable.Select(v.GetXmlReaderStateAnnotations(), a => a.Setting + ":" + a.IsVulnerableState))}]";
        }
        foreach (var a in node.ArgumentList.Arguments)
        {
            var v = BelraVex.ObmeRix.Core.VirtualValues.VirtualValuesUtils.GetReferenceVirtualValue(model, visitInfo.ParentContainer, a.Expression, true);
            log += $" arg {a} annotations=[{string.Join(",", System.Linq.Enumerable.Select(v.Annotations, x => x.GetType().Name))}]";
        }
        System.IO.File.AppendAllText("/tmp/p5c_trace.txt", log + "\n");
    }
}
