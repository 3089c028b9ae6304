/*
 * Exercises the analyser's annotation layer through its public calls. It covers how value
 * annotations merge and compare, how method, constructor and property annotations are looked up
 * against a Roslyn compilation built in memory, what type facts a reference value keeps, what a
 * declaration records about the fields it changes, and how user annotation JSON files are parsed.
 * AnnotationLookupTests.Compile and Node are shared helpers that the other classes also call.
 * UserAnnotationTests adds parsed entries to the static CSharpMethodAnnotationList.Methods and
 * CSharpPropertyAnnotationList.Properties lists. It removes the same objects in finally blocks, so
 * each test leaves those shared tables as it found them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BelraVex.ObmeRix.Analyzer;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Annotations;
using BelraVex.ObmeRix.Core.Utils;
using BelraVex.ObmeRix.Core.VirtualValues;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Xunit;

namespace BelraVex.ObmeRix.Tests;

/// <summary>
/// How the data-flow engine treats the annotations of a value when values merge: the kinds'
/// attributes and the equality of annotations.
/// </summary>
public class AnnotationMergeTests
{
    /// <summary>
    /// Pins three different merge modes to three annotation kinds, and checks that membership in
    /// SecurityUtilizationAnnotations follows the kind and not the annotation object.
    /// </summary>
    [Fact]
    public void Merge_modes_and_taint_use_come_from_the_attributes_of_the_kinds()
    {
        // A utilization kind marked as a taint use, and one without a mark.
        Assert.Contains(UtilizationEventType.UsedAsSqlQuery, AnnotationUtils.SecurityUtilizationAnnotations);
        // RegexPattern is a utilization kind too, so being a utilization kind alone does not put
        // it in the security set.
        Assert.DoesNotContain(UtilizationEventType.RegexPattern, AnnotationUtils.SecurityUtilizationAnnotations);

        // One bare identifier node serves as both syntax arguments of every annotation here, so
        // only the kind differs between the three merge-mode checks.
        var site = SyntaxFactory.IdentifierName("x");
        // Utilization events without a merge mode survive every merge; a plain origin mark is
        // dropped; an explicit mode is kept as written.
        Assert.Equal(AnnotationMergeMode.AlwaysUnion, AnnotationUtils.GetAnnotationMergeMode(
            new VariableAnnotation<UtilizationEventType>(UtilizationEventType.Dereference, site, site)));
        // A TaintAnnotation is built with the site alone; its mode is expected to be the plain
        // Default value, with no flag set.
        Assert.Equal(AnnotationMergeMode.Default, AnnotationUtils.GetAnnotationMergeMode(new TaintAnnotation(site)));
        // The expected mode is a flags value with two bits set, compared as a whole; having
        // AlwaysUnion alone would fail this assertion.
        Assert.Equal(AnnotationMergeMode.AlwaysUnion | AnnotationMergeMode.MergeWithUnknown, AnnotationUtils.GetAnnotationMergeMode(
            new VariableAnnotation<OriginType>(OriginType.BoolToVariableRelation, site, site)));
    }

    /// <summary>
    /// Checks the equality contract that HashSet-based merging depends on: equal kind and site mean
    /// equal annotations, while copies and later mutation keep the hash stable.
    /// </summary>
    [Fact]
    public void Annotations_compare_by_kind_and_site_so_copies_are_one_annotation()
    {
        // Two distinct nodes with different text, so equality has to depend on the site and cannot
        // depend on the kind alone.
        var site = SyntaxFactory.IdentifierName("x");
        var otherSite = SyntaxFactory.IdentifierName("y");
        // The same node is given for both syntax arguments; the Copy calls below must produce
        // objects equal to this one.
        var asCast = new VariableAnnotation<OriginType>(OriginType.AsCast, site, site);

        // A HashSet keeps one element only when Copy returns an object that is Equals to the
        // original and has the same hash code.
        Assert.Single(new HashSet<IVariableAnnotation> { asCast, asCast.Copy() });
        // AreAnnotationsEqual is called on a set with a one-element collection expression; it
        // passes only when matching is by value, because the copy is a different reference.
        Assert.True(new HashSet<IVariableAnnotation> { asCast }.AreAnnotationsEqual([asCast.Copy()]));
        // Same kind, different node: the sets must not be equal, which shows the site takes part
        // in the comparison.
        Assert.False(new HashSet<IVariableAnnotation> { asCast }.AreAnnotationsEqual(
            [new VariableAnnotation<OriginType>(OriginType.AsCast, otherSite, otherSite)]));

        // A taint differs by its sanitization, an argument event by its position.
        Assert.NotEqual(new TaintAnnotation(site), new TaintAnnotation(site, SanitizationType.SQLI));
        Assert.Equal(new TaintAnnotation(site, SanitizationType.SQLI), new TaintAnnotation(site, SanitizationType.SQLI).Copy());
        // The last constructor argument is the position: 0 against 1 with everything else the same
        // must be unequal; the generic argument makes Assert compare through the interface.
        Assert.NotEqual<IVariableAnnotation>(new AnnotatedArgumentAnnotation(site, UtilizationEventType.FormatPattern, site, null, 0),
            new AnnotatedArgumentAnnotation(site, UtilizationEventType.FormatPattern, site, null, 1));

        // A sanitized taint changes in place and is still found in its set.
        var taint = new TaintAnnotation(site);
        // The taint goes into the set before it is sanitized, so the set holds it under the hash
        // it had then.
        var set = new HashSet<IVariableAnnotation> { taint };
        // Sanitize changes this object in place; no new annotation is returned.
        taint.Sanitize(SanitizationType.SQLI);
        // Sanitizing for SQLI marks only that kind; XSS stays unsanitized.
        Assert.True(taint.IsSanitized(SanitizationType.SQLI) && !taint.IsSanitized(SanitizationType.XSS));
        // Remove finds the element only if its hash code did not change with the sanitization;
        // otherwise it would look in a different bucket and return false.
        Assert.True(set.Remove(taint));
    }
}

/// <summary>
/// What the analyser knows of library methods, constructors and properties, and the user's
/// annotation files.
/// </summary>
public class AnnotationLookupTests
{
    /// <summary>
    /// Builds a one-tree compilation against every assembly the test process was started with, so
    /// File, Regex, Enumerable and Console bind as they would in a real project. The assembly name
    /// is what project-scoped user annotations are matched against later. The adapter gets null as
    /// its second argument and a token that never cancels.
    /// </summary>
    internal static SemanticModelAdapter Compile(string source, string assemblyName = "UserCode")
    {
        // The runtime hands the trusted assemblies over as one string joined with the platform's
        // path separator; splitting it gives one metadata reference per assembly file.
        var references = ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES"))
            .Split(Path.PathSeparator)
            .Select(path => MetadataReference.CreateFromFile(path));
        var tree = CSharpSyntaxTree.ParseText(source);
        var compilation = CSharpCompilation.Create(assemblyName, [tree], references,
            new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));
        // The model is taken for this one tree, so every node passed to the adapter must come from
        // model.SyntaxTree.
        return new SemanticModelAdapter(compilation.GetSemanticModel(tree), null, CancellationToken.None);
    }

    /// <summary>
    /// Returns the first node of type T in document order that passes the predicate, or simply the
    /// first node of that type when no predicate is given; First throws when nothing matches.
    /// </summary>
    internal static T Node<T>(SemanticModelAdapter model, Func<T, bool> predicate = null) where T : SyntaxNode =>
        model.SyntaxTree.GetRoot().DescendantNodes().OfType<T>().First(node => predicate?.Invoke(node) ?? true);

    [Fact]
    public void Method_lookup_matches_the_overload_and_reads_argument_flags()
    {
        var model = Compile("""
            class C
            {
                void M(string s)
                {
                    System.IO.File.ReadAllText(s);
                    System.IO.File.ReadAllText(s, System.Text.Encoding.UTF8);
                    s.Trim();
                    System.Console.WriteLine(s);
                }
            }
            """);
        // DescendantNodes yields invocations in source order, so calls[0] to calls[3] are the four
        // statements in the order written.
        var calls = model.SyntaxTree.GetRoot().DescendantNodes().OfType<InvocationExpressionSyntax>().ToList();

        // The single-argument ReadAllText(string) overload.
        var readAll = model.GetMethodAnnotation(calls[0]);
        // One argument entry carries three flags at once: non-null, a file path, and a
        // path-traversal target.
        Assert.True(readAll.Arguments[0].NotNull && readAll.Arguments[0].FilePath && readAll.Arguments[0].PathTraversalTarget);
        // The overload with the encoding has its own entry.
        Assert.NotNull(model.GetMethodAnnotation(calls[1]));
        // CheckMethodAnnotation runs the predicate on the looked-up annotation; Trim is expected
        // to be a call whose result must be used.
        Assert.True(model.CheckMethodAnnotation(calls[2], annotation => annotation.IsGetValueBeSureToUse));
        // Only the format overload of WriteLine is annotated.
        Assert.Null(model.GetMethodAnnotation(calls[3]));
    }

    [Fact]
    public void Constructor_lookup_matches_by_symbol_and_without_one_by_the_argument_count()
    {
        var model = Compile("""
            using System.Text.RegularExpressions;
            class C
            {
                void M(string p)
                {
                    new Regex(p);
                    new Regex(p, RegexOptions.None);
                    new Regex(p, Missing);
                    new System.Text.StringBuilder();
                }
            }
            """);
        // Creations come in source order: Regex(p), Regex(p, options), Regex(p, Missing),
        // StringBuilder().
        var creations = model.SyntaxTree.GetRoot().DescendantNodes().OfType<ObjectCreationExpressionSyntax>().ToList();

        // The one-string Regex constructor binds, and its argument 0 is marked as a regex pattern.
        Assert.True(model.GetObjectCreationAnnotation(creations[0]).Arguments[0].Regex);
        // The options overload matches an entry with two arguments, not the one-argument entry
        // used above.
        Assert.Equal(2, model.GetObjectCreationAnnotation(creations[1]).Arguments.Count);
        // The constructor does not bind: the entry with as many arguments is taken.
        Assert.Null(model.GetSymbol(creations[2]));
        // Missing names nothing, so the call cannot bind; the lookup falls back to an entry with
        // two arguments, and its first argument still carries the Regex flag.
        Assert.True(model.GetObjectCreationAnnotation(creations[2]).Arguments[0].Regex);
        // The parameterless StringBuilder constructor has no entry, so the lookup returns null
        // instead of an empty annotation.
        Assert.Null(model.GetObjectCreationAnnotation(creations[3]));
    }

    [Fact]
    public void An_extension_call_is_matched_with_its_receiver_as_argument_0()
    {
        var model = Compile("""
            using System.Linq;
            class C { object M(int[] items) => items.ToList(); }
            """);

        // The only invocation is items.ToList(), which has no arguments in the source, so
        // Arguments[0] can only stand for the receiver items.
        var annotation = model.GetMethodAnnotation(Node<InvocationExpressionSyntax>(model));

        Assert.True(annotation.IsReturnsNewValue);
        Assert.True(annotation.Arguments[0].NotNull);
    }

    [Fact]
    public void A_params_argument_annotation_covers_every_later_argument()
    {
        var model = Compile("""
            class C { string M(object a) => string.Format("{0}{1}{2}{3}", a, a, a, a); }
            """);
        // string.Format receives five arguments here: the format string and four objects.
        var annotation = model.GetMethodAnnotation(Node<InvocationExpressionSyntax>(model));

        Assert.True(annotation.IsFormat);
        // GetArgumentAnnotation is static and works on the list alone; position 0 is the format
        // string.
        Assert.True(SemanticModelAdapter.GetArgumentAnnotation(annotation.Arguments, 0).Format);
        // Position 4 is the fourth object, past the format parameter, yet it still resolves to the
        // entry marked Params: the params entry stands for every later position.
        Assert.True(SemanticModelAdapter.GetArgumentAnnotation(annotation.Arguments, 4).Params);
        // An empty list gives null rather than throwing on the out-of-range position.
        Assert.Null(SemanticModelAdapter.GetArgumentAnnotation([], 0));
    }
}

/// <summary>
/// What a value's type annotation knows after type tests, and what a declaration does with the
/// variables it reaches.
/// </summary>
public class TypeAndDeclarationTests
{
    [Fact]
    public void Type_facts_combine_within_a_path_and_weaken_across_paths()
    {
        // Compiles two is-tests only to get type syntax nodes that resolve to string and Stream
        // symbols; the statements themselves are not analysed.
        var model = AnnotationLookupTests.Compile("""
            class C { void M(object o) { var a = o is string; var b = o is System.IO.Stream; } }
            """);
        var stringType = AnnotationLookupTests.Node<PredefinedTypeSyntax>(model, t => t.Keyword.Text == "string");
        // DescendantNodes walks in pre-order, so the first qualified name is the whole
        // System.IO.Stream and not its inner System.IO.
        var streamType = AnnotationLookupTests.Node<QualifiedNameSyntax>(model);
        var stringSymbol = model.GetTypeSymbol(stringType);
        // object is taken straight from the compilation, because it has no syntax node in the
        // source.
        var objectSymbol = model.Compilation.GetSpecialType(SpecialType.System_Object);

        // A fresh reference value starts with no type facts at all.
        var isString = new ReferenceVirtualValue();
        // AppendTypeAnd adds a fact to the current path; And means it combines with facts already
        // on the same value.
        isString.AppendTypeAnd(model, stringType, ObjectTypeInfo.IsType);
        Assert.Equal(ObjectTypeInfo.IsType, isString.GetTypeInfo(stringSymbol));
        // A string is an object too.
        Assert.Equal(ObjectTypeInfo.IsType, isString.GetTypeInfo(objectSymbol));

        // On one path it is a string, on the other nothing is known: after the merge it may be.
        var merged = isString.MergeAnnotationsOr(new ReferenceVirtualValue()).OfType<TypeAnnotation>().Single();
        // The merge of IsType with nothing known yields a single TypeAnnotation that says
        // Possible, not IsType: a fact holding on one path only is weakened.
        Assert.Equal(ObjectTypeInfo.Possible, merged.GetInfoAboutType(stringSymbol));

        // Both facts on one path contradict each other.
        isString.AppendTypeAnd(model, stringType, ObjectTypeInfo.NotType);
        // Adding NotType for the same type to a value that already IsType leaves no possible type,
        // shown as Empty.
        Assert.Equal(ObjectTypeInfo.Empty, isString.GetTypeInfo(stringSymbol));
        // A type the facts never mentioned stays Unknown, even after the contradiction has emptied
        // the string fact.
        Assert.Equal(ObjectTypeInfo.Unknown, isString.GetTypeInfo(model.GetTypeSymbol(streamType)));
    }

    [Fact]
    public void A_declaration_records_the_changes_it_makes_and_the_calls_it_merges()
    {
        // Get changes _count directly, changes _items through a library call, and changes _seed
        // through Swap(ref p). It also calls Random and returns Helper, whose result reads _seed.
        var model = AnnotationLookupTests.Compile("""
            using System.Collections.Generic;
            class C
            {
                int _count; List<int> _items = new(); int _seed;
                int Helper(int k) => _seed + k;
                int Get(int p)
                {
                    _count++;
                    _items.Add(p);
                    Swap(ref p);
                    var r = new System.Random().Next();
                    return Helper(p);
                }
                void Swap(ref int v) { _seed = v; }
            }
            """);
        // Helper is expression-bodied, so the only return statement is the one in Get, and the
        // containing declaration found from it is Get.
        var inside = AnnotationLookupTests.Node<ReturnStatementSyntax>(model);
        // Looks up a member of C by name; Single throws unless exactly one member has that name.
        ISymbol Symbol(string name) => model.Compilation.GetTypeByMetadataName("C").GetMembers(name).Single();

        // Collects, for the whole of Get, which symbols it changes and where, which symbols its
        // result depends on, and flags such as random use.
        var info = inside.GetInfoOfContainingDeclaration(model);

        // _count++ changes the field in one place, and Item3 of that change record is expected to
        // be ObviousChange.
        Assert.Equal(ValueChangeFlags.ObviousChange, info.ChangePositionsOfDependencies[Symbol("_count")].Single().Item3);
        // _items.Add(p) changes the list only through a framework method, which is recorded as
        // CallingLibraryAPI instead.
        Assert.Equal(ValueChangeFlags.CallingLibraryAPI, info.ChangePositionsOfDependencies[Symbol("_items")].Single().Item3);
        // A field the called method changes is changed at the call.
        Assert.Contains(info.ChangePositionsOfDependencies[Symbol("_seed")],
            change => change.Item1.GetSyntax().FirstAncestorOrSelf<InvocationExpressionSyntax>()?.ToString() == "Swap(ref p)");
        // The result depends on what the called method's result depends on.
        Assert.True(info.Dependencies.ContainsKey(Symbol("_seed")));
        // new System.Random().Next() is enough to set this flag.
        Assert.True(info.HasRandomMethodInvocation);
    }
}

/// <summary>
/// User annotation files: read, mapped to the annotation tables, and reported when bad. These
/// tests add to the shared tables, so they run apart from the others.
/// </summary>
[Collection(nameof(UserAnnotationTests))]
[CollectionDefinition(nameof(UserAnnotationTests), DisableParallelization = true)]
public class UserAnnotationTests
{
    /// <summary>
    /// The JSON entries below name exactly these members: Demo.Calc.Compute(string, int) and
    /// Demo.Calc.Name. Use.M supplies the one invocation and one member access that the lookups
    /// need.
    /// </summary>
    private const string UserCode = """
        namespace Demo
        {
            public class Calc
            {
                public int Compute(string text, int count) => text.Length + count;
                public string Name { get; set; }
            }
            class Use
            {
                void M(Calc calc) { calc.Compute("a", 1); var n = calc.Name; }
            }
        }
        """;

    /// <summary>
    /// Writes the JSON to a uniquely named temporary file and parses it, then deletes the file in
    /// finally, even when the parser throws. The method and property lists come back through out
    /// parameters; the third out parameter is discarded, and project is passed through unchanged.
    /// </summary>
    private static bool Parse(string json, out List<CSharpUserMethodAnnotation> methods,
        out List<CSharpUserPropertyAnnotation> properties, Project project = null)
    {
        // A fresh GUID in the name keeps runs that overlap from reading each other's files.
        var path = Path.Combine(Path.GetTempPath(), $"part6_{Guid.NewGuid()}.json");
        File.WriteAllText(path, json);
        try
        {
            // The logger is disposed at the end of the try block, before finally deletes the input
            // file.
            using var logger = new ErrorLoggerToTempDirectory("AnnotationTests");
            return new UserAnnotationsParser(path, logger).TryGetAllUserAnnotations(out methods, out _, out properties, project);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void A_user_annotation_file_annotates_the_users_own_method_and_property()
    {
        // The method entry sets UseReturn on the method, NotNull on the first parameter, Positive
        // on the Int32 second parameter, and AlwaysTaint on the return value; the second entry
        // marks the property Name with ReturnTaint.
        var ok = Parse("""
            { "version": 1, "language": "CS", "annotations": [
              { "type": "Method", "namespace_name": "Demo", "type_name": "Calc", "method_name": "Compute",
                "attributes": [ "UseReturn" ],
                "params": [ { "attributes": [ "NotNull" ] }, { "type_name": "Int32", "attributes": [ "Positive" ] } ],
                "returns": { "attributes": [ "AlwaysTaint" ] } },
              { "namespace_name": "Demo", "type_name": "Calc", "property_name": "Name", "attributes": [ "ReturnTaint" ] } ] }
            """, out var methods, out var properties);
        Assert.True(ok);

        var model = AnnotationLookupTests.Compile(UserCode);
        var call = AnnotationLookupTests.Node<InvocationExpressionSyntax>(model);
        var name = (IPropertySymbol)model.GetSymbol(AnnotationLookupTests.Node<MemberAccessExpressionSyntax>(model, m => m.Name.Identifier.Text == "Name"));
        // Before the parsed entries are added, Compute has no annotation, so everything found
        // afterwards comes from the file.
        Assert.Null(CSharpMethodAnnotationList.Find(model, call));

        // These lists are static and shared by every test in the process; the finally block below
        // takes the same objects out again.
        CSharpMethodAnnotationList.Methods.AddRange(methods);
        CSharpPropertyAnnotationList.Properties.AddRange(properties);
        try
        {
            var annotation = CSharpMethodAnnotationList.Find(model, call);
            // UseReturn shows up as IsGetValueBeSureToUse, and the AlwaysTaint return attribute as
            // ReturnValue.TaintedDataSource.
            Assert.True(annotation.IsGetValueBeSureToUse && annotation.ReturnValue.TaintedDataSource);
            // The params array maps by position: entry 0 is text, entry 1 is count.
            Assert.True(annotation.Arguments[0].NotNull && annotation.Arguments[1].Positive);
            Assert.True(CSharpPropertyAnnotationList.Find(model, name).TaintedDataSource);
        }
        finally
        {
            // Entries are removed by the parsed objects themselves, so entries that were in the
            // tables before are left alone.
            methods.ForEach(m => CSharpMethodAnnotationList.Methods.Remove(m));
            properties.ForEach(p => CSharpPropertyAnnotationList.Properties.Remove(p));
        }
    }

    [Fact]
    public void A_property_annotation_naming_the_property_wins_over_one_for_its_class()
    {
        // Two property entries for the same class: the first names no property, the second names
        // Name.
        Assert.True(Parse("""
            { "version": 1, "language": "CS", "annotations": [
              { "type": "Property", "namespace_name": "Demo", "type_name": "Calc", "attributes": [ "IsCrossThreadDependent" ] },
              { "type": "Property", "namespace_name": "Demo", "type_name": "Calc", "property_name": "Name", "attributes": [ "ReturnTaint" ] } ] }
            """, out _, out var properties));

        CSharpPropertyAnnotationList.Properties.AddRange(properties);
        try
        {
            var model = AnnotationLookupTests.Compile(UserCode);
            var name = (IPropertySymbol)model.GetSymbol(AnnotationLookupTests.Node<MemberAccessExpressionSyntax>(model, m => m.Name.Identifier.Text == "Name"));

            // The result is the named entry alone: its flag is set, and the class-wide entry's
            // IsCrossThreadDependent is not merged into it.
            var annotation = CSharpPropertyAnnotationList.Find(model, name);
            Assert.True(annotation.TaintedDataSource);
            Assert.False(annotation.IsCrossThreadDependent);
        }
        finally
        {
            properties.ForEach(p => CSharpPropertyAnnotationList.Properties.Remove(p));
        }
    }

    [Fact]
    public void A_global_annotation_applies_only_to_the_project_it_was_read_for()
    {
        // An ad hoc project named OtherProject is handed to the parser, so the parsed entries are
        // tied to that name.
        var project = new AdhocWorkspace().AddProject("OtherProject", LanguageNames.CSharp);
        Assert.True(Parse("""
            { "version": 2, "language": "CS", "annotations": [
              { "type": "Method", "namespace_name": "Demo", "type_name": "Calc", "method_name": "Compute",
                "attributes": [ "UseReturn" ], "params": [ { }, { "attributes": [ "IgnoreCurrentAndNext" ] } ] } ] }
            """, out var methods, out _, project));

        CSharpMethodAnnotationList.Methods.AddRange(methods);
        try
        {
            // Both compilations hold the same source and differ only in assembly name; only the
            // one named like the project is expected to find the entry.
            var other = AnnotationLookupTests.Compile(UserCode, "OtherProject");
            var user = AnnotationLookupTests.Compile(UserCode, "UserCode");
            Assert.NotNull(CSharpMethodAnnotationList.Find(other, AnnotationLookupTests.Node<InvocationExpressionSyntax>(other)));
            Assert.Null(CSharpMethodAnnotationList.Find(user, AnnotationLookupTests.Node<InvocationExpressionSyntax>(user)));
        }
        finally
        {
            methods.ForEach(m => CSharpMethodAnnotationList.Methods.Remove(m));
        }
    }

    /// <summary>
    /// Seven failures: an unknown attribute, no version, a string version, version 0, a language
    /// other than CS, a method-only attribute on a property, and a JSON document cut off mid-array.
    /// </summary>
    [Theory]
    [InlineData("""{ "version": 1, "language": "CS", "annotations": [ { "type_name": "Calc", "method_name": "M", "attributes": [ "NoSuchAttribute" ] } ] }""")]
    [InlineData("""{ "language": "CS", "annotations": [] }""")]
    [InlineData("""{ "version": "one", "language": "CS" }""")]
    [InlineData("""{ "version": 0, "language": "CS" }""")]
    [InlineData("""{ "version": 1, "language": "CPP" }""")]
    [InlineData("""{ "version": 1, "language": "CS", "annotations": [ { "type": "Property", "type_name": "Calc", "property_name": "P", "attributes": [ "UseReturn" ] } ] }""")]
    [InlineData("""{ "version": 1, "language": "CS", "annotations": [ """)]
    public void A_malformed_file_is_reported_as_V019_and_adds_nothing(string json)
    {
        // The result of this first call is thrown away, so only the call made after the parse is
        // checked for V019.
        AnalysisResults.RetrieveSolutionErrors();

        Assert.False(Parse(json, out var methods, out var properties));

        // Assert.Empty fails on null, so even a failed parse must hand back empty lists rather
        // than null.
        Assert.Empty(methods);
        Assert.Empty(properties);
        Assert.Contains(AnalysisResults.RetrieveSolutionErrors(), error => error.ErrorCode == "V019");
    }

    [Fact]
    public void A_parameter_after_IgnoreCurrentAndNext_drops_that_entry_alone()
    {
        AnalysisResults.RetrieveSolutionErrors();

        // Entry A has a parameter after the one marked IgnoreCurrentAndNext; in entry B that mark
        // is on the last parameter.
        Assert.True(Parse("""
            { "version": 1, "language": "CS", "annotations": [
              { "type": "Method", "type_name": "Calc", "method_name": "A", "params": [ { "attributes": [ "IgnoreCurrentAndNext" ] }, { } ] },
              { "type": "Method", "type_name": "Calc", "method_name": "B", "params": [ { "attributes": [ "IgnoreCurrentAndNext" ] } ] } ] }
            """, out var methods, out _));

        // The whole parse still succeeds: A alone is dropped, and Assert.Single returns B so its
        // name can be checked.
        Assert.Equal("B", Assert.Single(methods).MethodName);
        // The parse returned true, yet dropping A is still reported as V019.
        Assert.Contains(AnalysisResults.RetrieveSolutionErrors(), error => error.ErrorCode == "V019");
    }
}
