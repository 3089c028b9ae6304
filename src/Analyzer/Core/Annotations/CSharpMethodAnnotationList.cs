/*
 * Registers a fixed set of method annotations aimed at unit-test artifact types, each through Add
 * with method flags, a namespace, a type name, a method name and zero or more AddArg argument
 * descriptors, and only in DEBUG builds.
 */
namespace BelraVex.ObmeRix.Analyzer.Core.Annotations;

using System.Diagnostics;

internal static partial class CSharpMethodAnnotationList
{
	/// <summary>
	/// Conditional("DEBUG") makes the compiler drop every call to this method unless DEBUG is
	/// defined, so other builds register none of these entries.
	/// </summary>
	[Conditional("DEBUG")]
	private static void AddTestAnnotations()
	{
		// AnnotationTestMethod1 gets two entries with the same namespace, type and name that
		// differ only in their second argument; this one marks it Regex and gives its type as a
		// Type.
		Add(MethodFlags.None,
			"BelraVex.ObmeRix.Analyzer.Artifacts.UnitTests",
			"MethodAnnotationTestClass1",
			"AnnotationTestMethod1",
			AddArg(ArgFlags.NotNull, typeof(string)),
			AddArg(ArgFlags.Regex, typeof(string)));

		// The second argument's type is given here as a null Type plus the name string instead.
		Add(MethodFlags.None,
			"BelraVex.ObmeRix.Analyzer.Artifacts.UnitTests",
			"MethodAnnotationTestClass1",
			"AnnotationTestMethod1",
			AddArg(ArgFlags.NotNull, typeof(string)),
			AddArg(ArgFlags.NotNull, (string?)null, "String"));

		// Here the argument type is given as a namespace and type name pair.
		Add(MethodFlags.None,
			"BelraVex.ObmeRix.Analyzer.Artifacts.UnitTests",
			"MethodAnnotationTestClass1",
			"AnnotationTestMethod2",
			AddArg(ArgFlags.NotNull, typeof(string)),
			AddArg(ArgFlags.Regex, "BelraVex.ObmeRix.Analyzer.Artifacts.UnitTests", "MethodAnnotationTestClass1"));

		// Same pair form, but with a null type name.
		Add(MethodFlags.None,
			"BelraVex.ObmeRix.Analyzer.Artifacts.UnitTests",
			"MethodAnnotationTestClass1",
			"AnnotationTestMethod2",
			AddArg(ArgFlags.NotNull, typeof(string)),
			AddArg(ArgFlags.NotNull, "BelraVex.ObmeRix.Analyzer.Artifacts.UnitTests", (string?)null));

		// AnnotationTestMethod3 is registered once with two descriptors and once with three.
		Add(MethodFlags.None,
			"BelraVex.ObmeRix.Analyzer.Artifacts.UnitTests",
			"MethodAnnotationTestClass1",
			"AnnotationTestMethod3",
			AddArg(ArgFlags.NotNull, typeof(string)),
			AddArg(ArgFlags.IgnoreNext));

		Add(MethodFlags.None,
			"BelraVex.ObmeRix.Analyzer.Artifacts.UnitTests",
			"MethodAnnotationTestClass1",
			"AnnotationTestMethod3",
			AddArg(ArgFlags.NotNull, typeof(string)),
			AddArg(ArgFlags.NotNull, typeof(string)),
			AddArg(ArgFlags.NotNull, typeof(string)));

		// From here on, entries pass null for the namespace or type name and carry no argument
		// descriptors; Foo1 receives four entries with different method flags.
		Add(MethodFlags.Disposing,
			null,
			"MethodAnnotationTestClass1",
			"Foo1");

		Add(MethodFlags.CanBeUsedAfterDispose,
			"BelraVex.ObmeRix.Analyzer.Artifacts.UnitTests",
			null,
			"Foo1");

		Add(MethodFlags.IsAssertTrue,
			"BelraVex.ObmeRix.Analyzer.Artifacts.UnitTests",
			"MethodAnnotationTestBase1",
			"Foo1");

		Add(MethodFlags.IsReturnsNewValue,
			"BelraVex.ObmeRix.Analyzer.Artifacts.UnitTests",
			"MethodAnnotationTestClass1",
			"Foo1");
		
		Add(MethodFlags.CanBeUsedAfterDispose,
			"BelraVex.ObmeRix.Analyzer.Artifacts.UnitTests",
			null,
			"Foo2");

		Add(MethodFlags.Disposing,
			null,
			"Test",
			"Foo3");

		// AddArg called with flags alone gives the argument no type.
		Add(MethodFlags.None,
			"BelraVex.ObmeRix.Analyzer.Artifacts.UnitTests",
			"MethodAnnotationTestClass1",
			"AnnotationTestMethod4",
			AddArg(ArgFlags.NotNull),
			AddArg(ArgFlags.IgnoreNext));

		Add(MethodFlags.None,
			"BelraVex.ObmeRix.Analyzer.Artifacts.UnitTests",
			"MethodAnnotationTestClass1",
			"AnnotationTestMethod5",
			AddArg(ArgFlags.NotNull),
			AddArg(ArgFlags.IgnoreNext));

		// One descriptor joins three argument flags with bitwise OR.
		Add(MethodFlags.None,
			"BelraVex.ObmeRix.Analyzer.Artifacts.UnitTests",
			"MethodAnnotationTestClass1",
			"AnnotationTestMethod6",
			AddArg(ArgFlags.NotNull),
			AddArg(ArgFlags.FilePath | ArgFlags.NotNull | ArgFlags.Params));

		Add(MethodFlags.None,
			"BelraVex.ObmeRix.Analyzer.Artifacts.UnitTests",
			"MethodAnnotationTestClass1",
			"AnnotationTestMethod7",
			AddArg(ArgFlags.NotNull),
			AddArg(ArgFlags.IgnoreNext));

		// Both namespace and type name are null, so only the method name is given.
		Add(MethodFlags.None,
			null,
			null,
			"TestSink",
			AddArg(ArgFlags.ConfigurationAttackTarget));
	}
}
