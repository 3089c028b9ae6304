/*
 * Answers name-based questions about Roslyn type and method symbols for the analyzer. FullName
 * renders a dotted name string that most other checks compare against. The IsSubclassOf overloads
 * funnel into a string overload that walks the SemanticModelAdapter's base-and-self sequence and
 * matches each entry through CheckTypeSymbol by containing-symbol string and simple name. The
 * symbol-to-symbol overload handles identity, arrays, type parameters and generic arguments itself
 * before falling back to that string check. The remaining helpers walk base types and interfaces,
 * gather inherited methods to find conversion operators, and match methods against textual
 * patterns.
 */
using System.Threading;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

using Microsoft.CodeAnalysis;

namespace BelraVex.ObmeRix.Analyzer.Core.Utils
{
    internal static class TypeSymbolExtensions
    {
        /// <summary>
        /// Implicit is 1 and Explicit is 2, so All is 3; GetConversionOperatorsDefinitions masks
        /// each bit separately.
        /// </summary>
        [Flags]
        public enum ConversionOperatorOfOptions : int
        {
            All = Implicit | Explicit,
            Implicit = 1 << 0,
            Explicit = 1 << 1,
        }

        /// <summary>
        /// Maps C# keyword aliases to CLR full names such as System.Int32, so EqualsDirty patterns
        /// may use either spelling; any other text is compared exactly as written.
        /// </summary>
        private static readonly Dictionary<string, string> _typeAssociations = new()
        {
            ["void"] = typeof(void).FullName,
            ["object"] = typeof(object).FullName,
            ["bool"] = typeof(bool).FullName,
            ["byte"] = typeof(byte).FullName,
            ["sbyte"] = typeof(sbyte).FullName,
            ["short"] = typeof(short).FullName,
            ["int"] = typeof(int).FullName,
            ["long"] = typeof(long).FullName,
            ["ushort"] = typeof(ushort).FullName,
            ["uint"] = typeof(uint).FullName,
            ["ulong"] = typeof(ulong).FullName,
            ["decimal"] = typeof(decimal).FullName,
            ["float"] = typeof(float).FullName,
            ["double"] = typeof(double).FullName,
            ["char"] = typeof(char).FullName,
            ["string"] = typeof(string).FullName
        };

        /// <summary>
        /// True for a Nullable whose only type argument passes IsBaseType, e.g. int? or a nullable
        /// enum; Nullable&lt;Guid&gt; is false, and a symbol that is not an INamedTypeSymbol or has
        /// no type arguments yields null from the chain and so false.
        /// </summary>
        public static bool IsNullableConstructedWithBaseType(this ITypeSymbol typeSymbol)
        {
            if (!TypeUtils.IsNullable(typeSymbol))
                return false;
            var singleTypeArgument = (typeSymbol as INamedTypeSymbol)?.TypeArguments.SingleOrDefault();
            if (singleTypeArgument is null)
                return false;
            return singleTypeArgument.IsBaseType();
        }

        /// <summary>
        /// Counts every enum plus bool, char and the numeric primitives, matched by FullName
        /// string; string and object are not base types here.
        /// </summary>
        public static bool IsBaseType(this ITypeSymbol typeSymbol)
        {
            string fullName = typeSymbol.FullName();
            return typeSymbol.TypeKind == TypeKind.Enum
                || fullName == typeof(bool).FullName
                || fullName == typeof(byte).FullName
                || fullName == typeof(char).FullName
                || fullName == typeof(decimal).FullName
                || fullName == typeof(double).FullName
                || fullName == typeof(float).FullName
                || fullName == typeof(int).FullName
                || fullName == typeof(long).FullName
                || fullName == typeof(sbyte).FullName
                || fullName == typeof(short).FullName
                || fullName == typeof(uint).FullName
                || fullName == typeof(ulong).FullName
                || fullName == typeof(ushort).FullName;
        }

        /// <summary>
        /// Extends IsBaseType with string, Guid, DateTime and TimeSpan; other structs and Nullable
        /// wrappers are rejected.
        /// </summary>
        public static bool IsStandartType(this ITypeSymbol typeSymbol)
        {
            if (typeSymbol.IsBaseType())
                return true;
            string fullName = typeSymbol.FullName();
            return fullName == typeof(string).FullName
                || fullName == typeof(Guid).FullName
                || fullName == typeof(DateTime).FullName
                || fullName == typeof(TimeSpan).FullName
            ;
        }

        /// <summary>
        /// Array ranks are peeled first: for int[][] the loop runs twice, leaving typeSymbol as
        /// Int32 and postFixArray as "[][]", which is appended after the container string, a dot
        /// and Int32. A Nullable becomes its argument's FullName followed by "?", other generic
        /// named types use their cached symbol string, and dynamic returns its bare name.
        /// </summary>
        public static string FullName(this ITypeSymbol typeSymbol)
        {
            if (typeSymbol.Kind == SymbolKind.DynamicType)
                return typeSymbol.Name;

            var postFixArray = string.Empty;

            if (typeSymbol is IArrayTypeSymbol arrayTypeSymbolView)
            {
                var sb = new StringBuilder();
                while (arrayTypeSymbolView != null)
                {
                    typeSymbol = arrayTypeSymbolView.ElementType;
                    _ = sb.Append("[]");
                    arrayTypeSymbolView = arrayTypeSymbolView.ElementType as IArrayTypeSymbol;
                }

                postFixArray = sb.ToString();
            }

            if (typeSymbol is INamedTypeSymbol namedTypeSymbolView)
            {
                if (typeSymbol.Name == "Nullable")
                {
                    if (namedTypeSymbolView.TypeArguments.Length >= 1)
                    {
                        return $"{FullName(namedTypeSymbolView.TypeArguments[0])}?{postFixArray}";
                    }
                }

                if (namedTypeSymbolView.IsGenericType)
                {
                    return namedTypeSymbolView.GetCachedSymbolString() + postFixArray;
                }
            }

            // A symbol without a containing symbol is rendered as Object in System; a container
            // string of "<global namespace>" is dropped so top-level types get no leading dot.
            string name = typeSymbol.ContainingSymbol is null ? "Object" : typeSymbol.Name;
            string container = typeSymbol.ContainingSymbol is null
                ? "System"
                : typeSymbol.ContainingSymbol.GetCachedSymbolString();
            if (container == "<global namespace>")
            {
                container = string.Empty;
            }

            return !string.IsNullOrEmpty(container)
                ? $"{container}.{name + postFixArray}"
                : name + postFixArray;
        }

        /// <summary>
        /// Passes the runtime type's Namespace and Name to the string overload, keeping
        /// checkBaseItselfToo true and isSearchingForObjectCreation false.
        /// </summary>
        public static bool IsSubclassOf(this ITypeSymbol typeSymbol, SemanticModelAdapter model, Type type, bool checkEnumUnderlyingType = true)
        {
            return typeSymbol.IsSubclassOf(model, type.Namespace, type.Name, checkEnumUnderlyingType);
        }

        /// <summary>
        /// With checkBaseItselfToo false only the base types and interfaces count, not the type
        /// itself. An object creation looks for the class whose constructor runs, so with
        /// isSearchingForObjectCreation the interfaces of the type do not count.
        /// </summary>
        public static bool IsSubclassOf(this ITypeSymbol typeSymbol, SemanticModelAdapter model, string? namespaceName, string? className, bool checkEnumUnderlyingType = true,
            bool checkBaseItselfToo = true, bool isSearchingForObjectCreation = false)
        {
            // With checkBaseItselfToo false, a type whose own namespace and name match is rejected
            // unless some later item of the base-and-self sequence (Skip(1) drops the first)
            // matches too; a type that does not match itself continues to the checks below.
            if (typeSymbol is not null && !checkBaseItselfToo
                && CheckTypeSymbol(typeSymbol, namespaceName, className, (val1, val2) => val1.Equals(val2), out _)
                && !model.GetBaseTypesAndSelf(typeSymbol).Skip(1).Any(t => CheckTypeSymbol(t, namespaceName, className, (val1, val2) => val1.Equals(val2), out _)))
            {
                return false;
            }

            // For object creation of a class only the BaseType chain is walked, so interfaces and
            // enum underlying types cannot match; when the chain reaches null without a hit, the
            // answer is true only when the target is System.Object.
            if (isSearchingForObjectCreation && typeSymbol is INamedTypeSymbol { TypeKind: TypeKind.Class } && className is not null)
            {
                for (var current = typeSymbol; current != null; current = current.BaseType)
                {
                    if (CheckTypeSymbol(current, namespaceName, className, (val1, val2) => val1.Equals(val2), out _))
                        return true;
                }
                return namespaceName == typeof(object).Namespace && className == typeof(object).Name;
            }

            return typeSymbol.IsSubclassOf(model, namespaceName, className, (val1, val2) => val1.Equals(val2), checkEnumUnderlyingType);
        }

        public static bool IsSubclassOf(this ITypeSymbol? typeSymbol, SemanticModelAdapter model, ITypeSymbol? typeOtherSymbol, bool ignoreTypeArguments = false)
        {
            // Recursion runs through constraints, array element types and type arguments, so very
            // deep nesting throws InsufficientExecutionStackException rather than overflowing the
            // stack.
            RuntimeHelpers.EnsureSufficientExecutionStack();

            if (typeSymbol is null || typeOtherSymbol is null)
                return false;
            if (typeSymbol.EqualsSymbol(typeOtherSymbol))
                return true;
            // Every type counts as a subclass of dynamic and of System.Object, both detected by
            // FullName text; a null on either side was already rejected.
            if (typeOtherSymbol.FullName() == "dynamic")
                return true;
            if (typeOtherSymbol.FullName() == typeof(object).FullName)
                return true;

            Func<string, string, bool> compareFunc = (val1, val2) => val1.Equals(val2);

            // A type parameter matches when any constraint type does; with no constraints the
            // result is false, because object targets returned true above.
            if (typeSymbol is ITypeParameterSymbol typeParameter)
            {
                return typeParameter.ConstraintTypes.Any(constraintType => constraintType.IsSubclassOf(model, typeOtherSymbol));
            }

            foreach (var curType in model.GetBaseTypesAndSelf(typeSymbol))
            {
                // Two arrays match when their BaseType symbols and element types both match
                // recursively, so string[] against object[] is true because string is a subclass
                // of object.
                if (curType is IArrayTypeSymbol curArray && typeOtherSymbol is IArrayTypeSymbol otherArray)
                {
                    if (curArray.BaseType.IsSubclassOf(model, otherArray.BaseType) && curArray.ElementType.IsSubclassOf(model, otherArray.ElementType))
                    {
                        return true;
                    }

                    continue;
                }

                if (curType is INamedTypeSymbol curNamedType && typeOtherSymbol is INamedTypeSymbol otherNamedType &&
                    curNamedType.IsGenericType && otherNamedType.IsGenericType)
                {
                    bool isContinue = false;
                    // isContinue is CheckTypeSymbol's out flag, true only when both the containing
                    // symbol string and the simple name match the target's, so unrelated generic
                    // definitions in the base chain are skipped.
                    CheckTypeSymbol(curType, otherNamedType.ContainingSymbol?.GetCachedSymbolString() ?? string.Empty, otherNamedType.Name, compareFunc, out isContinue);
                    if (!isContinue)
                        continue;

                    // Arguments are compared only when the arity agrees; ignoreTypeArguments
                    // accepts on name and arity alone, e.g. List<int> against List<string>.
                    if (curNamedType.TypeArguments.Length == otherNamedType.TypeArguments.Length)
                    {
                        if (ignoreTypeArguments)
                        {
                            return true;
                        }
                        for (int i = 0; i < curNamedType.TypeArguments.Length; i++)
                        {
                            // An argument equal to the tested type itself, as in a class deriving
                            // from a generic base over itself, must equal the target's argument by
                            // symbol instead of being checked recursively.
                            if (curNamedType.TypeArguments[i].EqualsSymbol(typeSymbol))
                            {
                                if (!curNamedType.TypeArguments[i].EqualsSymbol(otherNamedType.TypeArguments[i]))
                                {
                                    isContinue = false;
                                    break;
                                }
                                continue;
                            }
                            // Other arguments are checked with this same overload, so List<string>
                            // against List<object> is true because string is a subclass of object.
                            if (!curNamedType.TypeArguments[i].IsSubclassOf(model, otherNamedType.TypeArguments[i]))
                            {
                                isContinue = false;
                                break;
                            }
                        }
                        if (isContinue)
                            return true;
                    }
                }
            }

            // A generic target that matched no item is rejected; a non-generic target falls back
            // to the string overload with its container string and simple name, which adds the
            // enum underlying type and constraint checks.
            return typeOtherSymbol is INamedTypeSymbol { IsGenericType: true }
                ? false
                : typeSymbol.IsSubclassOf(model, typeOtherSymbol.ContainingSymbol?.GetCachedSymbolString() ?? string.Empty, typeOtherSymbol.Name, compareFunc);
        }
        /// <summary>
        /// Null namespaceName or className act as wildcards, and System.Object matches any non-null
        /// type. An array matches by splitting its FullName at the last dot, e.g. a name ending
        /// "Int32[]" gives class "Int32[]" with everything before as namespace; otherwise any
        /// base-and-self item passing CheckTypeSymbol matches, then an enum retries with its
        /// underlying type when checkEnumUnderlyingType is set, and a type parameter matches
        /// through any constraint.
        /// </summary>
        public static bool IsSubclassOf(this ITypeSymbol? typeSymbol, SemanticModelAdapter model, string? namespaceName, string? className, Func<string, string, bool> compareClassNameFunc, bool checkEnumUnderlyingType = true)
        {
            return typeSymbol is null
                ? false
                : (namespaceName == typeof(object).Namespace && className == typeof(object).Name)
                    ? true
                    : (typeSymbol is IArrayTypeSymbol { Kind: SymbolKind.ArrayType } ats
                        && FullName(ats).Split('.') is var fullNameArray
                        && string.Join('.', fullNameArray.Take(fullNameArray.Length - 1)) is var typeNamespace
                        && fullNameArray.Last() is var typeClass
                        && (namespaceName is null || namespaceName.Equals(typeNamespace))
                        && (className is null || className.Equals(typeClass))
                        || model.GetBaseTypesAndSelf(typeSymbol).Any(t => CheckTypeSymbol(t, namespaceName, className, compareClassNameFunc, out bool isSubclass)))
                            ? true
                            : typeSymbol is INamedTypeSymbol nts && checkEnumUnderlyingType && nts.TypeKind == TypeKind.Enum
                                ? IsSubclassOf(nts.EnumUnderlyingType, model, namespaceName, className, compareClassNameFunc)
                                : typeSymbol is ITypeParameterSymbol tp && tp.ConstraintTypes.Length > 0 && tp.ConstraintTypes.Any(ct => IsSubclassOf(ct, model, namespaceName, className, compareClassNameFunc))
                                ? true
                                : false;
        }

        /// <summary>
        /// The namespace is compared with the containing symbol's cached string, so for a nested
        /// type it is the outer type's string, not a namespace. The out flag always ends equal to
        /// the result, which is true only when the namespace matches or is null and the class name
        /// passes compareClassNameFunc or is null.
        /// </summary>
        private static bool CheckTypeSymbol(ITypeSymbol typeSymbol, string? namespaceName, string? className, Func<string, string, bool> compareClassNameFunc, out bool isSubclass)
        {
            if (namespaceName is null)
                isSubclass = true;
            else if (namespaceName.Equals(typeSymbol.ContainingSymbol?.GetCachedSymbolString()))
                isSubclass = true;
            else
                isSubclass = false;

            if (className is null)
            {
                if (isSubclass == true)
                    return true;
            }
            else if (compareClassNameFunc.Invoke(typeSymbol.Name, className))
            {
                if (isSubclass == true)
                    return true;
            }
            else
                isSubclass = false;

            return false;
        }

        /// <summary>
        /// Follows OverriddenMethod links upward, so the list runs from the nearest overridden
        /// method to the first declaration; a null method or one that overrides nothing yields an
        /// empty list.
        /// </summary>
        public static IEnumerable<IMethodSymbol> GetOverridenMethods(this IMethodSymbol method)
        {
            var overridenMethodList = new List<IMethodSymbol>();
            if (method != null)
            {
                IMethodSymbol overridenMethod = method.OverriddenMethod;
                while (overridenMethod != null)
                {
                    overridenMethodList.Add(overridenMethod);
                    overridenMethod = overridenMethod.OverriddenMethod;
                }
            }

            return overridenMethodList;
        }
        public static bool IsConversionOperatorOf(this ITypeSymbol typeSymbol, SemanticModelAdapter model, ITypeSymbol typeOtherSymbol, ConversionOperatorOfOptions options = ConversionOperatorOfOptions.All)
        {
            return typeSymbol.FindConversionOperatorDefinition(model, typeOtherSymbol, options) is not null;
        }

        /// <summary>
        /// ищет определение операторов приведения между двух типов конвертирования. Возвращает определение найденного метода. тоже самое, что и IsConversionOperatorOf, но возвращает метод. если метод не был найден, то возвращается null.
        /// </summary>
        public static IMethodSymbol? FindConversionOperatorDefinition(this ITypeSymbol typeConvertFrom, SemanticModelAdapter model, ITypeSymbol typeConvertTo, ConversionOperatorOfOptions options = ConversionOperatorOfOptions.All)
        {
            // Scans operators of both types, including inherited ones, and returns the first whose
            // return type equals typeConvertTo by symbol and whose first parameter type is related
            // to typeConvertFrom in either direction through IsSubclassOf.
            foreach (var m in typeConvertFrom.GetConversionOperatorsDefinitions(options).Concat(typeConvertTo.GetConversionOperatorsDefinitions(options)))
            {
                if (m.ReturnType.EqualsSymbol(typeConvertTo))
                {
                    if (typeConvertFrom.IsSubclassOf(model, m.Parameters.First().Type) || m.Parameters.First().Type.IsSubclassOf(model, typeConvertFrom))
                    {
                        return m;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Operators are found by their metadata names op_Implicit and op_Explicit; each option bit
        /// is tested on its own, so All keeps both kinds.
        /// </summary>
        public static IEnumerable<IMethodSymbol> GetConversionOperatorsDefinitions(this ITypeSymbol typeConvertFrom, ConversionOperatorOfOptions options = ConversionOperatorOfOptions.All)
            => typeConvertFrom.GetAllMethods()
                .Where(m => ((options & ConversionOperatorOfOptions.Explicit) == ConversionOperatorOfOptions.Explicit && m.Name == "op_Explicit")
                         || ((options & ConversionOperatorOfOptions.Implicit) == ConversionOperatorOfOptions.Implicit && m.Name == "op_Implicit"));

        /// <summary>
        /// Walks the type and then each BaseType, adding a method only if EqualMethodSymbol finds
        /// no equal one already collected, so a more derived declaration hides a matching base one;
        /// interfaces are not walked.
        /// </summary>
        public static ImmutableArray<IMethodSymbol> GetAllMethods(this ITypeSymbol typeSymbol)
        {
            var methodsBuilder = ImmutableArray.CreateBuilder<IMethodSymbol>();

            while (typeSymbol != null)
            {
                methodsBuilder.AddRange(typeSymbol.GetMembers().OfType<IMethodSymbol>().Where(mMS => !methodsBuilder.Any(bm => bm.EqualMethodSymbol(mMS))));

                typeSymbol = typeSymbol.BaseType;
            }

            return methodsBuilder.ToImmutableArray();
        }

        /// <summary>
        /// Unlike GetAllMethods, nothing is filtered: an overridden member appears once per
        /// declaring level, and interface members are not included.
        /// </summary>
        public static ImmutableArray<ISymbol> GetAllMembers(this ITypeSymbol typeSymbol)
        {
            var methodsBuilder = ImmutableArray.CreateBuilder<ISymbol>();

            while (typeSymbol != null)
            {
                methodsBuilder.AddRange(typeSymbol.GetMembers());

                typeSymbol = typeSymbol.BaseType;
            }

            return methodsBuilder.ToImmutableArray();
        }

        /// <summary>
        /// Возвращает все базовые типы.
        /// </summary>
        public static IEnumerable<ITypeSymbol> GetAllBaseType(this ITypeSymbol typeSymbol)
        {
            // Nearest base first, without the type itself; ends when BaseType is null, as for
            // System.Object or any interface.
            while (typeSymbol.BaseType is INamedTypeSymbol baseType)
            {
                typeSymbol = baseType;
                yield return typeSymbol;
            }
        }

        /// <summary>
        /// Возвращает все базовые типы и сам текущий тип.
        /// </summary>
        public static IEnumerable<ITypeSymbol> GetAllBaseTypesAndSelf(this ITypeSymbol typeSymbol)
        {
            while (typeSymbol is not null)
            {
                yield return typeSymbol;
                typeSymbol = typeSymbol.BaseType;
            }
        }

        /// <summary>
        /// Возвращает все базовые типы, интерфейсы и сам текущий тип.
        /// </summary>
        public static IEnumerable<ITypeSymbol> GetAllBaseTypesInterfacesAndSelf(this ITypeSymbol curType)
        {
            // Interfaces already yielded are remembered so each appears at most once, even when
            // reached through several classes or constraints.
            var setForAllInterfaces = new HashSet<ITypeSymbol>();

            // A type parameter yields itself, then each interface constraint with its ancestors; a
            // class constraint becomes the start of the class walk below, and without one the
            // sequence ends here.
            if (curType is ITypeParameterSymbol typeParameter)
            {
                yield return curType;
                curType = null;
                for (var i = 0; i < typeParameter.ConstraintTypes.Length; i++)
                {
                    var constraintType = typeParameter.ConstraintTypes[i];
                    if (constraintType.TypeKind == TypeKind.Interface)
                    {
                        if (!setForAllInterfaces.Contains(constraintType))
                        {
                            yield return constraintType;
                            setForAllInterfaces.Add(constraintType);
                        }
                        foreach (var ancestorInterface in GetInterfacesWithAncestors(constraintType))
                        {
                            if (!setForAllInterfaces.Contains(ancestorInterface))
                            {
                                yield return ancestorInterface;
                                setForAllInterfaces.Add(ancestorInterface);
                            }
                        }
                    }
                    else if (constraintType.TypeKind == TypeKind.Class)
                    {
                        curType = constraintType;
                    }
                }
                if (curType is null)
                    yield break;
            }

            yield return curType;
            ITypeSymbol prevType = curType;
            while (curType.BaseType is INamedTypeSymbol curBaseType)
            {
                curType = curBaseType;
                yield return curType;
                foreach (var @interface in prevType.GetInterfacesWithAncestors())
                {
                    if (!setForAllInterfaces.Contains(@interface))
                    {
                        yield return @interface;
                        setForAllInterfaces.Add(@interface);
                    }
                }
                prevType = curType;
            }
        }

        /// <summary>
        /// Возвращает все интерфейсы и унаследованные интерфейсы для данного типа.
        /// </summary>
        public static List<ITypeSymbol> GetInterfacesWithAncestors(this ITypeSymbol typeSymbol)
        {
            // Breadth-first over each type's Interfaces, so direct interfaces come before those
            // they inherit; the Contains check stops an interface reached by two paths from being
            // queued twice. The start type itself is never added.
            List<ITypeSymbol> allInterfaces = new List<ITypeSymbol>();
            Queue<ITypeSymbol> q = new Queue<ITypeSymbol>();
            q.Enqueue(typeSymbol);

            while (q.Count > 0)
            {
                foreach (var neighbour in q.Dequeue().Interfaces)
                {
                    if (!allInterfaces.Contains(neighbour))
                    {
                        allInterfaces.Add(neighbour);
                        q.Enqueue(neighbour);
                    }
                }
            }

            return allInterfaces;
        }

        /// <summary>
        /// Проверяет метод на равенство с шаблоном
        /// </summary>
        /// <param name="method">опрашиваемый метод</param>
        /// <param name="returnType">возвращаемый тип метода, пример: "System.Uint32" или "*" - любой возвращаемый тип</param>
        /// <param name="fullName">полная сигнатура метода, пример: "System.Object.ToString" или "*" - любая сигнатура</param>
        /// <param name="args">список необходимых параметров метода, пример: {"?", "System.Uint32 *"} - проверка что первый параметр метода - любой, а второй параметр метода System.Uint32 любого имени, или {"*"} - любые параметры</param>
        /// <returns>результат проверки</returns>
        public static bool EqualsDirty(this IMethodSymbol method, string returnType, string fullName, params string[] args)
        {
            if (method is null)
                return false;

            // Keyword aliases are first mapped through _typeAssociations, so "int" and
            // "System.Int32" both match an Int32 return type.
            if (!returnType.Equals("*", StringComparison.InvariantCulture))  // проверяем тип возвращаемого значения
            {
                if (_typeAssociations.ContainsKey(returnType))
                    returnType = _typeAssociations[returnType];

                if (!method.ReturnType.FullName().Equals(returnType, StringComparison.InvariantCulture))
                    return false;
            }

            if (!fullName.Equals("*", StringComparison.InvariantCulture))   // проверяем полную сигнатуру метода
            {
                // The expected text is the receiver type's FullName, a dot and the method name,
                // e.g. "System.Object.ToString".
                if (!$"{method.ReceiverType?.FullName()}.{method.Name}".Equals(fullName, StringComparison.InvariantCulture))
                    return false;
            }

            var methodParams = method.Parameters;

            // Entries other than "*" each need a parameter, so {"?", "?"} rejects a one-parameter
            // method while {"?", "*"} accepts it.
            if (args.Count(x => !x.Equals("*", StringComparison.InvariantCulture)) > methodParams.Length)
                return false;

            // Patterns act as prefixes: checking stops at the first "*" and parameters past the
            // last entry are never examined, so {"?"} accepts any method with at least one
            // parameter.
            for (int index = 0; index < args.Length && index < methodParams.Length; index++)
            {
                var patternParam = args[index];

                if (patternParam.Equals("*", StringComparison.InvariantCultureIgnoreCase))
                    break;

                if (patternParam.Equals("?", StringComparison.InvariantCultureIgnoreCase))
                    continue;

                var methodParam = methodParams[index];

                if (methodParam is null || methodParam.Type is null || methodParam.Name is null)
                    return false;

                // получаем из строкового представления образца типа параметра и имени параметра
                var parts = patternParam.Split(' ');
                // Each entry other than "?" and "*" must hold a type and a name separated by one
                // space, e.g. "int *"; the name "*" accepts any parameter name.
                var patternParamType = parts[0];
                var patternParamName = parts[1];

                if (_typeAssociations.ContainsKey(patternParamType))
                    patternParamType = _typeAssociations[patternParamType];

                // The type must equal FullName exactly after alias mapping, so an int? parameter
                // needs the Int32 FullName followed by "?" and arrays need their "[]" suffix.
                if (!methodParam.Type.FullName().Equals(patternParamType, StringComparison.InvariantCulture) ||
                    !(patternParamName.Equals("*", StringComparison.InvariantCulture) || methodParam.Name.Equals(patternParamName, StringComparison.InvariantCulture)))
                    return false;
            }

            return true;
        }
    }

}
