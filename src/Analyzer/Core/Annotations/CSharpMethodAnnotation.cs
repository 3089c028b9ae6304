/*
 * Describes one method that analysis rules look for, and decides whether a Roslyn method symbol or
 * call syntax matches it. The description is made of flags, an optional return-type annotation, an
 * optional namespace, class and method name, and per-argument annotations. A null name or return
 * annotation acts as a wildcard. EqualsOwnerMethod checks the containing type.
 * EqualsSigantureMethod checks the return type, the name and the parameters of a resolved symbol.
 * The two EqualsSigantureMethodWithNoSymbol overloads apply weaker checks taken from invocation or
 * member-access syntax. Copies get their own argument list but keep the flags and names.
 */
using System.Collections.Generic;
using System.Linq;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace BelraVex.ObmeRix.Analyzer.Core.Annotations
{
	public class CSharpMethodAnnotation : AnnotationContainingArgumentsBase
	{
		public CSharpMethodReturnTypeAnnotation ReturnValue { get; }
		/// <summary>
		/// Holds the flags given to the constructor, plus IsFormat when any argument annotation is
		/// marked Format, so IsFormat can be true even if the caller never passed it.
		/// </summary>
		private MethodFlags Annotation { get; }
		public string MethodName { get; }

		/// <summary>
		/// Every flag property below goes through AreEqualFlags, so each one is true only when all
		/// bits of that flag value are set in Annotation.
		/// </summary>
		public bool IsGetValueBeSureToUse => AreEqualFlags(MethodFlags.UseReturn);

		public bool IsFormat => AreEqualFlags(MethodFlags.IsFormat);

		public bool IsControlNotReturned => AreEqualFlags(MethodFlags.ControlNotReturned);

		public bool IsReentrant => AreEqualFlags(MethodFlags.IsReentrant);

		public bool IsNotReentrant => AreEqualFlags(MethodFlags.IsNotReentrant);

		public bool IsImmutableState => AreEqualFlags(MethodFlags.IsImmutableState);

		public bool IsNotImmutableState => AreEqualFlags(MethodFlags.IsNotImmutableState);

		public bool AddsDataToCaller => AreEqualFlags(MethodFlags.AddsDataToCaller);

		public bool CreatesInternalDataSnapshot => AreEqualFlags(MethodFlags.CreatesInternalStateSnapshot);

		public bool IsThreadSync => AreEqualFlags(MethodFlags.ThreadSync);

		public bool Disposing => AreEqualFlags(MethodFlags.Disposing);

		public bool CanBeUsedAfterDispose => AreEqualFlags(MethodFlags.CanBeUsedAfterDispose);

		public bool IsReturnsInternal => AreEqualFlags(MethodFlags.IsReturnsInternal);

		public bool IsReturnsNewValue => AreEqualFlags(MethodFlags.IsReturnsNewValue);

		public bool IsExternalModification => AreEqualFlags(MethodFlags.IsExternalModification);

		public bool IsAssertTrue => AreEqualFlags(MethodFlags.IsAssertTrue);

		public bool IsAssertFalse => AreEqualFlags(MethodFlags.IsAssertFalse);

		public bool IsAssertNull => AreEqualFlags(MethodFlags.IsAssertNull);

		public bool IsAssertNotNull => AreEqualFlags(MethodFlags.IsAssertNotNull);

		public bool IsAssertFail => AreEqualFlags(MethodFlags.IsAssertFail);

		public bool IsHaltMethod => AreEqualFlags(MethodFlags.IsHaltMethod);

		public bool IsUnspecifiedValidation => AreEqualFlags(MethodFlags.IsUnspecifiedValidation);

		public bool CallerIsXMLParser => AreEqualFlags(MethodFlags.CallerIsXMLParser);

		public bool IsArgIndifferent => AreEqualFlags(MethodFlags.ArgIndifferent);

		public bool EmptyCollectionException => AreEqualFlags(MethodFlags.EmptyCollectionException);

		public bool FormForwardSection => AreEqualFlags(MethodFlags.FormForwardSection);

		public bool FormBackwardSection => AreEqualFlags(MethodFlags.FormBackwardSection);

		public bool IsDestructionOfUnityObject => AreEqualFlags(MethodFlags.IsDestructionOfUnityObject);

		public bool ImmediateCollectionProcessing => AreEqualFlags(MethodFlags.ImmediateCollectionProcessing);

		public bool DefferedCollectionProcessing => AreEqualFlags(MethodFlags.DefferedCollectionProcessing);

		public bool ModifiesCollection => AreEqualFlags(MethodFlags.ModifiesCollection);

		public bool PossibleWrongExpectedReturnValue => AreEqualFlags(MethodFlags.PossibleWrongExpectedReturnValue);

		public CSharpMethodAnnotation(
			CSharpMethodReturnTypeAnnotation returnType,
			MethodFlags methodAnnotationFlags,
			string namespaceName,
			string className,
			string methodName,
			params CSharpMethodArgumentAnnotation[] methodArgumentAnnotations
		)
		: base(namespaceName, className, methodArgumentAnnotations)
		{
			ReturnValue = returnType;
			MethodName = methodName;
			Annotation = methodAnnotationFlags;

			// Each argument annotation is re-wrapped with its zero-based position i, so argument 0
			// matches the first parameter. Any Format argument also lifts IsFormat onto the
			// method.
			for (int i = 0; i < methodArgumentAnnotations.Length; i++)
			{
				var currentArgument = methodArgumentAnnotations[i];
				if (currentArgument.Format)
					Annotation |= MethodFlags.IsFormat;

				Arguments.Add(new CSharpMethodArgumentAnnotation(i, currentArgument));
			}
		}

		/// <summary>
		/// Null name parts print as "*". For example, null namespace and class with MethodName Foo
		/// gives "&lt;flags&gt;. *.*.Foo".
		/// </summary>
		public override string ToString()
			=> $"{Annotation}. {NamespaceName ?? "*"}.{ClassName ?? "*"}.{MethodName ?? "*"}";

		public CSharpMethodAnnotation ShallowCopy()
		{
			// MemberwiseClone copies only references, so Arguments is replaced with a new list.
			// Adding or removing items on the copy then leaves the original's list alone, though
			// the argument objects themselves are shared.
			var result = (CSharpMethodAnnotation)MemberwiseClone();
			result.Arguments = Arguments.ToList();
			return result;
		}

		public override AnnotationContainingArgumentsBase ShallowCopyWithNewArguments(IEnumerable<CSharpMethodArgumentAnnotation> arguments)
		{
			var result = (CSharpMethodAnnotation)MemberwiseClone();
			// ToList materialises the supplied sequence once, so later changes to the source
			// enumerable don't reach this copy.
			result.Arguments = arguments.ToList();
			return result;
		}

		/// <summary>
		/// A null type never matches. When both NamespaceName and ClassName are null, any non-null
		/// type matches.
		/// </summary>
		public bool EqualsOwnerMethod(SemanticModelAdapter model, ITypeSymbol typeSymbol)
		{
			if (typeSymbol is null)
				return false;

			if (NamespaceName != null || ClassName != null)
			{
				// методы унаследованные от классов, к которым нет доступа не ищутся
				if (AreEqualFlags(MethodFlags.NotLookToSubclass))
				{
					// Exact mode compares the cached namespace string and the simple type name, so
					// a derived type with another name is rejected.
					if (NamespaceName != null)
						if (typeSymbol.ContainingNamespace is null ||
							!NamespaceName.Equals(typeSymbol.ContainingNamespace.GetCachedSymbolString()))
							return false;

					if (ClassName != null)
						if (!ClassName.Equals(typeSymbol.Name))
							return false;
				}
				else if (!typeSymbol.IsSubclassOf(model, NamespaceName, ClassName, checkBaseItselfToo: true))
					return false;
			}

			return true;
		}

		private bool CheckArgType(SemanticModelAdapter model, CSharpMethodArgumentAnnotation annotArg,
			IParameterSymbol parameterSymbol)
		{
			var parameterType = parameterSymbol.Type;

			// искать класс, указанный в аннотации, а не унаследованный от него
			if (annotArg.AreEqualFlags(ArgFlags.NotLookToSubclass))
			{
				string? @namespace, className;
				// For arrays, the FullName result is split on dots: everything before the last
				// segment becomes the namespace and the last segment becomes the class name. So
				// A.B.C gives namespace A.B and class C, and a name with no dot gives an empty
				// namespace.
				if (parameterType is IArrayTypeSymbol { Kind: SymbolKind.ArrayType } ts)
				{
					var splittedType = ts.FullName().Split('.');

					@namespace = string.Join(".", splittedType.Take(splittedType.Length - 1));
					className = splittedType.Last();
				}
				else
				{
					// A missing containing namespace leaves @namespace null, and any non-null
					// annotation namespace then fails Equals.
					@namespace = parameterType.ContainingNamespace?.GetCachedSymbolString();
					className = parameterType.Name;
				}

				if (annotArg.NamespaceName != null)
					if (!annotArg.NamespaceName.Equals(@namespace))
						return false;

				if (annotArg.ClassName != null)
					if (!annotArg.ClassName.Equals(className))
						return false;
			}
			// может быть унаследованный класс, тогда uint==12, где 12 - int
			else if (!parameterType.IsSubclassOf(model, annotArg.NamespaceName, annotArg.ClassName))
				return false;

			return true;
		}

		private bool CheckMatchingParameterFlags(CSharpMethodArgumentAnnotation annotArg, IParameterSymbol parameterSymbol)
		{
			// RefOrOut accepts only Ref or Out parameters, so an in parameter fails here.
			if (annotArg.RefOrOut)
			{
				var kind = parameterSymbol.RefKind;
				if (!kind.Equals(Microsoft.CodeAnalysis.RefKind.Ref) &&
					!kind.Equals(Microsoft.CodeAnalysis.RefKind.Out))
					return false;
			}

			// Params must agree in both directions: a params parameter without a Params annotation
			// fails too.
			if (annotArg.Params != parameterSymbol.IsParams)
				return false;

			return true;
		}

		/// <summary>
		/// Checks run in order: return type, non-empty name, MethodName, then ArgIndifferent, which
		/// skips all parameter checks.
		/// </summary>
		public bool EqualsSigantureMethod(SemanticModelAdapter model, IMethodSymbol methodSymbol)
		{
			// проверка возвращаемого значения
			if (!CheckReturnType(model, methodSymbol.ReturnType))
				return false;

			// проверки сверки сигнатуры
			if (string.IsNullOrEmpty(methodSymbol.Name))
				return false;
			if (MethodName != null)
				if (!MethodName.Equals(methodSymbol.Name))
					return false;

			if (AreEqualFlags(MethodFlags.ArgIndifferent))
				return true;

			// проверка аргументов
			var parameters = methodSymbol.Parameters;
			var arguments = Arguments;
			// Extra annotation arguments beyond the parameter count are allowed only when the last
			// one carries IgnoreNext.
			if (arguments.Count > parameters.Length && !arguments[^1].AreEqualFlags(ArgFlags.IgnoreNext))
				return false;

			for (int i = 0; i < parameters.Length; i++)
			{
				// Fewer annotation arguments than parameters fails, unless an earlier IgnoreNext
				// argument has already returned true.
				if (i > arguments.Count - 1)
					return false;
				// An IgnoreNext argument still has its type checked before the loop stops, but its
				// ref and params flags are not. For example, annotation [int, IgnoreNext] against
				// (int, string, bool) checks int, then checks the second annotation against
				// string, then returns true.
				if (!CheckArgType(model, arguments[i], parameters[i]))
					return false;
				if (arguments[i].AreEqualFlags(ArgFlags.IgnoreNext))
					return true;
				if (!CheckMatchingParameterFlags(arguments[i], parameters[i]))
					return false;
			}

			return true;
		}

		private bool CheckReturnType(SemanticModelAdapter model, ITypeSymbol? currentReturnType)
		{
			// A null ReturnValue accepts any return type, including a null one.
			if (ReturnValue != null)
			{
				// Void must match on both sides first. A null currentReturnType counts as not
				// void, so it fails an annotation of System.Void.
				bool annotationReturnIsVoid = ReturnValue.NamespaceName == "System" && ReturnValue.ClassName == "Void";
				bool symbolReturnIsVoid = currentReturnType?.FullName() == typeof(void).ToString();
				if (annotationReturnIsVoid != symbolReturnIsVoid)
					return false;

				// должен быть класс за который был зацеплен аннотацией
				if (ReturnValue.AreEqualFlags(ReturnFlags.NotLookToSubclass))
				{
					// In exact mode a null return type compares as null and fails any non-null
					// name.
					if (ReturnValue.NamespaceName != null)
						if (!ReturnValue.NamespaceName.Equals(currentReturnType?.ContainingNamespace?.GetCachedSymbolString()))
							return false;
					if (ReturnValue.ClassName != null)
						if (!ReturnValue.ClassName.Equals(currentReturnType?.Name))
							return false;
				}
				// может быть любой унаследованный возвращаемый класс
				else if (ReturnValue.NamespaceName != null ||
						 ReturnValue.ClassName != null)
				{
					if (currentReturnType is null ||
						!currentReturnType.IsSubclassOf(model, ReturnValue.NamespaceName, ReturnValue.ClassName, checkBaseItselfToo: true))
					{
						return false;
					}
				}
			}

			return true;
		}

		/// <summary>
		/// Without a method symbol, the type of the invocation expression itself stands in for the
		/// return type.
		/// </summary>
		public bool EqualsSigantureMethodWithNoSymbol(SemanticModelAdapter model, InvocationExpressionSyntax node)
		{
			// проверка возвращаемого значения
			if (!CheckReturnType(model, model.GetTypeSymbol(node)))
				return false;

			// Parentheses around the callee are skipped before its name token is read.
			var nodeMethodName = node.Expression.SkipParenthesize().GetTokenName();
			if (nodeMethodName is null)
				return false;

			// проверки сверки сигнатуры
			if (MethodName != null)
				if (!MethodName.Equals(nodeMethodName.ToString()))
					return false;

			if (AreEqualFlags(MethodFlags.ArgIndifferent))
				return true;

			// проверка аргументов
			if (Arguments.Count > 0)
			{
				// Only the first annotation argument's IgnoreNext is looked at here; when set it
				// accepts any argument list.
				if (Arguments[0].AreEqualFlags(ArgFlags.IgnoreNext))
					return true;
			}

			// Argument types aren't examined on this path. After the counts agree, only a call
			// with no arguments against an annotation with no arguments is accepted.
			var nodeArguments = node.ArgumentList.Arguments;
			var count = nodeArguments.Count;
			if (count != Arguments.Count)
				return false;
			return count == 0;
		}
		/// <summary>
		/// ConstructedFrom yields the generic definition, so return and parameter types are the
		/// declared ones (for example T rather than int).
		/// </summary>
		public bool EqualsSigantureMethodWithNoSymbol(SemanticModelAdapter model, MemberAccessExpressionSyntax node)
		{
			// symbol метода обращения
			var methodSymbol = (model.GetSymbol(node) as IMethodSymbol)?.ConstructedFrom;
			if (methodSymbol is null || !CheckReturnType(model, methodSymbol.ReturnType))
				return false;

			// For a generic name the syntax text includes its type arguments, for example
			// Foo<int>.
			if (MethodName != null)
				if (!MethodName.Equals(node.Name.ToString()))
					return false;

			if (AreEqualFlags(MethodFlags.ArgIndifferent))
				return true;

			// проверка аргументов
			int countArg = 0; // счетчик аргументов аннотации
			int countPar = 0; // счетчик параметров метода
			// Parameters and annotation arguments are walked in step. Running out of annotation
			// arguments while parameters remain fails.
			while (countPar < methodSymbol.Parameters.Length)
			{
				if (countArg >= Arguments.Count)
					return false;

				var param = methodSymbol.Parameters[countPar];
				if (Arguments[countArg].AreEqualFlags(ArgFlags.NotLookToSubclass))
				{
					// искать класс, указанный в аннотации, а не унаследованный от него
					if (Arguments[countArg].NamespaceName != null)
						if (!Arguments[countArg].NamespaceName.Equals(param.Type.ContainingNamespace?.GetCachedSymbolString()))
							return false;

					if (Arguments[countArg].ClassName != null)
						if (!Arguments[countArg].ClassName.Equals(param.Type.Name))
							return false;
				}
				// может быть унаследованный класс, тогда uint==12, где 12 - int
				else if (Arguments[countArg].NamespaceName != null ||
						 Arguments[countArg].ClassName != null)
				{
					if (!param.Type.IsSubclassOf(model, Arguments[countArg].NamespaceName, Arguments[countArg].ClassName,
						checkBaseItselfToo: true))
						return false;
				}

				if (Arguments[countArg].RefOrOut)
				{
					// Here any non-None RefKind passes, including in, which is stricter in
					// CheckMatchingParameterFlags.
					if (param.RefKind == Microsoft.CodeAnalysis.RefKind.None)
						return false;
				}

				// A Params annotation ends matching. Remaining parameters go unchecked, and
				// countArg is set to Count so the final test succeeds.
				if (Arguments[countArg].Params)
				{
					countArg = Arguments.Count;
					break;
				}

				countArg++;
				countPar++;
			}

			// Trace: annotation [int, Params] against (int) ends the loop with countArg 1, which
			// equals Count - 1, and Arguments[1].Params holds, so it returns true. Annotation
			// [int] against (int) gives countArg 1 == Count.
			return countArg == Arguments.Count || (countArg == Arguments.Count - 1 && Arguments[countArg].Params);
		}

		/// <summary>
		/// All bits of param must be set, so a combined value requires every flag in it. A zero
		/// value is always true.
		/// </summary>
		public bool AreEqualFlags(MethodFlags param) => (Annotation & param) == param;
	}
}
