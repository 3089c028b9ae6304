using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace BelraVex.ObmeRix.Analyzer.Core.Annotations;

/// <summary>
/// Built-in table of library method annotations, filled once by the static constructor; user
/// annotations are appended after it. A lookup takes the first entry that matches, so the built-in
/// entries come before the user's ones.
/// </summary>
internal static partial class CSharpMethodAnnotationList
{
	public static List<CSharpMethodAnnotation> Methods { get; }

	static CSharpMethodAnnotationList()
	{
		Methods = [];
		Initialize();
		AddTestAnnotations();
	}

	/// <summary>
	/// Entry without a return value annotation: the return type is not checked.
	/// </summary>
	private static void Add(MethodFlags methodFlags, string? namespaceName, string? className, string? methodName,
		params CSharpMethodArgumentAnnotation[] arguments)
	{
		Methods.Add(new CSharpMethodAnnotation(null, methodFlags, namespaceName, className, methodName, arguments));
	}

	/// <summary>
	/// Entry with flags on a non-void return value of any type.
	/// </summary>
	private static void Add(ReturnFlags returnFlags, MethodFlags methodFlags, string? namespaceName, string? className,
		string? methodName, params CSharpMethodArgumentAnnotation[] arguments)
	{
		var returnValue = new CSharpMethodReturnTypeAnnotation(returnFlags, null, null, null);
		Methods.Add(new CSharpMethodAnnotation(returnValue, methodFlags, namespaceName, className, methodName, arguments));
	}

	/// <summary>
	/// Argument of any type.
	/// </summary>
	private static CSharpMethodArgumentAnnotation AddArg(ArgFlags annotation) => new(annotation, null, null);

	/// <summary>
	/// Argument of the given type (its CLR namespace and simple name, e.g. System and String).
	/// </summary>
	private static CSharpMethodArgumentAnnotation AddArg(ArgFlags annotation, Type type) => new(annotation, type.Namespace, type.Name);

	/// <summary>
	/// Argument of a type this assembly does not reference; either name may be null for any.
	/// </summary>
	private static CSharpMethodArgumentAnnotation AddArg(ArgFlags annotation, string? namespaceName, string? className) =>
		new(annotation, namespaceName, className);

	/// <summary>
	/// First annotation that matches the called method of an invocation or method group. A user
	/// annotation loaded for another project (a global config is parsed per project) is skipped.
	/// Without a symbol, the call is matched by its name and its receiver's type.
	/// </summary>
	public static CSharpMethodAnnotation? Find(SemanticModelAdapter model, SyntaxNode? node)
	{
		if (node is null)
			return null;

		var methodSymbol = model.GetSymbol(node) as IMethodSymbol;
		if (methodSymbol is not null)
		{
			// An extension method called on its receiver is annotated as the static method, with
			// the receiver as argument 0.
			methodSymbol = methodSymbol.GetConstructedReducedFrom() ?? methodSymbol;
			var owner = methodSymbol.ContainingType;

			foreach (var annotation in Methods)
			{
				if (!IsForCurrentProject(model, annotation))
					continue;
				if (annotation.EqualsOwnerMethod(model, owner) && annotation.EqualsSigantureMethod(model, methodSymbol))
					return annotation;
			}

			return null;
		}

		var memberAccess = node switch
		{
			InvocationExpressionSyntax invocation => invocation.Expression as MemberAccessExpressionSyntax,
			MemberAccessExpressionSyntax access => access,
			_ => null
		};
		var receiverType = memberAccess is null ? null : model.GetTypeSymbol(memberAccess.Expression);
		if (receiverType is null)
			return null;

		foreach (var annotation in Methods)
		{
			if (!IsForCurrentProject(model, annotation) || !annotation.EqualsOwnerMethod(model, receiverType))
				continue;

			var matches = node is InvocationExpressionSyntax invocationNode
				? annotation.EqualsSigantureMethodWithNoSymbol(model, invocationNode)
				: annotation.EqualsSigantureMethodWithNoSymbol(model, memberAccess!);
			if (matches)
				return annotation;
		}

		return null;
	}

	internal static bool IsForCurrentProject(SemanticModelAdapter model, object annotation)
	{
		var project = annotation switch
		{
			CSharpUserMethodAnnotation method => method.Project,
			CSharpUserObjectCreationAnnotation objectCreation => objectCreation.Project,
			CSharpUserPropertyAnnotation property => property.Project,
			_ => null
		};

		return project is null || project.AssemblyName == model.Compilation.AssemblyName;
	}

	/// <summary>
	/// Using the Add method: flags of the method (MethodFlags.None if none), namespace, class and
	/// method names (null for any), then one AddArg per parameter, in order, so that each entry
	/// matches one overload. The entries are the ones the analyser's rules and data-flow engine
	/// test for, grouped by what reads them.
	/// </summary>
	private static void Initialize()
	{
		// Format strings (V3025; the engine marks the format argument as a pattern): the format,
		// then one to three values or a params array.
		foreach (var (ns, cls, name, returnFlags) in new[]
		         {
			         ("System", "String", "Format", ReturnFlags.NotNull),
			         ("System", "Console", "WriteLine", ReturnFlags.None),
			         ("System", "Console", "Write", ReturnFlags.None),
			         ("System.Text", "StringBuilder", "AppendFormat", ReturnFlags.NotNull)
		         })
		{
			var format = AddArg(ArgFlags.NotNull | ArgFlags.Format, typeof(string));
			for (var values = 1; values <= 3; values++)
				AddFormat(returnFlags, ns, cls, name, [format, .. Enumerable.Repeat(AddArg(ArgFlags.None), values)]);
			AddFormat(returnFlags, ns, cls, name, format, AddArg(ArgFlags.Params));
		}

		// Return values that must be used (V3010): string and date values are immutable.
		foreach (var name in new[] { "Replace", "Trim", "TrimStart", "TrimEnd", "ToUpper", "ToLower", "Insert", "Remove",
			         "PadLeft", "PadRight", "Normalize" })
			Add(ReturnFlags.NotNull, MethodFlags.UseReturn | MethodFlags.IsReturnsNewValue | MethodFlags.ArgIndifferent,
				"System", "String", name);
		foreach (var name in new[] { "Add", "AddDays", "AddHours", "AddMinutes", "AddSeconds", "AddMonths", "AddYears" })
			Add(MethodFlags.UseReturn | MethodFlags.ArgIndifferent, "System", "DateTime", name);

		// Argument values (V3057): indexes, lengths and regular expressions.
		Add(MethodFlags.UseReturn, "System", "String", "Substring",
			AddArg(ArgFlags.Index, typeof(int)));
		Add(MethodFlags.UseReturn, "System", "String", "Substring",
			AddArg(ArgFlags.Index, typeof(int)),
			AddArg(ArgFlags.Index, typeof(int)));
		// The input that a regular expression is run on is the target of ReDoS (V5626).
		foreach (var name in new[] { "IsMatch", "Match", "Matches", "Split" })
			Add(MethodFlags.None, "System.Text.RegularExpressions", "Regex", name,
				AddArg(ArgFlags.NotNull | ArgFlags.ReDoSTarget, typeof(string)),
				AddArg(ArgFlags.NotNull | ArgFlags.Regex, typeof(string)));
		foreach (var name in new[] { "IsMatch", "Match", "Matches", "Split" })
			Add(MethodFlags.None, "System.Text.RegularExpressions", "Regex", name,
				AddArg(ArgFlags.NotNull | ArgFlags.ReDoSTarget, typeof(string)));
		Add(MethodFlags.None, "System.Text.RegularExpressions", "Regex", "Replace",
			AddArg(ArgFlags.NotNull | ArgFlags.ReDoSTarget, typeof(string)),
			AddArg(ArgFlags.NotNull | ArgFlags.Regex, typeof(string)),
			AddArg(ArgFlags.NotNull, typeof(string)));
		Add(MethodFlags.None, "System.Threading", "Thread", "Sleep",
			AddArg(ArgFlags.Positive, typeof(int)));

		// Files (V3039 file paths, V3156 null arguments, path traversal): the path, with or
		// without the contents or the encoding after it.
		var path = AddArg(ArgFlags.NotNull | ArgFlags.FilePath | ArgFlags.PathTraversalTarget, typeof(string));
		foreach (var name in new[] { "ReadAllText", "ReadAllLines", "ReadAllBytes", "OpenRead", "OpenText", "Delete", "Create", "Exists" })
			Add(MethodFlags.None, "System.IO", "File", name, path);
		foreach (var name in new[] { "ReadAllText", "ReadAllLines", "WriteAllText", "AppendAllText", "WriteAllLines", "WriteAllBytes" })
			Add(MethodFlags.None, "System.IO", "File", name, path, AddArg(ArgFlags.None));
		Add(MethodFlags.None, "System.IO", "File", "Copy", path, path);
		Add(MethodFlags.None, "System.IO", "Directory", "CreateDirectory", path);
		Add(ReturnFlags.NotNull | ReturnFlags.FilePath, MethodFlags.None, "System.IO", "Path", "GetFullPath",
			AddArg(ArgFlags.NotNull | ArgFlags.PathTraversalValidation, typeof(string)));

		// Taint sources and sinks (V56xx).
		Add(ReturnFlags.TaintedDataSource, MethodFlags.None, "System", "Console", "ReadLine");
		Add(ReturnFlags.TaintedDataSource, MethodFlags.None, "System", "Environment", "GetEnvironmentVariable",
			AddArg(ArgFlags.NotNull, typeof(string)));
		Add(ReturnFlags.TaintedDataSource, MethodFlags.None, "System.IO", "TextReader", "ReadLine");
		Add(ReturnFlags.TaintedDataSource, MethodFlags.None, "System.IO", "TextReader", "ReadToEnd");
		Add(MethodFlags.None, "System.Diagnostics", "Process", "Start",
			AddArg(ArgFlags.NotNull | ArgFlags.CommandInjectionTarget, typeof(string)));
		Add(MethodFlags.None, "System.Diagnostics", "Process", "Start",
			AddArg(ArgFlags.NotNull | ArgFlags.CommandInjectionTarget, typeof(string)),
			AddArg(ArgFlags.CommandInjectionTarget, typeof(string)));
		Add(MethodFlags.None, "System.Web", "HttpResponse", "Write",
			AddArg(ArgFlags.XSSInjectionTarget, typeof(string)));
		Add(MethodFlags.None, "System.Web", "HttpResponse", "Redirect",
			AddArg(ArgFlags.OpenRedirectTarget, typeof(string)));
		Add(MethodFlags.None, "System.Web", "HttpUtility", "HtmlEncode",
			AddArg(ArgFlags.XSSIValidation | ArgFlags.AnnotationsTransferToReturnValue, typeof(string)));
		Add(MethodFlags.CallerIsXMLParser, "System.Xml", "XmlDocument", "LoadXml",
			AddArg(ArgFlags.NotNull | ArgFlags.XMLSourceToParse, typeof(string)));
		Add(MethodFlags.CallerIsXMLParser, "System.Xml", "XmlDocument", "Load",
			AddArg(ArgFlags.NotNull | ArgFlags.XMLSourceToParse));
		// A reader parses its input with its own settings when it is read (V5614, V5615).
		Add(MethodFlags.CallerIsXMLParser, "System.Xml", "XmlReader", "Read");
		Add(MethodFlags.None, "System.Runtime.Serialization.Formatters.Binary", "BinaryFormatter", "Deserialize",
			AddArg(ArgFlags.NotNull | ArgFlags.InsecureDeserializationTarget));

		// Disposal (the dispose rules and V3114).
		Add(MethodFlags.Disposing, "System", "IDisposable", "Dispose");
		Add(MethodFlags.Disposing, "System.IO", "Stream", "Close");
		Add(MethodFlags.Disposing, "System.IO", "TextReader", "Close");
		Add(MethodFlags.Disposing, "System.IO", "TextWriter", "Close");

		// Values a call creates or changes (V3114, V3021, the engine's value kinds).
		foreach (var name in new[] { "ToList", "ToArray" })
			Add(ReturnFlags.NotNull | ReturnFlags.NewCollectionWithTheSameCount,
				MethodFlags.IsReturnsNewValue | MethodFlags.ImmediateCollectionProcessing, "System.Linq", "Enumerable", name,
				AddArg(ArgFlags.NotNull));
		foreach (var name in new[] { "Where", "Select" })
			Add(ReturnFlags.NotNull, MethodFlags.UseReturn | MethodFlags.DefferedCollectionProcessing, "System.Linq", "Enumerable", name,
				AddArg(ArgFlags.NotNull), AddArg(ArgFlags.NotNull));
		foreach (var name in new[] { "Add", "Remove", "Clear" })
			Add(MethodFlags.ModifiesCollection | MethodFlags.ArgIndifferent, "System.Collections.Generic", "List", name);
		Add(MethodFlags.ModifiesCollection, "System.Collections.Generic", "List", "RemoveAt",
			AddArg(ArgFlags.Index | ArgFlags.ShouldBeLessThanCollectionCount, typeof(int)));
		Add(MethodFlags.ModifiesCollection, "System.Collections.Generic", "List", "Insert",
			AddArg(ArgFlags.Index | ArgFlags.ShouldBeLessThanOrEqualCollectionCount, typeof(int)),
			AddArg(ArgFlags.None));
		// Sections (V3186): GetRange(index, count) takes count elements forward from index.
		Add(MethodFlags.FormForwardSection, "System.Collections.Generic", "List", "GetRange",
			AddArg(ArgFlags.Index | ArgFlags.ShouldBeLessThanOrEqualCollectionCount, typeof(int)),
			AddArg(ArgFlags.Index | ArgFlags.WorkingSectionSize, typeof(int)));
		// LastIndexOf(value, startIndex, count) searches count chars backward from startIndex.
		Add(MethodFlags.FormBackwardSection, "System", "String", "LastIndexOf",
			AddArg(ArgFlags.None, typeof(char)),
			AddArg(ArgFlags.Index | ArgFlags.ShouldBeLessThanCollectionCount, typeof(int)),
			AddArg(ArgFlags.Index | ArgFlags.WorkingSectionSize, typeof(int)));
		// Results that are never below 0 (V3225): Read(buffer, offset, count) returns 0 at the end.
		Methods.Add(new CSharpMethodAnnotation(new CSharpMethodReturnTypeAnnotation(ReturnFlags.None, null, null, Tuple.Create(0L, false)),
			MethodFlags.PossibleWrongExpectedReturnValue, "System.IO", "Stream", "Read",
			[AddArg(ArgFlags.None), AddArg(ArgFlags.None, typeof(int)), AddArg(ArgFlags.None, typeof(int))]));
		foreach (var name in new[] { "First", "Last", "Single" })
			Add(MethodFlags.EmptyCollectionException | MethodFlags.ArgIndifferent, "System.Linq", "Enumerable", name);
		foreach (var name in new[] { "FirstOrDefault", "LastOrDefault", "SingleOrDefault" })
			Add(ReturnFlags.CanReturnDefaultNullValue, MethodFlags.ArgIndifferent, "System.Linq", "Enumerable", name);

		// Threads (V3010, V3201) and control flow (the engine's asserts and halts).
		Add(MethodFlags.ThreadSync, "System.Threading", "Monitor", "Enter",
			AddArg(ArgFlags.NotNull));
		Add(MethodFlags.ThreadSync, "System.Threading", "Monitor", "Exit",
			AddArg(ArgFlags.NotNull));
		Add(MethodFlags.ThreadSync | MethodFlags.ArgIndifferent, "System.Threading", "Interlocked", null);
		foreach (var cls in new[] { "Debug", "Trace" })
		{
			Add(MethodFlags.IsAssertTrue, "System.Diagnostics", cls, "Assert",
				AddArg(ArgFlags.AssertCondition, typeof(bool)));
			Add(MethodFlags.IsAssertTrue, "System.Diagnostics", cls, "Assert",
				AddArg(ArgFlags.AssertCondition, typeof(bool)),
				AddArg(ArgFlags.None, typeof(string)));
		}
		Add(MethodFlags.IsHaltMethod | MethodFlags.ControlNotReturned, "System", "Environment", "Exit",
			AddArg(ArgFlags.None, typeof(int)));
		Add(MethodFlags.IsHaltMethod | MethodFlags.ControlNotReturned | MethodFlags.ArgIndifferent, "System", "Environment", "FailFast");

		// Values that never hold null after the call (V3100, the engine).
		Add(ReturnFlags.NotNull, MethodFlags.IsReturnsNewValue | MethodFlags.ArgIndifferent, "System", "Object", "ToString");
		Add(ReturnFlags.NotNull, MethodFlags.IsReturnsNewValue | MethodFlags.ArgIndifferent, "System", "String", "Concat");
		Add(ReturnFlags.NotNull, MethodFlags.IsReturnsNewValue | MethodFlags.ArgIndifferent, "System", "String", "Join");
		Add(MethodFlags.None, "System", "ArgumentNullException", "ThrowIfNull",
			AddArg(ArgFlags.NotNullAfterMethodCall),
			AddArg(ArgFlags.None, typeof(string)));
	}

	private static void AddFormat(ReturnFlags returnFlags, string ns, string cls, string name,
		params CSharpMethodArgumentAnnotation[] arguments)
	{
		if (returnFlags == ReturnFlags.None)
			Add(MethodFlags.None, ns, cls, name, arguments);
		else
			Add(returnFlags, MethodFlags.None, ns, cls, name, arguments);
	}
}
