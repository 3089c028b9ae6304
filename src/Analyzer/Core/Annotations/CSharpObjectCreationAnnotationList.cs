/*
 * Holds one table of constructor annotations for framework and library types, and picks the entry
 * that applies to a constructor call or attribute in the analyzed source. The static constructor
 * runs Initialize once, and Initialize appends every entry through Add and AddArg to the shared
 * ObjectCreations list. Find walks that list in insertion order. For each entry it checks the
 * project and the owning type, then compares the signature through the resolved constructor symbol
 * or, when none resolves, through the call's syntax. The first matching entry wins, so the order
 * of the Add calls is part of the behavior.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace BelraVex.ObmeRix.Analyzer.Core.Annotations
{
	/// <summary>
	/// Static, so there is one table per loaded analyzer assembly; every member works on the same
	/// ObjectCreations list and no other state.
	/// </summary>
	static class CSharpObjectCreationAnnotationList
	{
		/// <summary>
		/// Only AddObjectCreationAnnotation fills this, during static initialization. The getter
		/// returns the live list, so anything that adds or removes entries changes what every later
		/// Find sees. Insertion order decides which of two fitting entries is returned.
		/// </summary>
		public static List<CSharpObjectCreationAnnotation> ObjectCreations { get; } = new();

		/// <summary>
		/// C# runs a static constructor once per type, before the first access to any static
		/// member, so ObjectCreations is already filled when Find first reads it.
		/// </summary>
		static CSharpObjectCreationAnnotationList()
		{
			// Fills the table; the entries from AddTestAnnotations are appended only where the
			// call to it was compiled with DEBUG defined.
			Initialize();
		}

		/// <summary>
		/// First annotation that matches a constructor call (object creation or attribute). A user
		/// annotation loaded for another project is skipped. Without a constructor symbol, the
		/// arguments are matched by syntax.
		/// </summary>
		public static CSharpObjectCreationAnnotation? Find(SemanticModelAdapter model, SyntaxNode? node)
		{
			// Only object-creation expressions (BaseObjectCreationExpressionSyntax covers both
			// `new T(...)` and target-typed `new(...)`) and attribute applications call
			// constructors. Any other node, or null, returns null before the model is queried.
			if (node is not (BaseObjectCreationExpressionSyntax or AttributeSyntax))
				return null;

			// The `as` cast yields null when the model gives no symbol or a non-method symbol.
			// That switches every entry in the loop below to syntax-based matching.
			var constructor = model.GetSymbol(node) as IMethodSymbol;
			// Linear scan over every entry in insertion order, with no index by type name.
			foreach (var annotation in ObjectCreations)
			{
				// The project and owner checks come first, so an entry for another type is
				// rejected without looking at the arguments.
				if (!CSharpMethodAnnotationList.IsForCurrentProject(model, annotation) ||
					!annotation.EqualsOwnerObjectCreation(model, node))
					continue;

				// Example: `new Regex(pattern)` that binds to a constructor is compared through
				// that symbol against each Regex entry in turn. If the call does not bind, its
				// argument syntax is compared instead.
				var matches = constructor is not null
					? annotation.EqualsSignatureObjectCreation(model, constructor)
					: annotation.EqualsSignatureObjectCreationWithNoSymbol(model, node);
				// The first entry that passes all three checks is returned, so an earlier entry
				// can take a call that a later entry for the same type would also fit.
				if (matches)
					return annotation;
			}

			// Null means no annotation applies, and that is also the result when the list is
			// empty.
			return null;
		}

		// Can use AddArg for arguments
		static void Add(ObjectCreationFlags methodAnnotationFlags, string namespaceName, string className,
			params CSharpMethodArgumentAnnotation[] methodArgumentAnnotations)
		{
			// Thin forwarder. The params array lets Initialize list argument annotations inline,
			// and an empty array is accepted: the ConstructorAnnotationTestClass4 entry passes
			// none.
			AddObjectCreationAnnotation(methodAnnotationFlags, namespaceName, className, methodArgumentAnnotations);
		}

		/// <summary>
		/// Wraps the values in a new CSharpObjectCreationAnnotation and appends it. No duplicate
		/// check is made, so repeated calls with the same values produce repeated entries.
		/// </summary>
		static void AddObjectCreationAnnotation(ObjectCreationFlags objectCreationAnnotationFlags, string namespaceName,
			string className, CSharpMethodArgumentAnnotation[] argumentAnnotations)
		{
			// The array's order is the positional order of the constructor's parameters, which is
			// how every call in Initialize lays them out.
			ObjectCreations.Add(new CSharpObjectCreationAnnotation(objectCreationAnnotationFlags, namespaceName, className,
				argumentAnnotations));
		}

		/// <summary>
		/// No parameter type is recorded: the namespace and class name are both passed as null, and
		/// mutualExcludeGroup defaults to -1.
		/// </summary>
		static CSharpMethodArgumentAnnotation AddArg(ArgFlags annotation, int mutualExcludeGroup = -1) => new(annotation, null, null, mutualExcludeGroup);

		/// <summary>
		/// The type is split by reflection: typeof(string) gives "System" and "String", and
		/// typeof(int[]) gives "System" and "Int32[]", so array types keep their brackets in the
		/// class name.
		/// </summary>
		static CSharpMethodArgumentAnnotation AddArg(ArgFlags annotation, Type type, int mutualExcludeGroup = -1) => new(annotation, type.Namespace, type.Name, mutualExcludeGroup);

		/// <summary>
		/// Takes the parameter type as two strings; it is used below for ASP.NET Core, Unity and
		/// System.DirectoryServices types. Its last value fills the same constructor slot as
		/// mutualExcludeGroup in the other overloads and also defaults to -1.
		/// </summary>
		static CSharpMethodArgumentAnnotation AddArg(ArgFlags annotation, string namespaceName, string className, int indexGroup = -1) => new(annotation, namespaceName, className, indexGroup);

		/// <summary>
		/// Using the Add method.
		/// Input arguments:
		///		1) ObjectCreationFlags methodAnnotationFlags: use ObjectCreationFlags.None if you don't know
		///		2) class namespace (not class name):
		///			"System.IO.Compression"
		///		3) class name:
		///			"GZipStream"
		///		4) method arguments (use AddArg method):
		///			Any of ArgumentAnnotations.ArgFlags
		///			Use AddArg(ArgFlags annotation, Type type) for primitive type parameters(where Type type parameter is optional but useful when specifying overloads)
		///			Use AddArg(ArgFlags annotation, string namespaceName, string className) for classes parameters
		///			Specify value for the mutualExcludeGroup parameter for MutuallyExclusive annotations (only if multiple arguments with MutuallyExclusive flag are present) (-1 otherwise)
		/// Note:
		///		Annotations mark framework classes
		///		If you specify namespaces and classes manually, the more specific the better (e.g. create annotation for SqlFileStream, not FileStream)
		///		Use ArgFlags to annotate method arguments (Input and Output flags indicate direction of flow of method arguments)
		///			- Flags may be combined
		///				e.g. AddArg(ArgFlags.NotNull | ArgFlags.FilePath | ArgFlags.PathTraversalTarget) will mark method argument that must not be null, may be used to indicate a file path, and is a "target" for path traversal vulnerability in the same annotation.
		///			- Input flags affect only argument values
		///				e.g. we don't need immediate dereference annotation for immediately dereferenced output values. It is valuable only for arguments passed into function (inside its body)
		///			/// Format flags - argument is expected to be format string
		///	</summary>
		static void Initialize()
		{
			// Regex has three entries, one for each of one, two and three arguments. Each marks
			// the string pattern in the first position as non-null and Regex, and fills the later
			// positions with Skip.
			Add(
				ObjectCreationFlags.None,
				"System.Text.RegularExpressions",
				"Regex",
				
				AddArg(ArgFlags.NotNull | ArgFlags.Regex, typeof(string))
				);

			// Two-argument form: the same pattern annotation followed by one Skip.
			Add(
				ObjectCreationFlags.None,
				"System.Text.RegularExpressions",
				"Regex",

				AddArg(ArgFlags.NotNull | ArgFlags.Regex, typeof(string)),
				AddArg(ArgFlags.Skip)
				);

			// Three-argument form: the pattern, then two skipped positions.
			Add(
				ObjectCreationFlags.None,
				"System.Text.RegularExpressions",
				"Regex",

				AddArg(ArgFlags.NotNull | ArgFlags.Regex, typeof(string)),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip)
			);

			// StringBuilder entries differ in type and count. This one takes a lone int marked
			// Index; the next takes a lone string marked ObjectCreationInfector, so `new
			// StringBuilder(16)` and `new StringBuilder("a")` each meet a differently typed
			// one-argument entry.
			Add(
				ObjectCreationFlags.None,
				"System.Text",
				"StringBuilder",

				AddArg(ArgFlags.Index, typeof(int))
				);

			// A string argument is marked ObjectCreationInfector here, the same flag used for the
			// wrapped stream, reader, string or Uri in many entries below.
			Add(
				ObjectCreationFlags.None,
				"System.Text",
				"StringBuilder",

				AddArg(ArgFlags.ObjectCreationInfector, typeof(string)));

			// Two ints: the first is marked Index and the second Positive, in that order.
			Add(
				ObjectCreationFlags.None,
				"System.Text",
				"StringBuilder",
				
				AddArg(ArgFlags.Index, typeof(int)),
				AddArg(ArgFlags.Positive, typeof(int))
				);

			// Two arguments with the typed int in the second position; the first position is
			// untyped and skipped.
			Add(
				ObjectCreationFlags.None,
				"System.Text",
				"StringBuilder",
				
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Index, typeof(int))
				);

			// Four arguments. The first is skipped but also carries TargetCollection. The two ints
			// after it add ShouldBeLessThanOrEqualCollectionCount and WorkingSectionSize to Index,
			// and the fourth int is a plain Index.
			Add(
				ObjectCreationFlags.None,
				"System.Text",
				"StringBuilder",

				AddArg(ArgFlags.Skip | ArgFlags.TargetCollection),
				AddArg(ArgFlags.Index | ArgFlags.ShouldBeLessThanOrEqualCollectionCount, typeof(int)),
				AddArg(ArgFlags.Index | ArgFlags.WorkingSectionSize, typeof(int)),
				AddArg(ArgFlags.Index, typeof(int))
				);



			// None of the four String entries records a parameter type; they differ only in
			// argument count (one, two, three, four) and flags.
			Add(
				ObjectCreationFlags.None,
				"System",
				"String",

				AddArg(ArgFlags.ObjectCreationInfector)
				);

			// Two arguments: only the second is marked Index.
			Add(
				ObjectCreationFlags.None,
				"System",
				"String",

				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Index)
				);

			// Three arguments: the first must not be null, and the second and third are marked
			// Index.
			Add(
				ObjectCreationFlags.None,
				"System",
				"String",

				AddArg(ArgFlags.NotNull),
				AddArg(ArgFlags.Index),
				AddArg(ArgFlags.Index)
				);

			// Four arguments: both middle positions are Index and the two outer ones are skipped.
			Add(
				ObjectCreationFlags.None,
				"System",
				"String",

				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Index),
				AddArg(ArgFlags.Index),
				AddArg(ArgFlags.Skip)
				);



			// A single path argument, marked FilePath, NotNull and PathTraversalTarget, with no
			// type recorded.
			Add(
				ObjectCreationFlags.None,
				"System.IO",
				"FileInfo",

				AddArg(ArgFlags.FilePath | ArgFlags.NotNull | ArgFlags.PathTraversalTarget)
			);

			// The same single-path annotation as FileInfo, for DirectoryInfo.
			Add(
				ObjectCreationFlags.None,
				"System.IO",
				"DirectoryInfo",

				AddArg(ArgFlags.FilePath | ArgFlags.NotNull | ArgFlags.PathTraversalTarget)
			);
			
			// In Initialize's order, FileStream entries are the first to set
			// ObjectCreationFlags.TaintedDataSource, which applies to the creation itself rather
			// than to an argument. Six entries cover two to seven arguments, each with the string
			// path first and the rest skipped.
			Add(
				ObjectCreationFlags.TaintedDataSource,
				"System.IO",
				"FileStream",
				
				AddArg(ArgFlags.FilePath | ArgFlags.NotNull | ArgFlags.PathTraversalTarget, typeof(string)),
				AddArg(ArgFlags.Skip)
			);

			Add(
				ObjectCreationFlags.TaintedDataSource,
				"System.IO",
				"FileStream",
				
				AddArg(ArgFlags.FilePath | ArgFlags.NotNull | ArgFlags.PathTraversalTarget, typeof(string)),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip)
			);

			Add(
				ObjectCreationFlags.TaintedDataSource,
				"System.IO",
				"FileStream",
				
				AddArg(ArgFlags.FilePath | ArgFlags.NotNull | ArgFlags.PathTraversalTarget, typeof(string)),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip)
			);

			Add(
				ObjectCreationFlags.TaintedDataSource,
				"System.IO",
				"FileStream",
				
				AddArg(ArgFlags.FilePath | ArgFlags.NotNull | ArgFlags.PathTraversalTarget, typeof(string)),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip)
			);

			Add(
				ObjectCreationFlags.TaintedDataSource,
				"System.IO",
				"FileStream",
				
				AddArg(ArgFlags.FilePath | ArgFlags.NotNull | ArgFlags.PathTraversalTarget, typeof(string)),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip)
			);

			// Seven arguments: the path followed by six skipped positions.
			Add(
				ObjectCreationFlags.TaintedDataSource,
				"System.IO",
				"FileStream",
				
				AddArg(ArgFlags.FilePath | ArgFlags.NotNull | ArgFlags.PathTraversalTarget, typeof(string)),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip)
			);

			// MemoryStream entries leave the first argument untyped, unlike the stream wrappers
			// below. They span one to five arguments, with Skip after the first.
			Add(ObjectCreationFlags.None, "System.IO",
				"MemoryStream",

				AddArg(ArgFlags.NotNull | ArgFlags.ObjectCreationInfector)
			);

			Add(ObjectCreationFlags.None, "System.IO",
				"MemoryStream",

				AddArg(ArgFlags.NotNull | ArgFlags.ObjectCreationInfector),
				AddArg(ArgFlags.Skip)
			);

			Add(ObjectCreationFlags.None, "System.IO",
				"MemoryStream",

				AddArg(ArgFlags.NotNull | ArgFlags.ObjectCreationInfector),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip)
			);

			Add(ObjectCreationFlags.None, "System.IO",
				"MemoryStream",

				AddArg(ArgFlags.NotNull | ArgFlags.ObjectCreationInfector),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip)
			);

			Add(ObjectCreationFlags.None, "System.IO",
				"MemoryStream",

				AddArg(ArgFlags.NotNull | ArgFlags.ObjectCreationInfector),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip)
			);

			// BufferedStream and most of the wrapper types below add PossibleResourceLeak to the
			// wrapped argument, together with NotNull and ObjectCreationInfector.
			Add(
				ObjectCreationFlags.None,
				"System.IO",
				"BufferedStream",

				AddArg(ArgFlags.NotNull | ArgFlags.ObjectCreationInfector | ArgFlags.PossibleResourceLeak)
			);

			Add(
				ObjectCreationFlags.None,
				"System.IO",
				"BufferedStream",

				AddArg(ArgFlags.NotNull | ArgFlags.ObjectCreationInfector | ArgFlags.PossibleResourceLeak),
				AddArg(ArgFlags.Skip)
			);

			// GZipStream, and DeflateStream further down, have entries for two and three arguments
			// only. The stream is typed through typeof(Stream), so the entry records "System.IO"
			// and "Stream".
			Add(ObjectCreationFlags.None, "System.IO.Compression",
				"GZipStream",

				AddArg(ArgFlags.NotNull | ArgFlags.ObjectCreationInfector | ArgFlags.PossibleResourceLeak, typeof(Stream)),
				AddArg(ArgFlags.Skip)
			);

			Add(ObjectCreationFlags.None, "System.IO.Compression",
				"GZipStream",

				AddArg(ArgFlags.NotNull | ArgFlags.ObjectCreationInfector | ArgFlags.PossibleResourceLeak, typeof(Stream)),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip)
			);

			// ZipArchive covers one to four arguments, each with the stream first and any later
			// positions skipped.
			Add(ObjectCreationFlags.None, "System.IO.Compression",
				"ZipArchive",

				AddArg(ArgFlags.NotNull | ArgFlags.ObjectCreationInfector | ArgFlags.PossibleResourceLeak, typeof(Stream))
			);

			Add(ObjectCreationFlags.None, "System.IO.Compression",
				"ZipArchive",

				AddArg(ArgFlags.NotNull | ArgFlags.ObjectCreationInfector | ArgFlags.PossibleResourceLeak, typeof(Stream)),
				AddArg(ArgFlags.Skip)
			);

			Add(ObjectCreationFlags.None, "System.IO.Compression",
				"ZipArchive",

				AddArg(ArgFlags.NotNull | ArgFlags.ObjectCreationInfector | ArgFlags.PossibleResourceLeak, typeof(Stream)),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip)
			);

			Add(ObjectCreationFlags.None, "System.IO.Compression",
				"ZipArchive",

				AddArg(ArgFlags.NotNull | ArgFlags.ObjectCreationInfector | ArgFlags.PossibleResourceLeak, typeof(Stream)),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip)
			);

			Add(ObjectCreationFlags.None, "System.IO.Compression",
				"DeflateStream", 

				AddArg(ArgFlags.NotNull | ArgFlags.ObjectCreationInfector | ArgFlags.PossibleResourceLeak, typeof(Stream)),
				AddArg(ArgFlags.Skip)
			);

			Add(ObjectCreationFlags.None, "System.IO.Compression",
				"DeflateStream",

				AddArg(ArgFlags.NotNull | ArgFlags.ObjectCreationInfector | ArgFlags.PossibleResourceLeak, typeof(Stream)),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip)
			);

			// SqlFileStream marks its first, string argument as FilePath. Unlike FileStream, it
			// sets neither PathTraversalTarget nor the TaintedDataSource creation flag. Entries
			// exist for three and five arguments.
			Add(ObjectCreationFlags.None, "System.Data.SqlTypes",
				"SqlFileStream",

				AddArg(ArgFlags.FilePath | ArgFlags.NotNull | ArgFlags.ObjectCreationInfector, typeof(string)),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip)
			);

			Add(ObjectCreationFlags.None, "System.Data.SqlTypes",
				"SqlFileStream",

				AddArg(ArgFlags.FilePath | ArgFlags.NotNull | ArgFlags.ObjectCreationInfector, typeof(string)),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip)
			);

			// NegotiateStream and SslStream follow the wrapper pattern: a non-null Stream first,
			// then Skip for each remaining position. NegotiateStream has one- and two-argument
			// forms; SslStream spans one to five.
			Add(ObjectCreationFlags.None, "System.Net.Security",
					"NegotiateStream",

				AddArg(ArgFlags.NotNull | ArgFlags.ObjectCreationInfector | ArgFlags.PossibleResourceLeak, typeof(Stream))
			);

			Add(ObjectCreationFlags.None, "System.Net.Security",
					"NegotiateStream",

				AddArg(ArgFlags.NotNull | ArgFlags.ObjectCreationInfector | ArgFlags.PossibleResourceLeak, typeof(Stream)),
				AddArg(ArgFlags.Skip)
			);

			Add(ObjectCreationFlags.None, "System.Net.Security",
					"SslStream",

				AddArg(ArgFlags.NotNull | ArgFlags.ObjectCreationInfector | ArgFlags.PossibleResourceLeak, typeof(Stream))
			);

			Add(ObjectCreationFlags.None, "System.Net.Security",
					"SslStream",

				AddArg(ArgFlags.NotNull | ArgFlags.ObjectCreationInfector | ArgFlags.PossibleResourceLeak, typeof(Stream)),
				AddArg(ArgFlags.Skip)
			);

			Add(ObjectCreationFlags.None, "System.Net.Security",
					"SslStream",

				AddArg(ArgFlags.NotNull | ArgFlags.ObjectCreationInfector | ArgFlags.PossibleResourceLeak, typeof(Stream)),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip)
			);

			Add(ObjectCreationFlags.None, "System.Net.Security",
					"SslStream",

				AddArg(ArgFlags.NotNull | ArgFlags.ObjectCreationInfector | ArgFlags.PossibleResourceLeak, typeof(Stream)),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip)
			);

			Add(ObjectCreationFlags.None, "System.Net.Security",
					"SslStream",

				AddArg(ArgFlags.NotNull | ArgFlags.ObjectCreationInfector | ArgFlags.PossibleResourceLeak, typeof(Stream)),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip)
			);


			// The two AnonymousPipeClientStream entries annotate a string that is first in one and
			// second in the other, with the other position skipped.
			Add(ObjectCreationFlags.None, "System.IO.Pipes",
				"AnonymousPipeClientStream",

				AddArg(ArgFlags.NotNull | ArgFlags.ObjectCreationInfector, typeof(string))
			);

			Add(ObjectCreationFlags.None, "System.IO.Pipes",
				"AnonymousPipeClientStream",

				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.NotNull | ArgFlags.ObjectCreationInfector, typeof(string))
			);

			// NamedPipeClientStream has a one-string form. Every other entry has two annotated
			// strings followed by zero to four skipped positions.
			Add(ObjectCreationFlags.None, "System.IO.Pipes",
				"NamedPipeClientStream",

				AddArg(ArgFlags.NotNull | ArgFlags.ObjectCreationInfector, typeof(string))
			);

			Add(ObjectCreationFlags.None, "System.IO.Pipes",
				"NamedPipeClientStream",

				AddArg(ArgFlags.NotNull | ArgFlags.ObjectCreationInfector, typeof(string)),
				AddArg(ArgFlags.NotNull | ArgFlags.ObjectCreationInfector, typeof(string))
			);

			Add(ObjectCreationFlags.None, "System.IO.Pipes",
				"NamedPipeClientStream",

				AddArg(ArgFlags.NotNull | ArgFlags.ObjectCreationInfector, typeof(string)),
				AddArg(ArgFlags.NotNull | ArgFlags.ObjectCreationInfector, typeof(string)),
				AddArg(ArgFlags.Skip)
			);

			Add(ObjectCreationFlags.None, "System.IO.Pipes",
				"NamedPipeClientStream",

				AddArg(ArgFlags.NotNull | ArgFlags.ObjectCreationInfector, typeof(string)),
				AddArg(ArgFlags.NotNull | ArgFlags.ObjectCreationInfector, typeof(string)),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip)
			);

			Add(ObjectCreationFlags.None, "System.IO.Pipes",
				"NamedPipeClientStream",

				AddArg(ArgFlags.NotNull | ArgFlags.ObjectCreationInfector, typeof(string)),
				AddArg(ArgFlags.NotNull | ArgFlags.ObjectCreationInfector, typeof(string)),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip)
			);

			Add(ObjectCreationFlags.None, "System.IO.Pipes",
				"NamedPipeClientStream",

				AddArg(ArgFlags.NotNull | ArgFlags.ObjectCreationInfector, typeof(string)),
				AddArg(ArgFlags.NotNull | ArgFlags.ObjectCreationInfector, typeof(string)),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip)
			);



			// NamedPipeServerStream annotates only the first, string argument; its entries differ
			// only in how many Skip positions follow it.
			Add(ObjectCreationFlags.None, "System.IO.Pipes",
				"NamedPipeServerStream",

				AddArg(ArgFlags.NotNull | ArgFlags.ObjectCreationInfector, typeof(string))
			);

			Add(ObjectCreationFlags.None, "System.IO.Pipes",
				"NamedPipeServerStream",

				AddArg(ArgFlags.NotNull | ArgFlags.ObjectCreationInfector, typeof(string)),
				AddArg(ArgFlags.Skip)
			);

			Add(ObjectCreationFlags.None, "System.IO.Pipes",
				"NamedPipeServerStream",

				AddArg(ArgFlags.NotNull | ArgFlags.ObjectCreationInfector, typeof(string)),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip)
			);

			Add(ObjectCreationFlags.None, "System.IO.Pipes",
				"NamedPipeServerStream",

				AddArg(ArgFlags.NotNull | ArgFlags.ObjectCreationInfector, typeof(string)),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip)
			);

			Add(ObjectCreationFlags.None, "System.IO.Pipes",
				"NamedPipeServerStream",

				AddArg(ArgFlags.NotNull | ArgFlags.ObjectCreationInfector, typeof(string)),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip)
			);

			// This entry has six skipped positions, seven arguments in all.
			Add(ObjectCreationFlags.None, "System.IO.Pipes",
				"NamedPipeServerStream",

				AddArg(ArgFlags.NotNull | ArgFlags.ObjectCreationInfector, typeof(string)),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip)
			);

			Add(ObjectCreationFlags.None, "System.IO.Pipes",
				"NamedPipeServerStream",

				AddArg(ArgFlags.NotNull | ArgFlags.ObjectCreationInfector, typeof(string)),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip)
			);

			Add(ObjectCreationFlags.None, "System.IO.Pipes",
				"NamedPipeServerStream",

				AddArg(ArgFlags.NotNull | ArgFlags.ObjectCreationInfector, typeof(string)),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip)
			);

			Add(ObjectCreationFlags.None, "System.IO.Pipes",
				"NamedPipeServerStream",

				AddArg(ArgFlags.NotNull | ArgFlags.ObjectCreationInfector, typeof(string)),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip)
			);

			// StringReader: one non-null string marked ObjectCreationInfector.
			Add(ObjectCreationFlags.None, "System.IO",
				"StringReader",

				AddArg(ArgFlags.NotNull | ArgFlags.ObjectCreationInfector, typeof(string))
			);

			// StreamReader has two groups, told apart by the type of the first argument. The
			// string-path group sets TaintedDataSource on the creation, marks the path
			// PathTraversalTarget and covers one to four arguments. The Stream group sets no
			// creation flag and covers one to five.
			Add(ObjectCreationFlags.TaintedDataSource, "System.IO",
				"StreamReader",

				AddArg(ArgFlags.FilePath | ArgFlags.NotNull | ArgFlags.PathTraversalTarget, typeof(string))
			);

			Add(ObjectCreationFlags.TaintedDataSource, "System.IO",
				"StreamReader",

				AddArg(ArgFlags.FilePath | ArgFlags.NotNull | ArgFlags.PathTraversalTarget, typeof(string)),
				AddArg(ArgFlags.Skip)
			);

			Add(ObjectCreationFlags.TaintedDataSource, "System.IO",
				"StreamReader",

				AddArg(ArgFlags.FilePath | ArgFlags.NotNull | ArgFlags.PathTraversalTarget, typeof(string)),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip)
			);

			Add(ObjectCreationFlags.TaintedDataSource, "System.IO",
				"StreamReader",

				AddArg(ArgFlags.FilePath | ArgFlags.NotNull | ArgFlags.PathTraversalTarget, typeof(string)),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip)
			);

			// Stream-based StreamReader. `new StreamReader(path)` and `new StreamReader(stream)`
			// both have one argument, and the recorded type of the first position is the only
			// difference between this entry and the path entry above.
			Add(ObjectCreationFlags.None, "System.IO",
			"StreamReader",

				AddArg(ArgFlags.NotNull | ArgFlags.ObjectCreationInfector | ArgFlags.PossibleResourceLeak, typeof(Stream))
			);

			Add(ObjectCreationFlags.None, "System.IO",
				"StreamReader",

				AddArg(ArgFlags.NotNull | ArgFlags.ObjectCreationInfector | ArgFlags.PossibleResourceLeak, typeof(Stream)),
				AddArg(ArgFlags.Skip)
			);

			Add(ObjectCreationFlags.None, "System.IO",
				"StreamReader",

				AddArg(ArgFlags.NotNull | ArgFlags.ObjectCreationInfector | ArgFlags.PossibleResourceLeak, typeof(Stream)),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip)
			);

			Add(ObjectCreationFlags.None, "System.IO",
				"StreamReader",

				AddArg(ArgFlags.NotNull | ArgFlags.ObjectCreationInfector | ArgFlags.PossibleResourceLeak, typeof(Stream)),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip)
			);

			Add(ObjectCreationFlags.None, "System.IO",
				"StreamReader",

				AddArg(ArgFlags.NotNull | ArgFlags.ObjectCreationInfector | ArgFlags.PossibleResourceLeak, typeof(Stream)),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip)
			);

			// Path-based StreamWriter sets no TaintedDataSource, unlike StreamReader, but adds
			// ObjectCreationInfector to the path's flags; it covers one to four arguments.
			Add(
				ObjectCreationFlags.None,
				"System.IO",
				"StreamWriter",

				AddArg(ArgFlags.FilePath | ArgFlags.NotNull | ArgFlags.PathTraversalTarget | ArgFlags.ObjectCreationInfector, typeof(string))
			);

			Add(
				ObjectCreationFlags.None,
				"System.IO",
				"StreamWriter",

				AddArg(ArgFlags.FilePath | ArgFlags.NotNull | ArgFlags.PathTraversalTarget | ArgFlags.ObjectCreationInfector, typeof(string)),
				AddArg(ArgFlags.Skip)
			);

			Add(
				ObjectCreationFlags.None,
				"System.IO",
				"StreamWriter",

				AddArg(ArgFlags.FilePath | ArgFlags.NotNull | ArgFlags.PathTraversalTarget | ArgFlags.ObjectCreationInfector, typeof(string)),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip)
			);
		
			Add(
				ObjectCreationFlags.None,
				"System.IO",
				"StreamWriter",

				AddArg(ArgFlags.FilePath | ArgFlags.NotNull | ArgFlags.PathTraversalTarget | ArgFlags.ObjectCreationInfector, typeof(string)),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip)
			);
			
			// Stream-based StreamWriter, one to five arguments, with the same flags as the
			// Stream-based StreamReader entries.
			Add(ObjectCreationFlags.None, "System.IO",
				"StreamWriter",

				AddArg(ArgFlags.NotNull | ArgFlags.ObjectCreationInfector | ArgFlags.PossibleResourceLeak, typeof(Stream))
			);

			Add(ObjectCreationFlags.None, "System.IO",
				"StreamWriter",

				AddArg(ArgFlags.NotNull | ArgFlags.ObjectCreationInfector | ArgFlags.PossibleResourceLeak, typeof(Stream)),
				AddArg(ArgFlags.Skip)
			);

			Add(ObjectCreationFlags.None, "System.IO",
				"StreamWriter",

				AddArg(ArgFlags.NotNull | ArgFlags.ObjectCreationInfector | ArgFlags.PossibleResourceLeak, typeof(Stream)),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip)
			);

			Add(ObjectCreationFlags.None, "System.IO",
				"StreamWriter",

				AddArg(ArgFlags.NotNull | ArgFlags.ObjectCreationInfector | ArgFlags.PossibleResourceLeak, typeof(Stream)),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip)
			);

			Add(ObjectCreationFlags.None, "System.IO",
				"StreamWriter",

				AddArg(ArgFlags.NotNull | ArgFlags.ObjectCreationInfector | ArgFlags.PossibleResourceLeak, typeof(Stream)),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip)
			);


			// JsonTextReader takes a TextReader, recorded as "System.IO" and "TextReader".
			Add(ObjectCreationFlags.None, "Newtonsoft.Json",
				"JsonTextReader",

				AddArg(ArgFlags.NotNull | ArgFlags.ObjectCreationInfector, typeof(TextReader))
			);

			// typeof on a Newtonsoft.Json type means this file compiles only when the analyzer
			// itself references that library.
			Add(ObjectCreationFlags.None, "Newtonsoft.Json",
				"JsonValidatingReader",

				AddArg(ArgFlags.NotNull | ArgFlags.ObjectCreationInfector, typeof(Newtonsoft.Json.JsonReader))
			);

			// BsonReader entries are paired by first-argument type: a Stream carries
			// PossibleResourceLeak and a BinaryReader does not. Each type has a one-argument and a
			// three-argument form.
			Add(ObjectCreationFlags.None, "Newtonsoft.Json.Bson",
				"BsonReader",

				AddArg(ArgFlags.NotNull | ArgFlags.ObjectCreationInfector | ArgFlags.PossibleResourceLeak, typeof(Stream))
			);

			Add(ObjectCreationFlags.None, "Newtonsoft.Json.Bson",
				"BsonReader",

				AddArg(ArgFlags.NotNull | ArgFlags.ObjectCreationInfector, typeof(BinaryReader))
			);

			Add(ObjectCreationFlags.None, "Newtonsoft.Json.Bson",
				"BsonReader",

				AddArg(ArgFlags.NotNull | ArgFlags.ObjectCreationInfector | ArgFlags.PossibleResourceLeak, typeof(Stream)),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip)
			);

			Add(ObjectCreationFlags.None, "Newtonsoft.Json.Bson",
				"BsonReader",

				AddArg(ArgFlags.NotNull | ArgFlags.ObjectCreationInfector, typeof(BinaryReader)),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip)
			);

			// BinaryReader and BinaryWriter mark the stream as the other wrappers do and, from two
			// arguments on, also require a non-null second argument; each covers one to three
			// arguments.
			Add(ObjectCreationFlags.None, "System.IO",
				"BinaryReader",

				AddArg(ArgFlags.NotNull | ArgFlags.ObjectCreationInfector | ArgFlags.PossibleResourceLeak, typeof(Stream))
			);

			Add(ObjectCreationFlags.None, "System.IO",
				"BinaryReader",

				AddArg(ArgFlags.NotNull | ArgFlags.ObjectCreationInfector | ArgFlags.PossibleResourceLeak, typeof(Stream)),
				AddArg(ArgFlags.NotNull)
			);

			Add(ObjectCreationFlags.None, "System.IO",
			"BinaryReader",

				AddArg(ArgFlags.NotNull | ArgFlags.ObjectCreationInfector | ArgFlags.PossibleResourceLeak, typeof(Stream)),
				AddArg(ArgFlags.NotNull),
				AddArg(ArgFlags.Skip)
			);

			Add(ObjectCreationFlags.None, "System.IO",
			"BinaryWriter",

				AddArg(ArgFlags.NotNull | ArgFlags.ObjectCreationInfector | ArgFlags.PossibleResourceLeak, typeof(Stream))
			);

			Add(ObjectCreationFlags.None, "System.IO",
				"BinaryWriter",

				AddArg(ArgFlags.NotNull | ArgFlags.ObjectCreationInfector | ArgFlags.PossibleResourceLeak, typeof(Stream)),
				AddArg(ArgFlags.NotNull)
			);

			Add(ObjectCreationFlags.None, "System.IO",
				"BinaryWriter",

				AddArg(ArgFlags.NotNull | ArgFlags.ObjectCreationInfector | ArgFlags.PossibleResourceLeak, typeof(Stream)),
				AddArg(ArgFlags.NotNull),
				AddArg(ArgFlags.Skip)
			);


			// An attribute class, so Find reaches it through AttributeSyntax. For example, in
			// `[assembly: AssemblyKeyFile("key.snk")]` the string is marked FilePath and
			// PathTraversalTarget but not NotNull.
			Add(
				ObjectCreationFlags.None,
				"System.Reflection",
				"AssemblyKeyFileAttribute",

				AddArg(ArgFlags.FilePath | ArgFlags.PathTraversalTarget, typeof(string))
			);


			
			// Dictionary is recorded under its plain name. An int first argument is marked Index
			// in the one- and two-argument forms.
			Add(
				ObjectCreationFlags.None,
				"System.Collections.Generic",
				"Dictionary",

				AddArg(ArgFlags.Index, typeof(int))
			);

			Add(
				ObjectCreationFlags.None,
				"System.Collections.Generic",
				"Dictionary",

				AddArg(ArgFlags.Index, typeof(int)),
				AddArg(ArgFlags.Skip)
			);

			// DateTime entries mark the first three positions Positive and any following time
			// positions Index. They run from three to nine arguments.
			Add(
				ObjectCreationFlags.None,
				"System",
				"DateTime",

				AddArg(ArgFlags.Positive),
				AddArg(ArgFlags.Positive),
				AddArg(ArgFlags.Positive)
			);

			// Four arguments, the fourth untyped and NotNull.
			Add(
				ObjectCreationFlags.None,
				"System",
				"DateTime",

				AddArg(ArgFlags.Positive),
				AddArg(ArgFlags.Positive),
				AddArg(ArgFlags.Positive),
				AddArg(ArgFlags.NotNull)
			);

			Add(
				ObjectCreationFlags.None,
				"System",
				"DateTime",

				AddArg(ArgFlags.Positive),
				AddArg(ArgFlags.Positive),
				AddArg(ArgFlags.Positive),
				AddArg(ArgFlags.Index),
				AddArg(ArgFlags.Index),
				AddArg(ArgFlags.Index)
			);

			// This entry and the next both take seven arguments. The seventh is typed Calendar
			// here and int there, so only the last argument's type separates them.
			Add(
				ObjectCreationFlags.None,
				"System",
				"DateTime",

				AddArg(ArgFlags.Positive),
				AddArg(ArgFlags.Positive),
				AddArg(ArgFlags.Positive),
				AddArg(ArgFlags.Index),
				AddArg(ArgFlags.Index),
				AddArg(ArgFlags.Index),
				AddArg(ArgFlags.NotNull, typeof(System.Globalization.Calendar))
			);

			Add(
				ObjectCreationFlags.None,
				"System",
				"DateTime",

				AddArg(ArgFlags.Positive),
				AddArg(ArgFlags.Positive),
				AddArg(ArgFlags.Positive),
				AddArg(ArgFlags.Index),
				AddArg(ArgFlags.Index),
				AddArg(ArgFlags.Index),
				AddArg(ArgFlags.Index, typeof(int))
			);

			// This entry and the next both take eight arguments, and this one is tried first. It
			// records Calendar for the last position, while the next leaves that position untyped
			// and skipped.
			Add(
				ObjectCreationFlags.None,
				"System",
				"DateTime",

				AddArg(ArgFlags.Positive),
				AddArg(ArgFlags.Positive),
				AddArg(ArgFlags.Positive),
				AddArg(ArgFlags.Index),
				AddArg(ArgFlags.Index),
				AddArg(ArgFlags.Index),
				AddArg(ArgFlags.Index),
				AddArg(ArgFlags.NotNull, typeof(System.Globalization.Calendar))
			);

			Add(
				ObjectCreationFlags.None,
				"System",
				"DateTime",

				AddArg(ArgFlags.Positive),
				AddArg(ArgFlags.Positive),
				AddArg(ArgFlags.Positive),
				AddArg(ArgFlags.Index),
				AddArg(ArgFlags.Index),
				AddArg(ArgFlags.Index),
				AddArg(ArgFlags.Index),
				AddArg(ArgFlags.Skip)
			);

			// The same pairing at nine arguments: a typed Calendar in the eighth position here, an
			// untyped Skip in the next entry.
			Add(
				ObjectCreationFlags.None,
				"System",
				"DateTime",

				AddArg(ArgFlags.Positive),
				AddArg(ArgFlags.Positive),
				AddArg(ArgFlags.Positive),
				AddArg(ArgFlags.Index),
				AddArg(ArgFlags.Index),
				AddArg(ArgFlags.Index),
				AddArg(ArgFlags.Index),
				AddArg(ArgFlags.NotNull, typeof(System.Globalization.Calendar)),
				AddArg(ArgFlags.Skip)
			);

			Add(
				ObjectCreationFlags.None,
				"System",
				"DateTime",

				AddArg(ArgFlags.Positive),
				AddArg(ArgFlags.Positive),
				AddArg(ArgFlags.Positive),
				AddArg(ArgFlags.Index),
				AddArg(ArgFlags.Index),
				AddArg(ArgFlags.Index),
				AddArg(ArgFlags.Index),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip)
			);

			// Decimal takes a non-null int array, recorded as "System" and "Int32[]".
			Add(
				ObjectCreationFlags.None,
				"System",
				"Decimal",

				AddArg(ArgFlags.NotNull, typeof(int[]))
			);

			// SqlCommand from System.Data.SqlClient leaves its first argument untyped and marks it
			// SqlInjectionTarget; there are entries for one to four arguments.
			Add(
				ObjectCreationFlags.None,
				"System.Data.SqlClient",
				"SqlCommand",

				AddArg(ArgFlags.SqlInjectionTarget)
			);

			Add(
				ObjectCreationFlags.None,
				"System.Data.SqlClient",
				"SqlCommand",

				AddArg(ArgFlags.SqlInjectionTarget),
				AddArg(ArgFlags.Skip)
			);

			Add(
				ObjectCreationFlags.None,
				"System.Data.SqlClient",
				"SqlCommand",

				AddArg(ArgFlags.SqlInjectionTarget),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip)
			);

			Add(
				ObjectCreationFlags.None,
				"System.Data.SqlClient",
				"SqlCommand",

				AddArg(ArgFlags.SqlInjectionTarget),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip)
			);


			// The provider command classes below repeat this shape under their own namespaces: the
			// first argument is SqlInjectionTarget and the rest are skipped. SqliteCommand and
			// MySqlCommand cover one to three arguments.
			Add(
				ObjectCreationFlags.None,
				"Microsoft.Data.Sqlite",
				"SqliteCommand",

				AddArg(ArgFlags.SqlInjectionTarget)
			);

			Add(
				ObjectCreationFlags.None,
				"Microsoft.Data.Sqlite",
				"SqliteCommand",

				AddArg(ArgFlags.SqlInjectionTarget),
				AddArg(ArgFlags.Skip)
			);

			Add(
				ObjectCreationFlags.None,
				"Microsoft.Data.Sqlite",
				"SqliteCommand",

				AddArg(ArgFlags.SqlInjectionTarget),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip)
			);


			Add(
				ObjectCreationFlags.None,
				"MySql.Data.MySqlClient",
				"MySqlCommand",

				AddArg(ArgFlags.SqlInjectionTarget)
			);

			Add(
				ObjectCreationFlags.None,
				"MySql.Data.MySqlClient",
				"MySqlCommand",

				AddArg(ArgFlags.SqlInjectionTarget),
				AddArg(ArgFlags.Skip)
			);

			Add(
				ObjectCreationFlags.None,
				"MySql.Data.MySqlClient",
				"MySqlCommand",

				AddArg(ArgFlags.SqlInjectionTarget),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip)
			);

			// NpgsqlCommand has one-, two- and four-argument entries.
			Add(
				ObjectCreationFlags.None,
				"Npgsql",
				"NpgsqlCommand",

				AddArg(ArgFlags.SqlInjectionTarget)
			);

			Add(
				ObjectCreationFlags.None,
				"Npgsql",
				"NpgsqlCommand",

				AddArg(ArgFlags.SqlInjectionTarget),
				AddArg(ArgFlags.Skip)
			);

			Add(
				ObjectCreationFlags.None,
				"Npgsql",
				"NpgsqlCommand",

				AddArg(ArgFlags.SqlInjectionTarget),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip)
			);

			// OracleCommand has one- and two-argument entries.
			Add(
				ObjectCreationFlags.None,
				"Oracle.ManagedDataAccess.Client",
				"OracleCommand",

				AddArg(ArgFlags.SqlInjectionTarget)
			);

			Add(
				ObjectCreationFlags.None,
				"Oracle.ManagedDataAccess.Client",
				"OracleCommand",

				AddArg(ArgFlags.SqlInjectionTarget),
				AddArg(ArgFlags.Skip)
			);

			// Same class name as the System.Data.SqlClient entries above, listed separately under
			// its own namespace with one to four arguments.
			Add(
				ObjectCreationFlags.None,
				"Microsoft.Data.SqlClient",
				"SqlCommand",

				AddArg(ArgFlags.SqlInjectionTarget)
			);

			Add(
				ObjectCreationFlags.None,
				"Microsoft.Data.SqlClient",
				"SqlCommand",

				AddArg(ArgFlags.SqlInjectionTarget),
				AddArg(ArgFlags.Skip)
			);

			Add(
				ObjectCreationFlags.None,
				"Microsoft.Data.SqlClient",
				"SqlCommand",

				AddArg(ArgFlags.SqlInjectionTarget),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip)
			);

			Add(
				ObjectCreationFlags.None,
				"Microsoft.Data.SqlClient",
				"SqlCommand",

				AddArg(ArgFlags.SqlInjectionTarget),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip)
			);

			// SqlDataAdapter has a single two-argument entry whose first argument is
			// SqlInjectionTarget.
			Add(
				ObjectCreationFlags.None,
				"System.Data.SqlClient",
				"SqlDataAdapter",

				AddArg(ArgFlags.SqlInjectionTarget),
				AddArg(ArgFlags.Skip)
			);


			// Connection-string arguments are typed string and marked ConfigurationAttackTarget,
			// here and for SqlConnection, OdbcConnection, OleDbConnection and
			// ConnectionStringSettings.
			Add(
				ObjectCreationFlags.None,
				"System.Data.SqlClient",
				"SqlConnectionStringBuilder",

				AddArg(ArgFlags.ConfigurationAttackTarget, typeof(string))
			);

			Add(ObjectCreationFlags.None, "System.Data.SqlClient",
				"SqlConnection",

				AddArg(ArgFlags.ConfigurationAttackTarget, typeof(string))
			);

			Add(ObjectCreationFlags.None, "System.Data.SqlClient",
				"SqlConnection",

				AddArg(ArgFlags.ConfigurationAttackTarget, typeof(string)),
				AddArg(ArgFlags.Skip)
			);

			// OdbcCommand, and OleDbCommand below, cover one to three arguments with the command
			// text first.
			Add(
				ObjectCreationFlags.None,
				"System.Data.Odbc",
				"OdbcCommand",
				
				AddArg(ArgFlags.SqlInjectionTarget)
			);

			Add(
				ObjectCreationFlags.None,
				"System.Data.Odbc",
				"OdbcCommand",

				AddArg(ArgFlags.SqlInjectionTarget),
				AddArg(ArgFlags.Skip)
			);

			Add(
				ObjectCreationFlags.None,
				"System.Data.Odbc",
				"OdbcCommand",

				AddArg(ArgFlags.SqlInjectionTarget),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip)
			);

			Add(ObjectCreationFlags.None,
				"System.Data.Odbc",
				"OdbcConnection",

				AddArg(ArgFlags.ConfigurationAttackTarget, typeof(string))
			);

			Add(
				ObjectCreationFlags.None,
				"System.Data.OleDb",
				"OleDbCommand",

				AddArg(ArgFlags.SqlInjectionTarget)
			);

			Add(
				ObjectCreationFlags.None,
				"System.Data.OleDb",
				"OleDbCommand",

				AddArg(ArgFlags.SqlInjectionTarget),
				AddArg(ArgFlags.Skip)
			);

			Add(
				ObjectCreationFlags.None,
				"System.Data.OleDb",
				"OleDbCommand",

				AddArg(ArgFlags.SqlInjectionTarget),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip)
			);

			Add(ObjectCreationFlags.None, "System.Data.OleDb",
				"OleDbConnection",

				AddArg(ArgFlags.ConfigurationAttackTarget, typeof(string))
			);

			// Uri entries take a string alone or followed by one skipped argument, or a base Uri
			// followed by a Uri or a string. Every typed position is an ObjectCreationInfector.
			Add(ObjectCreationFlags.None, "System",
			"Uri",

				AddArg(ArgFlags.ObjectCreationInfector, typeof(string))
			);

			Add(ObjectCreationFlags.None, "System",
			"Uri",

				AddArg(ArgFlags.ObjectCreationInfector, typeof(string)),
				AddArg(ArgFlags.Skip)
			);

			// With two arguments, (Uri, Uri) and (Uri, string) differ only in the type recorded
			// for the second position.
			Add(ObjectCreationFlags.None, "System",
			"Uri",

				AddArg(ArgFlags.ObjectCreationInfector, typeof(Uri)),
				AddArg(ArgFlags.ObjectCreationInfector, typeof(Uri))
			);

			Add(ObjectCreationFlags.None, "System",
			"Uri",

				AddArg(ArgFlags.ObjectCreationInfector, typeof(Uri)),
				AddArg(ArgFlags.ObjectCreationInfector, typeof(string))
			);

			Add(ObjectCreationFlags.None, "System",
			"Uri",

				AddArg(ArgFlags.ObjectCreationInfector, typeof(Uri)),
				AddArg(ArgFlags.ObjectCreationInfector, typeof(string)),
				AddArg(ArgFlags.Skip)
			);

			// UriBuilder: one untyped argument, marked ObjectCreationInfector.
			Add(ObjectCreationFlags.None, "System",
			"UriBuilder",

				AddArg(ArgFlags.ObjectCreationInfector)
			);

			// XmlTextReader entries depend on argument types: a string, Stream or TextReader comes
			// first. Two-argument forms such as (string, Stream) and (string, TextReader) have the
			// same count and differ only in the typed second argument.
			Add(
				ObjectCreationFlags.None,
				"System.Xml",
				"XmlTextReader",

				AddArg(ArgFlags.NotNull | ArgFlags.ObjectCreationInfector, typeof(string))
			);

			Add(ObjectCreationFlags.None, "System.Xml",
				"XmlTextReader",

				AddArg(ArgFlags.NotNull | ArgFlags.ObjectCreationInfector, typeof(Stream))
			);

			Add(ObjectCreationFlags.None, "System.Xml",
				"XmlTextReader",

				AddArg(ArgFlags.NotNull | ArgFlags.ObjectCreationInfector, typeof(TextReader))
			);

			Add(ObjectCreationFlags.None, "System.Xml",
				"XmlTextReader",

				AddArg(ArgFlags.NotNull | ArgFlags.ObjectCreationInfector, typeof(string)),
				AddArg(ArgFlags.Skip)
			);

			Add(ObjectCreationFlags.None, "System.Xml",
				"XmlTextReader",

				AddArg(ArgFlags.NotNull | ArgFlags.ObjectCreationInfector, typeof(string)),
				AddArg(ArgFlags.NotNull | ArgFlags.ObjectCreationInfector, typeof(Stream))
			);

			Add(ObjectCreationFlags.None, "System.Xml",
				"XmlTextReader",

				AddArg(ArgFlags.NotNull | ArgFlags.ObjectCreationInfector, typeof(string)),
				AddArg(ArgFlags.NotNull | ArgFlags.ObjectCreationInfector, typeof(TextReader))
			);

			Add(ObjectCreationFlags.None, "System.Xml",
				"XmlTextReader",

				AddArg(ArgFlags.NotNull | ArgFlags.ObjectCreationInfector, typeof(Stream)),
				AddArg(ArgFlags.Skip)
			);

			Add(ObjectCreationFlags.None, "System.Xml",
				"XmlTextReader",

				AddArg(ArgFlags.NotNull | ArgFlags.ObjectCreationInfector, typeof(TextReader)),
				AddArg(ArgFlags.Skip)
			);

			Add(ObjectCreationFlags.None, "System.Xml",
				"XmlTextReader",

				AddArg(ArgFlags.NotNull | ArgFlags.ObjectCreationInfector, typeof(string)),
				AddArg(ArgFlags.NotNull | ArgFlags.ObjectCreationInfector, typeof(Stream)),
				AddArg(ArgFlags.Skip)
			);

			Add(ObjectCreationFlags.None, "System.Xml",
				"XmlTextReader",

				AddArg(ArgFlags.NotNull | ArgFlags.ObjectCreationInfector, typeof(string)),
				AddArg(ArgFlags.NotNull | ArgFlags.ObjectCreationInfector, typeof(TextReader)),
				AddArg(ArgFlags.Skip)
			);

			// The second argument is typed XmlNodeType, recorded as "System.Xml" and
			// "XmlNodeType", although its flag is Skip.
			Add(ObjectCreationFlags.None, "System.Xml",
				"XmlTextReader",

				AddArg(ArgFlags.NotNull | ArgFlags.ObjectCreationInfector, typeof(string)),
				AddArg(ArgFlags.Skip, typeof(System.Xml.XmlNodeType)),
				AddArg(ArgFlags.Skip)
			);

			Add(ObjectCreationFlags.None, "System.Xml",
				"XmlTextReader",

				AddArg(ArgFlags.NotNull | ArgFlags.ObjectCreationInfector, typeof(Stream)),
				AddArg(ArgFlags.Skip, typeof(System.Xml.XmlNodeType)),
				AddArg(ArgFlags.Skip)
			);

			// XmlValidatingReader: a non-null XmlReader alone, or a string or Stream followed by
			// XmlNodeType and one skipped position.
			Add(ObjectCreationFlags.None, "System.Xml",
				"XmlValidatingReader",

				AddArg(ArgFlags.NotNull | ArgFlags.ObjectCreationInfector, typeof(System.Xml.XmlReader))
			);

			Add(ObjectCreationFlags.None, "System.Xml",
				"XmlValidatingReader",

				AddArg(ArgFlags.NotNull | ArgFlags.ObjectCreationInfector, typeof(string)),
				AddArg(ArgFlags.Skip, typeof(System.Xml.XmlNodeType)),
				AddArg(ArgFlags.Skip)
			);

			Add(ObjectCreationFlags.None, "System.Xml",
				"XmlValidatingReader",

				AddArg(ArgFlags.NotNull | ArgFlags.ObjectCreationInfector, typeof(Stream)),
				AddArg(ArgFlags.Skip, typeof(System.Xml.XmlNodeType)),
				AddArg(ArgFlags.Skip)
			);

			// HttpCookie: in the two-argument form only the second string carries
			// CookieInjectionTarget; the first is only NotNull.
			Add(ObjectCreationFlags.None, "System.Web",
				"HttpCookie",

					AddArg(ArgFlags.NotNull | ArgFlags.ObjectCreationInfector | ArgFlags.CookieInjectionTarget, typeof(string))
			);

			Add(ObjectCreationFlags.None, "System.Web",
				"HttpCookie",

					AddArg(ArgFlags.NotNull, typeof(string)),
					AddArg(ArgFlags.NotNull | ArgFlags.ObjectCreationInfector | ArgFlags.CookieInjectionTarget, typeof(string))
			);

			// System.Net.Cookie marks every string argument (two, three or four of them) as
			// NotNull, ObjectCreationInfector and CookieInjectionTarget.
			Add(ObjectCreationFlags.None, "System.Net",
				"Cookie",

					AddArg(ArgFlags.NotNull | ArgFlags.ObjectCreationInfector | ArgFlags.CookieInjectionTarget, typeof(string)),
					AddArg(ArgFlags.NotNull | ArgFlags.ObjectCreationInfector | ArgFlags.CookieInjectionTarget, typeof(string))
			);

			Add(ObjectCreationFlags.None, "System.Net",
				"Cookie",

					AddArg(ArgFlags.NotNull | ArgFlags.ObjectCreationInfector | ArgFlags.CookieInjectionTarget, typeof(string)),
					AddArg(ArgFlags.NotNull | ArgFlags.ObjectCreationInfector | ArgFlags.CookieInjectionTarget, typeof(string)),
					AddArg(ArgFlags.NotNull | ArgFlags.ObjectCreationInfector | ArgFlags.CookieInjectionTarget, typeof(string))
			);

			Add(ObjectCreationFlags.None, "System.Net",
				"Cookie",

					AddArg(ArgFlags.NotNull | ArgFlags.ObjectCreationInfector | ArgFlags.CookieInjectionTarget, typeof(string)),
					AddArg(ArgFlags.NotNull | ArgFlags.ObjectCreationInfector | ArgFlags.CookieInjectionTarget, typeof(string)),
					AddArg(ArgFlags.NotNull | ArgFlags.ObjectCreationInfector | ArgFlags.CookieInjectionTarget, typeof(string)),
					AddArg(ArgFlags.NotNull | ArgFlags.ObjectCreationInfector | ArgFlags.CookieInjectionTarget, typeof(string))
			);

			// ProcessStartInfo marks the first argument FilePath and ObjectCreationInfector but
			// not NotNull. The two-argument form adds ObjectCreationInfector on the second.
			Add(
				ObjectCreationFlags.None,
				"System.Diagnostics",
				"ProcessStartInfo",

					AddArg(ArgFlags.FilePath | ArgFlags.ObjectCreationInfector)
			);

			Add(ObjectCreationFlags.None,
				"System.Diagnostics",
				"ProcessStartInfo",

					AddArg(ArgFlags.FilePath | ArgFlags.ObjectCreationInfector),
					AddArg(ArgFlags.ObjectCreationInfector)
			);
			
			// JsonResult's single argument combines IgnoreNext with ExposesSensitiveData;
			// ObjectResult below carries ExposesSensitiveData alone.
			Add(ObjectCreationFlags.None,
				"Microsoft.AspNetCore.Mvc",
				"JsonResult",
				
				AddArg(ArgFlags.IgnoreNext | ArgFlags.ExposesSensitiveData)
			);
			
			Add(ObjectCreationFlags.None,
				"Microsoft.AspNetCore.Mvc",
				"ObjectResult",
				
				AddArg(ArgFlags.ExposesSensitiveData)
			);
			
			// ControllerContext: one untyped non-null argument.
			Add(ObjectCreationFlags.None, "Microsoft.AspNetCore.Mvc",
				"ControllerContext",

				AddArg(ArgFlags.NotNull)
			);
			
			// ModelStateDictionary has two one-argument entries. This one is typed, through
			// strings, as ModelStateDictionary itself and is tried first; the next is untyped and
			// marked Index.
			Add(ObjectCreationFlags.None, "Microsoft.AspNetCore.Mvc.ModelBinding",
				"ModelStateDictionary",

				AddArg(ArgFlags.NotNull, "Microsoft.AspNetCore.Mvc.ModelBinding", "ModelStateDictionary")
			);
			
			Add(ObjectCreationFlags.None, "Microsoft.AspNetCore.Mvc.ModelBinding",
				"ModelStateDictionary",

				AddArg(ArgFlags.Index)
			);
			
			// CorsPolicyBuilder takes either a typed non-null CorsPolicy or, in the next entry, a
			// single position flagged Params and NotNull.
			Add(ObjectCreationFlags.None,
				"Microsoft.AspNetCore.Cors.Infrastructure",
				"CorsPolicyBuilder",

				AddArg(ArgFlags.NotNull, "Microsoft.AspNetCore.Cors.Infrastructure", "CorsPolicy")
			);
			
			Add(ObjectCreationFlags.None,
				"Microsoft.AspNetCore.Cors.Infrastructure",
				"CorsPolicyBuilder",

				AddArg(ArgFlags.Params | ArgFlags.NotNull)
			);
			
			// UserManager: nine arguments, and only the first is marked NotNull.
			Add(ObjectCreationFlags.None, "Microsoft.AspNetCore.Identity",
				"UserManager",
				
				AddArg(ArgFlags.NotNull),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip)
			);
			
			// SignInManager: six arguments, with the first three marked NotNull.
			Add(ObjectCreationFlags.None, "Microsoft.AspNetCore.Identity",
				"SignInManager",
				
				AddArg(ArgFlags.NotNull),
				AddArg(ArgFlags.NotNull),
				AddArg(ArgFlags.NotNull),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip)
			);


			// DirectorySearcher marks the filter string LDAPITarget. Where a DirectoryEntry, named
			// by strings, comes first, the filter moves to the second position. At two and three
			// arguments, the entry-first and filter-first variants have the same count and differ
			// by position types.
			Add(ObjectCreationFlags.None,
				"System.DirectoryServices",
				"DirectorySearcher",

				AddArg(ArgFlags.LDAPITarget, typeof(string))
			);

			Add(ObjectCreationFlags.None,
				"System.DirectoryServices",
				"DirectorySearcher",

				AddArg(ArgFlags.Skip, "System.DirectoryServices", "DirectoryEntry"),
				AddArg(ArgFlags.LDAPITarget, typeof(string))
			);

			Add(ObjectCreationFlags.None,
				"System.DirectoryServices",
				"DirectorySearcher",

				AddArg(ArgFlags.LDAPITarget, typeof(string)),
				AddArg(ArgFlags.Skip)
			);

			Add(ObjectCreationFlags.None,
				"System.DirectoryServices",
				"DirectorySearcher",

				AddArg(ArgFlags.Skip, "System.DirectoryServices", "DirectoryEntry"),
				AddArg(ArgFlags.LDAPITarget, typeof(string)),
				AddArg(ArgFlags.Skip)
			);

			// Three arguments with the filter first and a SearchScope third, named in the
			// System.DirectoryServices namespace.
			Add(ObjectCreationFlags.None,
				"System.DirectoryServices",
				"DirectorySearcher",

				AddArg(ArgFlags.LDAPITarget, typeof(string)),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip, "System.DirectoryServices", "SearchScope")
			);

			Add(ObjectCreationFlags.None,
				"System.DirectoryServices",
				"DirectorySearcher",

				AddArg(ArgFlags.Skip, "System.DirectoryServices", "DirectoryEntry"),
				AddArg(ArgFlags.LDAPITarget, typeof(string)),
				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.Skip)
			);
			
			// SearchRequest: four arguments, with the filter second and a SearchScope third named
			// in the Protocols namespace, so it is recorded apart from the
			// System.DirectoryServices SearchScope above. The last position is flagged Params.
			Add(ObjectCreationFlags.None,
				"System.DirectoryServices.Protocols",
				"SearchRequest",

				AddArg(ArgFlags.Skip, typeof(string)),
				AddArg(ArgFlags.LDAPITarget, typeof(string)),
				AddArg(ArgFlags.Skip, "System.DirectoryServices.Protocols", "SearchScope"),
				AddArg(ArgFlags.Params)
			);
			
			// KeyValueConfigurationElement: the second, string argument is marked
			// ObjectCreationInfector.
			Add(ObjectCreationFlags.None,
				"System.Configuration",
				"KeyValueConfigurationElement",

				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.ObjectCreationInfector, typeof(string))
			);
			
			// ConnectionStringSettings marks its second, string argument ConfigurationAttackTarget
			// in the two- and three-argument forms.
			Add(ObjectCreationFlags.None,
				"System.Configuration",
				"ConnectionStringSettings",

				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.ConfigurationAttackTarget, typeof(string))
			);
			
			Add(ObjectCreationFlags.None,
				"System.Configuration",
				"ConnectionStringSettings",

				AddArg(ArgFlags.Skip),
				AddArg(ArgFlags.ConfigurationAttackTarget, typeof(string)),
				AddArg(ArgFlags.Skip)
			);
			
			// Because AddTestAnnotations carries the Conditional attribute, the compiler drops
			// this call when DEBUG is not defined, so those builds contain none of the test
			// entries. Where it is kept, the test entries come after all library entries and
			// before the Unity ones.
			AddTestAnnotations();

			// Not conditional, so the Unity entries are appended last in every build.
			AddUnityAnnotations();
		}
		
		/// <summary>
		/// The attribute works at the call site: the method body is still compiled, but calls to it
		/// are kept only where DEBUG is defined.
		/// </summary>
		[Conditional("DEBUG")]
		static void AddTestAnnotations()
		{
			// Test fixtures, all with TaintedDataSource. This one puts Format, Regex and Index on
			// three string-typed positions, followed by one Skip.
			Add(ObjectCreationFlags.TaintedDataSource, "BelraVex.ObmeRix.Analyzer.Artifacts.UnitTests",
				"ConstructorAnnotationTestClass1",

				AddArg(ArgFlags.Format | ArgFlags.NotNull, typeof(string)),
				AddArg(ArgFlags.Regex, typeof(string)),
				AddArg(ArgFlags.Index, typeof(string)),
				AddArg(ArgFlags.Skip)
			);
			
			// The second argument is untyped and flagged IgnoreNext.
			Add(ObjectCreationFlags.TaintedDataSource, "BelraVex.ObmeRix.Analyzer.Artifacts.UnitTests",
				"ConstructorAnnotationTestClass2",

				AddArg(ArgFlags.NotNull, typeof(string)),
				AddArg(ArgFlags.IgnoreNext)
			);
			
			// Array-typed positions, recorded as "Int32[]" and "String[]" in the "System"
			// namespace.
			Add(ObjectCreationFlags.TaintedDataSource, "BelraVex.ObmeRix.Analyzer.Artifacts.UnitTests",
				"ConstructorAnnotationTestClass3",

				AddArg(ArgFlags.NotNull, typeof(int[])),
				AddArg(ArgFlags.Regex, typeof(string[]))
			);
			
			// The params array is empty, so the creation flag is this entry's only content.
			Add(ObjectCreationFlags.TaintedDataSource, "BelraVex.ObmeRix.Analyzer.Artifacts.UnitTests",
				"ConstructorAnnotationTestClass4"
			);
			
			// The same argument list as ConstructorAnnotationTestClass3, under another owner
			// class.
			Add(ObjectCreationFlags.TaintedDataSource, "BelraVex.ObmeRix.Analyzer.Artifacts.UnitTests",
				"ConstructorAnnotationTestClass5",

				AddArg(ArgFlags.NotNull, typeof(int[])),
				AddArg(ArgFlags.Regex, typeof(string[]))
			);
		}
		
		/// <summary>
		/// Unity types are never named with typeof here; every typed position uses the two-string
		/// AddArg overload.
		/// </summary>
		static void AddUnityAnnotations()
		{
			// Material takes either a Shader or another Material as a single non-null argument.
			// With equal counts, only the named parameter type separates the two entries.
			Add(ObjectCreationFlags.None, "UnityEngine",
				"Material",

				AddArg(ArgFlags.NotNull, "UnityEngine", "Shader")
			);
			
			Add(ObjectCreationFlags.None, "UnityEngine",
				"Material",

				AddArg(ArgFlags.NotNull, "UnityEngine", "Material")
			);
			
			// SerializedObject takes a non-null UnityEngine.Object, alone or followed by one
			// skipped argument. The owner is in UnityEditor while the argument type is in
			// UnityEngine.
			Add(ObjectCreationFlags.None, "UnityEditor",
				"SerializedObject",

				AddArg(ArgFlags.NotNull, "UnityEngine", "Object")
			);
			
			Add(ObjectCreationFlags.None, "UnityEditor",
				"SerializedObject",

				AddArg(ArgFlags.NotNull, "UnityEngine", "Object"),
				AddArg(ArgFlags.Skip)
			);
		}
	}
}
