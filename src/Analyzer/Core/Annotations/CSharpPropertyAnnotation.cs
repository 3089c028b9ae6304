/*
 * Describes one property annotation and decides whether a Roslyn property symbol matches it.
 * EqualsOwnerProperty checks the declaring type against the optional namespace and class filters.
 * EqualsAnnotationProperty checks the property's own type through the nested
 * CSharpPropertyTypeAnnotation, then checks the property name. Both methods use an exact-name
 * comparison when NotLookToSubclass is set and fall back to IsSubclassOf otherwise. The boolean
 * members are views over the flag mask, and the comparer ranks annotations by how many name
 * filters they set.
 */
using System;
using System.Collections.Generic;
using Microsoft.CodeAnalysis;

using BelraVex.ObmeRix.Analyzer.Core.Utils;

namespace BelraVex.ObmeRix.Analyzer.Core.Annotations;

/// <summary>
/// The flag mask is fixed at construction, so every boolean view below reflects the same bits for
/// the lifetime of the instance.
/// </summary>
public class CSharpPropertyAnnotation(CSharpPropertyTypeAnnotation? typeProperty, PropertyFlags annotation, string? namespaceName, string? className, string? propertyName,
	Tuple<long, bool>? minValue, Tuple<long, bool>? maxValue)
{
	private CSharpPropertyTypeAnnotation? TypeProperty { get; } = typeProperty;
	private PropertyFlags Annotation { get; } = annotation;
	public string? NamespaceName { get; } = namespaceName;
	public string? ClassName { get; } = className;
	public string? PropertyName { get; } = propertyName;
	public bool AllowReassignment => AreEqualFlags(PropertyFlags.AllowReassignment);
	public bool IsNotTrivial => AreEqualFlags(PropertyFlags.IsNotTrivial);
	public bool IsGetterNonImmutableState => AreEqualFlags(PropertyFlags.IsGetterNonImmutableState);
	public bool IsCrossThreadDependent => AreEqualFlags(PropertyFlags.IsCrossThreadDependent);
	public bool AnnotationsTransferToCaller => AreEqualFlags(PropertyFlags.AnnotationsTransferToCallerAtAssigning);
	internal bool SqlInjectionTarget => AreEqualFlags(PropertyFlags.SqlInjectionTarget);
	internal bool CommandInjectionTarget => AreEqualFlags(PropertyFlags.CommandInjectionTarget);
	internal bool PathTraversalTarget => AreEqualFlags(PropertyFlags.PathTraversalTarget);
	internal bool XSSInjectionTarget => AreEqualFlags(PropertyFlags.XSSInjectionTarget);
	internal bool CookieInjectionTarget => AreEqualFlags(PropertyFlags.CookieInjectionTarget);
	internal bool InsecureDeserializationTarget => AreEqualFlags(PropertyFlags.InsecureDeserializationTarget);
	internal bool WeakTLSTarget => AreEqualFlags(PropertyFlags.WeakTLSTarget);
	internal bool TaintedDataSource => AreEqualFlags(PropertyFlags.TaintedDataSource);
	internal bool TransferAnnotationsDependsOnCaller => AreEqualFlags(PropertyFlags.TransferAnnotationsDependsOnCaller);
	internal bool SSRFTarget => AreEqualFlags(PropertyFlags.SSRFTarget);
	internal bool LogInjectionTarget => AreEqualFlags(PropertyFlags.LogInjectionTarget);
	internal bool LdapInjectionTarget => AreEqualFlags(PropertyFlags.LdapInjectionTarget);
	internal bool UsedAsSessionExpirationTime => AreEqualFlags(PropertyFlags.UsedAsSessionExpirationTime);
	internal bool ReturnsPossibleSensitiveData => AreEqualFlags(PropertyFlags.ReturnsPossibleSensitiveData);
	internal bool ExposesSensitiveData => AreEqualFlags(PropertyFlags.ExposesSensitiveData);
	internal bool XPathInjectionTarget => AreEqualFlags(PropertyFlags.XPathInjectionTarget);
	internal bool OpenRedirectTarget => AreEqualFlags(PropertyFlags.OpenRedirectTarget);
	internal bool ConfigurationAttackTarget => AreEqualFlags(PropertyFlags.ConfigurationAttackTarget);
	internal bool TrueIfCallerDisposed => AreEqualFlags(PropertyFlags.TrueIfCallerDisposed);
	internal bool CanBeUsedAfterDispose => AreEqualFlags(PropertyFlags.CanBeUsedAfterDispose);
	internal bool NoSqlInjectionTarget => AreEqualFlags(PropertyFlags.NoSqlInjectionTarget);
	internal bool FilePath => AreEqualFlags(PropertyFlags.FilePath);
	internal bool ReDoSTarget => AreEqualFlags(PropertyFlags.ReDoSTarget);
	internal bool ZipSlipTarget => AreEqualFlags(PropertyFlags.ZipSlipTarget);
	internal bool TaintAnnotationTransferDependsOnCaller => AreEqualFlags(PropertyFlags.TaintAnnotationTransferDependsOnCaller);

	/// <summary>
	/// Stored unchanged; neither matching method below consults MinValue or MaxValue.
	/// </summary>
	public Tuple<long, bool>? MinValue { get; } = minValue;
	public Tuple<long, bool>? MaxValue { get; } = maxValue;

	/// <summary>
	/// With no namespace and no class filter, any symbol matches, including null.
	/// </summary>
	public bool EqualsOwnerProperty(SemanticModelAdapter model, IPropertySymbol? propertySymbol)
	{
		if (NamespaceName is not null || ClassName is not null)
		{
			// Once either filter is set, a null symbol or one without a containing type fails.
			if (propertySymbol?.ContainingType is not { } targetType)
				return false;

			// Exact mode compares the namespace string and the simple type name; a filter left
			// null is skipped.
			if (AreEqualFlags(PropertyFlags.NotLookToSubclass))
			{
				if (NamespaceName is not null)
				{
					if (NamespaceName != targetType.ContainingNamespace?.GetCachedSymbolString())
						return false;
				}
				if (ClassName is not null)
				{
					if (ClassName != targetType.Name)
						return false;
				}
			}
			else if (!targetType.IsSubclassOf(model, NamespaceName, ClassName))
				return false;
		}
		return true;
	}

	/// <summary>
	/// A null TypeProperty skips the type check entirely, so only the name decides.
	/// </summary>
	public bool EqualsAnnotationProperty(SemanticModelAdapter model, IPropertySymbol? propertySymbol)
	{
		var targetType = propertySymbol?.Type;
		if (TypeProperty is not null)
		{
			if (TypeProperty.AreEqualFlags(PropertyTypeFlags.NotLookToSubclass))
			{
				if (TypeProperty.NamespaceName is not null)
				{
					// If the property type or its namespace is missing, the null result differs
					// from a set filter and the match fails.
					if (TypeProperty.NamespaceName != targetType?.ContainingNamespace?.GetCachedSymbolString())
						return false;
				}
				if (TypeProperty.ClassName is not null)
				{
					if (TypeProperty.ClassName != targetType?.Name)
						return false;
				}
			}
			else if ((TypeProperty.NamespaceName is not null || TypeProperty.ClassName is not null) &&
				(targetType == null || !targetType.IsSubclassOf(model, TypeProperty.NamespaceName, TypeProperty.ClassName)))
				return false;
		}
		// A null, empty or whitespace PropertyName matches any name; otherwise the comparison is
		// ordinal and case-sensitive.
		return string.IsNullOrWhiteSpace(PropertyName) || string.Equals(PropertyName, propertySymbol!.Name);
	}

	/// <summary>
	/// Every bit of param must be set, so a combined mask of two flags is true only when both are
	/// present.
	/// </summary>
	public bool AreEqualFlags(PropertyFlags param) => (Annotation & param) == param;

	/// <summary>
	/// Sorting ascending with this comparer puts null entries first and the most specific
	/// annotations last.
	/// </summary>
	private class InfoFulnessComparer : IComparer<CSharpPropertyAnnotation>
	{
		public int Compare(CSharpPropertyAnnotation? lhs, CSharpPropertyAnnotation? rhs)
		{
			if (lhs is null && rhs is null) return 0;
			if (lhs is null) return -1;
			if (rhs is null) return 1;
			return GetWeight(lhs).CompareTo(GetWeight(rhs));
		}

		/// <summary>
		/// Produces a weight from 0 to 3, one point per filter. For example, class "A" plus a
		/// property name with no namespace gives 2. Whitespace-only names score nothing, matching
		/// how EqualsAnnotationProperty ignores them.
		/// </summary>
		private static byte GetWeight(CSharpPropertyAnnotation annotation)
		{
			byte weight = 0;
			if (!string.IsNullOrWhiteSpace(annotation.ClassName)) weight++;
			if (!string.IsNullOrWhiteSpace(annotation.NamespaceName)) weight++;
			if (!string.IsNullOrWhiteSpace(annotation.PropertyName)) weight++;

			return weight;
		}
	}

	/// <summary>
	/// A single shared instance is enough because the comparer keeps no state.
	/// </summary>
	internal static IComparer<CSharpPropertyAnnotation> InfoFullnessComparer { get; } = new InfoFulnessComparer();
}
