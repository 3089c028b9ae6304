/*
 * Models a reference value for static analysis. It tracks whether the value has a known state,
 * whether it may be null, a count interval, a set of annotations (origins, taint, type facts,
 * destroy state, relations to other variables) and member values. The & and | operators combine
 * two values: & narrows them through CalculateAnd, and | widens them through CalculateOr. After
 * either merge, CheckExcludeAnnotation drops annotation kinds that no longer hold once a side may
 * be null. ExcludeConstant narrows a value in place against a null or non-null constant. Clone and
 * CopyFrom give the copy its own count and its own annotation copies, so later changes to one
 * value do not reach the other.
 */
using System.Threading;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;

namespace BelraVex.ObmeRix.Core.VirtualValues;

/// <summary>
/// Member values of the reference are handled through CopyMemberValues, MergeMemberValues,
/// MembersEquals and AreAllMembersDefault, which the copy, merge and equality paths below call.
/// </summary>
public class ReferenceVirtualValue : MemberContainingValue, IVirtualValue
{
	/// <summary>
	/// Created lazily by whichever method first adds an annotation; while it is null the value has
	/// no annotations, and Annotations then returns an empty array.
	/// </summary>
	private HashSet<IVariableAnnotation>? _annotations;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private SyntaxNode? _lastAccessNode;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private SyntaxNode? _lastNullCheck;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private bool _reAssigned;

	/// <summary>
	/// Interval of possible element counts, 64-bit by default. Read it through Count so that a
	/// negative lower bound is clamped first; the merge operators combine it with &amp; and |.
	/// </summary>
	private IntegerVirtualValue _count;

	/// <summary>
	/// Clone, CopyAsDefault and the operators set this to the value the result came from: the
	/// source for clones, left for &amp; and right for |. CopyFrom copies the other value's Parent.
	/// </summary>
	public IVirtualValue? Parent { get; set; }

	public VirtualState State { get; private set; }

	/// <summary>
	/// Set and Unknown states carry this too: a Set value may still have an Unknown null state,
	/// which IsNull reports as null.
	/// </summary>
	public NullState ValueNullState { get; private set; } = NullState.Unknown;

	public bool IsNullOrPotentialNull =>
		ValueNullState is NullState.PotentialNull or NullState.Null;

	public bool IsPotentialNull => ValueNullState == NullState.PotentialNull;

	/// <summary>
	/// True when the value may be the constant: for null, when the reference may be null; for
	/// any other constant, when it may be not null.
	/// </summary>
	public bool ContainsValue(object? constant) => constant is null ? IsNull != false : IsNull != true;

	/// <summary>
	/// Three-valued view of ValueNullState: PotentialNull and Unknown both map to null, so callers
	/// that need to tell them apart must read ValueNullState itself.
	/// </summary>
	public bool? IsNull =>
		ValueNullState switch
		{
			NullState.NotNull => false,
			NullState.Null => true,
			_ => null
		};

	/// <summary>
	/// The constructors store a ContractType only when a contract expression is given; otherwise
	/// the property keeps its default.
	/// </summary>
	public SyntaxNode? ContractExpression { get; private set; }
	public ContractType ContractType { get; private set; }


	/// <summary>
	/// Scans every OriginType member and keeps those whose annotation attribute has the given flag
	/// set in its AdditionalInformation. Members with no annotation attribute are skipped.
	/// </summary>
	private static List<OriginType> GetExcludeAnnotations(AdditionalAnnotationInfo additionalAnnotationInfo)
	{
		var excludeAnnotations = new List<OriginType>();
		foreach (var originType in (OriginType[])Enum.GetValues(typeof(OriginType)))
		{
			if (AnnotationUtils.TryGetAnnotationAttribute(originType, out var excludeAnnotation)
				&& ((AdditionalAnnotationInfo)excludeAnnotation!.AdditionalInformation).HasFlag(additionalAnnotationInfo))
			{
				excludeAnnotations.Add(originType);
			}
		}

		return excludeAnnotations;
	}

	/// <summary>
	/// Both lists are built once, when the type is initialised. They name the annotation kinds that
	/// operator | and operator &amp; pass through CheckExcludeAnnotation after merging.
	/// </summary>
	private static List<OriginType> AnnotationTypesExcludeAfterOrMerge { get; } =
		GetExcludeAnnotations(AdditionalAnnotationInfo.NullStateDependentOrMerge);

	private static List<OriginType> AnnotationTypesExcludeAfterAndMerge { get; } =
		GetExcludeAnnotations(AdditionalAnnotationInfo.NullStateDependentAndMerge);

	/// <summary>
	/// The cast lets the null-coalescing pick between the live set and a shared empty array without
	/// allocating a set.
	/// </summary>
	public IReadOnlyCollection<IVariableAnnotation> Annotations =>
		(IReadOnlyCollection<IVariableAnnotation>?)_annotations ?? Array.Empty<IVariableAnnotation>();

	public SyntaxNode? LastAccessNode
	{
		get => _lastAccessNode;
		set => _lastAccessNode = value;
	}

	public SyntaxNode? LastNullCheck
	{
		get => _lastNullCheck;
		set => _lastNullCheck = value;
	}

	public bool Assigned { get; set; }

	public bool ReAssigned
	{
		get => _reAssigned;
		set => _reAssigned = value;
	}

	/// <summary>
	/// The getter normalises _count in place before returning it, so each read through Count can
	/// change the stored interval.
	/// </summary>
	public IntegerVirtualValue Count
	{
		get
		{
			// A count can't be negative. When the lower bound is below zero it is raised to zero,
			// and the first range is rebuilt with the same bounds and high-precision flag, with
			// its third argument set to false.
			if (_count.GetMinBound() < BigInteger.Zero)
			{
				_count.RestrictMinBound(BigInteger.Zero);

				var ranges = _count.GetRanges();

				if (ranges.Count != 0)
				{
					var range = ranges[0];
					ranges[0] = new IntegerRange(range.Low, range.High, false, range.IsHighPrecise);
				}
			}

			// A maximum exactly at int.MaxValue is widened to the 64-bit maximum. For example, a
			// range [0, 2147483647] becomes [0, 9223372036854775807].
			if (_count.GetMaxBound() == new BigInteger(int.MaxValue))
			{
				_count.ExpandMaxBoundToInt64Max();
			}

			return _count;
		}
	}

	private static readonly BigInteger _maxCount32 = new(int.MaxValue);
	private static readonly BigInteger _maxCount64 = new(long.MaxValue);

	/// <summary>
	/// True only when nothing has been learned about the value: unknown state and null state, no
	/// assignment flags, no recorded nodes, no annotations, default members, and a single count
	/// range starting at or below zero that ends at the 32-bit or 64-bit maximum.
	/// </summary>
	public bool IsDefault
	{
		get
		{
			var result = State == VirtualState.Unknown
				&& ValueNullState == NullState.Unknown
				&& !Assigned && !ReAssigned
				&& LastAccessNode == null
				&& LastNullCheck == null
				&& (_annotations is null || _annotations.Count == 0)
				&& !IsNull.HasValue
				&& AreAllMembersDefault()
				&& _count.GetRanges().Count == 1;

			if (result)
			{
				var range = _count.GetRanges().First();
				// Reads _count directly rather than Count, so this check does not normalise the
				// interval; either maximum counts as unbounded.
				result = range.Low <= 0 && (range.High == _maxCount32 || range.High == _maxCount64);
			}

			return result;
		}
	}

	/// <summary>
	/// Starts with a fresh 64-bit count; every other public constructor chains through here.
	/// </summary>
	public ReferenceVirtualValue()
		: this(new IntegerVirtualValue(SpecialType.System_Int64)) { }

	/// <summary>
	/// Stores the given count as is. Clone passes null here and relies on CopyFrom to replace it
	/// with a copy of the source count.
	/// </summary>
	private ReferenceVirtualValue(IntegerVirtualValue count)
	{
		_count = count;
	}

	/// <summary>
	/// Main constructor. The order matters: annotations are stored first, so the later
	/// destroy-state reset and the removal of WeakReferenceTarget annotations act on the caller's
	/// annotations.
	/// </summary>
	public ReferenceVirtualValue(VirtualState state, NullState nullState = NullState.Unknown,
		SyntaxNode? contractExpression = null, ContractType contractType = ContractType.Explicit,
		IEnumerable<IVariableAnnotation>? annotations = null, Dictionary<ValueMemberItem, List<IVirtualValue>>? memberValues = null)
		: this()
	{
		State = state;
		ValueNullState = nullState;
		ContractExpression = contractExpression;
		// Without an expression the contract type is left at its default, so a given contract type
		// alone is ignored.
		if (contractExpression != null)
		{
			ContractType = contractType;
		}

		if (annotations != null && annotations.Any())
		{
			_annotations = new HashSet<IVariableAnnotation>();
			_annotations.UnionWith(annotations);
		}

		// A definitely null reference can't carry a destroy state, so any destroy-state annotation
		// that came in with the annotations is removed.
		if (ValueNullState == NullState.Null)
		{
			SetUnityObjDestroyState(UnityObjectDestroyState.UnknownOrNotDestroyed);
		}

		if (memberValues is not null)
		{
			CopyMemberValues(memberValues, false, false);
		}

		// A value known to be non-null drops its WeakReferenceTarget origin annotations.
		if (ValueNullState == NullState.NotNull)
		{
			RemoveAnnotations(OriginType.WeakReferenceTarget);
		}
	}

	/// <summary>
	/// Chains with a fixed Explicit contract type and an Unknown null state, then replaces the
	/// fresh count with the one given. The contract type is overwritten only when the caller passes
	/// something other than Undefined. CalculateAnd and CalculateOr use it to build Empty, Unknown
	/// and NullCondition results.
	/// </summary>
	private ReferenceVirtualValue(VirtualState state, IntegerVirtualValue count,
		SyntaxNode? contractExpression = null, ContractType contractType = ContractType.Undefined,
		IEnumerable<IVariableAnnotation>? annotations = null, Dictionary<ValueMemberItem, List<IVirtualValue>>? memberValues = null)
		: this(state, NullState.Unknown, contractExpression, ContractType.Explicit, annotations, memberValues)
	{
		_count = count;
		if (contractType != ContractType.Undefined)
		{
			ContractType = contractType;
		}
	}


	/// <summary>
	/// A bool maps to a Set value, with true meaning Null and false meaning NotNull.
	/// </summary>
	public ReferenceVirtualValue(bool isNull,
		SyntaxNode? contractExpression = null, ContractType contractType = ContractType.Explicit,
		IEnumerable<IVariableAnnotation>? annotations = null, Dictionary<ValueMemberItem, List<IVirtualValue>>? memberValues = null)
		: this(VirtualState.Set, isNull ? NullState.Null : NullState.NotNull, contractExpression, contractType, annotations, memberValues)
	{
	}

	public ReferenceVirtualValue(bool isNull, SyntaxNode? contractExpression, IntegerVirtualValue count,
		ContractType contractType = ContractType.Explicit, IEnumerable<IVariableAnnotation>? annotations = null, Dictionary<ValueMemberItem, List<IVirtualValue>>? memberValues = null
	)
		: this(isNull, contractExpression, contractType, annotations, memberValues)
	{
		_count = count;
	}


	/// <summary>
	/// An Unknown null state yields VirtualState.Unknown; any other null state yields
	/// VirtualState.Set.
	/// </summary>
	public ReferenceVirtualValue(NullState valueNullState,
		SyntaxNode? contractExpression = null, ContractType contractType = ContractType.Explicit,
		IEnumerable<IVariableAnnotation>? annotations = null, Dictionary<ValueMemberItem, List<IVirtualValue>>? memberValues = null)
		: this(valueNullState is NullState.Unknown ? VirtualState.Unknown : VirtualState.Set, valueNullState, contractExpression, contractType, annotations, memberValues)
	{
	}

	public ReferenceVirtualValue(NullState valueNullState, SyntaxNode? contractExpression, IntegerVirtualValue count,
		ContractType contractType = ContractType.Explicit, IEnumerable<IVariableAnnotation>? annotations = null, Dictionary<ValueMemberItem, List<IVirtualValue>>? memberValues = null
	)
		: this(valueNullState, contractExpression, contractType, annotations, memberValues)
	{
		_count = count;
	}

	/// <summary>
	/// With an expression, ContainerUtils.CanOverrideContractType decides whether the new type
	/// replaces the current one, so a stronger existing type can survive. Clearing the expression
	/// always resets the type to Undefined.
	/// </summary>
	public void SetContract(SyntaxNode? contractExpression, ContractType contractType = ContractType.Explicit)
	{
		ContractExpression = contractExpression;

		if (contractExpression is not null)
		{
			if (ContainerUtils.CanOverrideContractType(ContractType, contractType))
			{
				ContractType = contractType;
			}
		}
		else
		{
			ContractType = ContractType.Undefined;
		}
	}

	/// <summary>
	/// Stores a destroy state only when a source node and a known source type are both given. It
	/// updates the single existing destroy annotation, or adds one. Passing UnknownOrNotDestroyed
	/// removes the annotation. Any other state given without a source, or with an Unknown source
	/// type, changes nothing.
	/// </summary>
	public void SetUnityObjDestroyState(UnityObjectDestroyState newState,
		SyntaxNode? source = null,
		UnityDestroyStateSourceType sourceType = UnityDestroyStateSourceType.Unknown)
	{
		if (newState != UnityObjectDestroyState.UnknownOrNotDestroyed && source is not null && sourceType != UnityDestroyStateSourceType.Unknown)
		{
			// A definitely null value ignores the new destroy state, so null and destroyed are
			// never recorded together.
			if (ValueNullState == NullState.Null)
			{
				return;
			}

			if (_annotations?.FirstOrDefault(a => a is UnityObjectDestroyStateAnnotation) is UnityObjectDestroyStateAnnotation annotation)
			{
				annotation.Update(newState, source, sourceType);
			}
			else
			{
				_annotations ??= new HashSet<IVariableAnnotation>();
				_annotations.Add(new UnityObjectDestroyStateAnnotation(source, newState, sourceType));
			}
		}
		else if (newState == UnityObjectDestroyState.UnknownOrNotDestroyed)
		{
			// UnknownOrNotDestroyed is stored as the absence of the annotation, not as an
			// annotation with that state.
			_annotations?.RemoveAnnotations(OriginType.UnityObjectDestroyAnnotation);
		}
	}

	/// <summary>
	/// Reads the first destroy-state annotation. Without one it returns UnknownOrNotDestroyed, with
	/// a null source and an Unknown source type.
	/// </summary>
	public UnityObjectDestroyState GetUnityObjDestroyState(out SyntaxNode? source, out UnityDestroyStateSourceType sourceType)
	{
		sourceType = UnityDestroyStateSourceType.Unknown;
		source = null;

		if (_annotations?.FirstOrDefault(a => a is UnityObjectDestroyStateAnnotation) is not UnityObjectDestroyStateAnnotation annotation)
		{
			return UnityObjectDestroyState.UnknownOrNotDestroyed;
		}

		sourceType = annotation.SourceType;
		source = annotation.OriginatingNode;
		return annotation.State;
	}

	/// <summary>
	/// Forces the value to a definite null. nullExclude is a Set Null value, so
	/// CheckExcludeAnnotation treats its side as null and removes any DefaultNullValue or AsCast
	/// annotation this value still holds.
	/// </summary>
	public void SetConstant(bool needClearAnnotations = false)
	{
		State = VirtualState.Set;
		ValueNullState = NullState.Null;

		var nullExclude = new ReferenceVirtualValue(isNull: true);

		if (needClearAnnotations)
		{
			_annotations?.Clear();
		}

		// This value is both left and result here. Since it is now Null as well, the contract
		// comes from nullExclude last, and nullExclude has no contract expression.
		CheckExcludeAnnotation(OriginType.DefaultNullValue, this, nullExclude, this);
		CheckExcludeAnnotation(OriginType.AsCast, this, nullExclude, this);

		SetUnityObjDestroyState(UnityObjectDestroyState.UnknownOrNotDestroyed);
	}

	/// <summary>
	/// Each origin is re-created. When originatingNode is given it replaces each annotation's own
	/// node, while Site and ValueAtSite are kept.
	/// </summary>
	public void AppendOrigins(IEnumerable<VariableAnnotation<OriginType>> annotations, SyntaxNode? originatingNode = null)
	{
		_annotations ??= new HashSet<IVariableAnnotation>();
		foreach (var annotation in annotations)
		{
			var node = originatingNode ?? annotation.OriginatingNode;
			_annotations.Add(new VariableAnnotation<OriginType>(annotation.Type, node, annotation.Site, annotation.ValueAtSite));
		}
	}

	public void AppendOrigin(SyntaxNode originatingNode, OriginType originType)
	{
		AppendOrigin(originatingNode, originType, null);
	}

	/// <summary>
	/// The originating node is also recorded as the site.
	/// </summary>
	public void AppendOrigin(SyntaxNode originatingNode, OriginType originType, IVirtualValue? valueAtSite = null)
	{
		_annotations ??= new HashSet<IVariableAnnotation>();
		_annotations.Add(new VariableAnnotation<OriginType>(originType, originatingNode, originatingNode, valueAtSite));
	}

	/// <summary>
	/// The value at the site is cloned, so later changes to the operand's value do not alter what
	/// this annotation recorded.
	/// </summary>
	internal void AppendOrigin(BinaryExpressionSyntax node, OriginType originType, ReferenceVirtualValue valueAtSite)
	{
		_annotations ??= new HashSet<IVariableAnnotation>();
		_annotations.Add(new VariableAnnotation<OriginType>(originType, node, node, valueAtSite.Clone()));
	}

	internal void AppendDependencyOnBool(bool conditionValue, ReferenceVariable variableWithCorrespondingValue, SyntaxNode? relationSite)
	{
		_annotations ??= new HashSet<IVariableAnnotation>();
		_annotations.Add(new BoolRelatedToVarAnnotation(conditionValue, variableWithCorrespondingValue, relationSite));
	}

	internal void AppendReferenceDependency(ReferenceVariable variableForRelation, ReferenceVariable dependentVariable, SyntaxNode? relationSite)
	{
		_annotations ??= new HashSet<IVariableAnnotation>();
		_annotations.Add(new ReferenceRelatedToVarAnnotation(variableForRelation, dependentVariable, relationSite));
	}

	/// <summary>
	/// Each taint annotation is rebuilt from its Site and SanitizationType. SanitizeTaintInfo
	/// changes annotations in place, so this keeps the source value's taint unaffected.
	/// </summary>
	internal void AppendTaintAnnotations(IEnumerable<TaintAnnotation> annotations)
	{
		// Enumerates annotations once to size the set, then again to fill it.
		_annotations ??= new HashSet<IVariableAnnotation>(annotations.Count());

		foreach (var annotation in annotations)
		{
			_annotations.Add(new TaintAnnotation(annotation.Site, annotation.SanitizationType));
		}
	}

	internal void AppendTaintAnnotation(SyntaxNode originatingNode, SanitizationType sanitizationType = SanitizationType.None)
	{
		_annotations ??= new HashSet<IVariableAnnotation>();
		_annotations.Add(new TaintAnnotation(originatingNode, sanitizationType));
	}

	internal TaintAnnotation? GetTaintAnnotation()
	{
		return (TaintAnnotation?)this.FindAnnotation(OriginType.TaintedObject);
	}

	/// <summary>
	/// Any annotation equal to the new one is removed first. The new one is added only when it
	/// describes a vulnerable state, so a non-vulnerable state simply clears the matching entry.
	/// </summary>
	internal void AppendXmlReaderStateAnnotation(XmlReaderStateAnnotation annotation)
	{
		if (_annotations == null)
			_annotations = [];

		if (_annotations.Contains(annotation))
			_annotations.Remove(annotation);

		if (annotation.IsVulnerableState)
			_annotations.Add(annotation);
	}

	internal IEnumerable<XmlReaderStateAnnotation> GetXmlReaderStateAnnotations()
	{
		return _annotations?.OfType<XmlReaderStateAnnotation>() ?? Enumerable.Empty<XmlReaderStateAnnotation>();
	}

	/// <summary>
	/// Applies the sanitization to every taint annotation and drops those that end up fully
	/// sanitized.
	/// </summary>
	internal void SanitizeTaintInfo(SanitizationType sanitizationType)
	{
		// ToArray takes a snapshot, because the loop removes entries from the set it would
		// otherwise be enumerating.
		foreach (var annotation in Annotations.OfType<TaintAnnotation>().ToArray())
		{
			annotation.Sanitize(sanitizationType);

			if (annotation.SanitizationType == SanitizationType.Full)
			{
				// The loop body only runs when Annotations is not empty, which means _annotations
				// is not null here.
				_annotations!.Remove(annotation);
			}
		}
	}

	public void AppendTypeOr(SemanticModelAdapter model, SyntaxNode typeNode, ObjectTypeInfo infoType)
	{
		AppendType(model, typeNode, infoType, (true, false));
	}

	public void AppendTypeAnd(SemanticModelAdapter model, SyntaxNode typeNode, ObjectTypeInfo infoType)
	{
		AppendType(model, typeNode, infoType, (false, true));
	}

	/// <summary>
	/// All type facts share one TypeAnnotation, created on first use. The tuple picks whether the
	/// type is added with OR logic, AND logic or both; AppendTypeOr and AppendTypeAnd pass exactly
	/// one of the two.
	/// </summary>
	private void AppendType(SemanticModelAdapter model, SyntaxNode typeNode, ObjectTypeInfo infoType,
		(bool or, bool and) logic)
	{
		var annotation = _annotations?.FirstOrDefault(x => x is TypeAnnotation) as TypeAnnotation;
		if (annotation == null)
		{
			annotation = new TypeAnnotation();
			_annotations ??= new HashSet<IVariableAnnotation>();
			_annotations.Add(annotation);
		}

		if (logic.or)
		{
			annotation.AppendTypeOr(model, typeNode, infoType);
		}

		if (logic.and)
		{
			annotation.AppendTypeAnd(model, typeNode, infoType);
		}
	}

	/// <summary>
	/// Returns Unknown for a null symbol or when no type facts exist.
	/// </summary>
	public ObjectTypeInfo GetTypeInfo(ITypeSymbol? typeSymbol)
	{
		if (typeSymbol is null)
		{
			return ObjectTypeInfo.Unknown;
		}

		var annotation = _annotations?.FirstOrDefault(x => x is TypeAnnotation) as TypeAnnotation;
		if (annotation == null)
		{
			return ObjectTypeInfo.Unknown;
		}

		// A direct NotType, Unknown or Empty answer is final; any other direct answer is refined
		// by checking the symbol's parent types.
		var direct = annotation.GetInfoAboutType(typeSymbol);
		switch (direct)
		{
			case ObjectTypeInfo.NotType:
			case ObjectTypeInfo.Unknown:
			case ObjectTypeInfo.Empty:
			{
				return direct;
			}
		}

		var indirect = annotation.CheckInParents(typeSymbol);
		return indirect;
	}

	public void RemoveAnnotations<T>(T type)
		where T : Enum
	{
		if (_annotations == null)
		{
			return;
		}

		_annotations.RemoveAnnotations(type);
	}

	/// <summary>
	/// Builds a Set Null constant carrying the given contract and excludes it, which makes a
	/// possibly null value non-null.
	/// </summary>
	public void ExcludeConstant(SyntaxNode? contractExpression = null, ContractType contractType = ContractType.Explicit, bool needClearAnnotations = true)
	{
		var exclude = new ReferenceVirtualValue(isNull: true, contractExpression, contractType, null, null);
		ExcludeConstant(exclude, contractExpression, contractType, needClearAnnotations);
	}

	public void AppendUtilizationEvent(SyntaxNode originatingNode, UtilizationEventType eventType, SyntaxNode site, IVirtualValue valueAtSite)
	{
		_annotations ??= new HashSet<IVariableAnnotation>();
		_annotations.Add(new VariableAnnotation<UtilizationEventType>(eventType, originatingNode, site, valueAtSite));
	}

	void IVirtualValue.AppendUtilizationEvent(SyntaxNode newOriginatingNode, VariableAnnotation<UtilizationEventType> oldAnnotation)
	{
		_annotations ??= new HashSet<IVariableAnnotation>();
		AnnotationUtils.AppendUtilizationEvent(_annotations, newOriginatingNode, oldAnnotation);
	}

	public void AppendUtilizationEvent(VariableAnnotation<UtilizationEventType> annotation)
	{
		_annotations ??= new HashSet<IVariableAnnotation>();
		_annotations.Add(annotation);
	}

	/// <summary>
	/// Adds only the utilization-event annotations of the other value, as the same annotation
	/// objects. The set is created only when the other value has annotations of any kind.
	/// </summary>
	public void MergeUtilizationAnnotations(IVirtualValue other)
	{
		if (other.Annotations.Any())
		{
			_annotations ??= new HashSet<IVariableAnnotation>();

			foreach (var annotation in other.Annotations.OfType<VariableAnnotation<UtilizationEventType>>())
			{
				_annotations.Add(annotation);
			}
		}
	}

	/// <summary>
	/// Works on a clone, so the operand is untouched. Null and NotNull swap for Set and
	/// NullCondition values; PotentialNull and Unknown null states stay as they are. Unknown and
	/// Empty values keep their null state.
	/// </summary>
	public static ReferenceVirtualValue operator !(ReferenceVirtualValue other)
	{
		var result = other.Clone();

		// A Destroyed state is not carried over to the negated value and is reset to
		// UnknownOrNotDestroyed; other destroy states are kept.
		void SetReverseDestroyState()
		{
			if (result.GetUnityObjDestroyState(out _, out _) is UnityObjectDestroyState.Destroyed)
			{
				result.SetUnityObjDestroyState(UnityObjectDestroyState.UnknownOrNotDestroyed);
			}
		}

		switch (other.State)
		{
			case VirtualState.Set:
			case VirtualState.NullCondition:
				switch (other.ValueNullState)
				{
					case NullState.NotNull:
						result.ValueNullState = NullState.Null;
						break;
					case NullState.Null:
						result.ValueNullState = NullState.NotNull;
						break;
				}

				break;
			case VirtualState.Unknown:
				break;
			case VirtualState.Empty:
				break;
		}

		SetReverseDestroyState();

		return result;
	}

	public IVirtualValue NotOperator()
	{
		return !this;
	}

	/// <summary>
	/// Interface entry point: anything other than a ReferenceVirtualValue is rejected with an
	/// ArgumentException.
	/// </summary>
	void IVirtualValue.ExcludeConstant(IVirtualValue constant, bool needClearAnnotations)
	{
		if (constant is not ReferenceVirtualValue referenceVirtualValue)
		{
			throw new ArgumentException("Constant should be of 'ReferenceVirtualValue' type.");
		}

		ExcludeConstant(referenceVirtualValue, needClearAnnotations: needClearAnnotations);
	}

	/// <summary>
	/// Narrows this value in place, knowing it does not equal other. Only a Set or NullCondition
	/// constant has an effect; an Unknown or Empty constant changes nothing. Unhandled states of
	/// this value throw NotSupportedException.
	/// </summary>
	public void ExcludeConstant(ReferenceVirtualValue other, SyntaxNode? contractExpression = null, ContractType contractType = ContractType.Explicit, bool needClearAnnotations = true)
	{
		if (other.State == VirtualState.Set)
		{
			switch (State)
			{
				case VirtualState.Unknown:
				{
					// Excluding null from an unknown value makes it a Set NotNull. Excluding a
					// non-null constant teaches nothing, so the value stays as it was.
					if (other.IsNull == true)
					{
						ValueNullState = NullState.NotNull;
						State = VirtualState.Set;

						// Computed before the check, but stored only when the constant carries
						// annotations; the merge leaves out type annotations.
						var annotations = AnnotationUtils.MergeAnnotationsAndExcludeTypeAnnotation(other, this);

						if (other.Annotations.Any())
						{
							_annotations ??= new HashSet<IVariableAnnotation>();

							if (needClearAnnotations)
							{
								_annotations.Clear();
							}
							_annotations.UnionWith(annotations);
						}

						CheckExcludeAnnotation(OriginType.DefaultNullValue, this, other, this);

						ContractExpression = contractExpression;
						ContractType = contractType;
					}

					break;
				}
				// For a Set value, the contract is overwritten whatever the outcome, even when the
				// constant is not null.
				case VirtualState.Set:
				{
					// Null minus null is a contradiction, so the value becomes Empty.
					if (IsNull == true && other.IsNull == true)
					{
						State = VirtualState.Empty;
						ValueNullState = NullState.Unknown;
						CheckExcludeAnnotation(OriginType.DefaultNullValue, this, other, this);
					}
					else if (IsNullOrPotentialNull && other.IsNull == true)
					{
						// Null or PotentialNull minus null leaves NotNull; a NotNull value is
						// unchanged.
						ValueNullState = NullState.NotNull;
						CheckExcludeAnnotation(OriginType.DefaultNullValue, this, other, this);
					}

					ContractExpression = contractExpression;
					ContractType = contractType;

					break;
				}
				// For a NullCondition value, excluding null resolves it to a Set NotNull.
				// Excluding a non-null constant loses the condition and leaves Unknown.
				case VirtualState.NullCondition:
				{
					if (other.IsNull == true)
					{
						ValueNullState = NullState.NotNull;
						State = VirtualState.Set;

						if (other.Annotations.Any())
						{
							_annotations ??= new HashSet<IVariableAnnotation>();
							if (needClearAnnotations)
							{
								_annotations.Clear();
							}
							// Unlike the Unknown case, the constant's annotations are taken as
							// they are, type annotations included.
							_annotations.UnionWith(other.Annotations);
						}

						CheckExcludeAnnotation(OriginType.DefaultNullValue, this, other, this);

						ContractExpression = contractExpression;
						ContractType = contractType;
					}
					else
					{
						State = VirtualState.Unknown;
					}

					break;
				}
				case VirtualState.Empty:
					break;
				default:
					throw new NotSupportedException();
			}
		}
		else if (other.State == VirtualState.NullCondition)
		{
			// A NullCondition constant makes a Set or NullCondition value Unknown; Unknown and
			// Empty values are kept.
			switch (State)
			{
				case VirtualState.Unknown:
					break;
				case VirtualState.Set:
				case VirtualState.NullCondition:
					State = VirtualState.Unknown;
					break;
				case VirtualState.Empty:
					break;
				default:
					throw new NotSupportedException();
			}
		}
	}

	public void ResetToDefault()
	{
		ResetToDefault(false, false, false, false);
	}

	public void ResetToDefault(bool preserveAssignments)
	{
		ResetToDefault(preserveAssignments, false, false, false);
	}

	/// <summary>
	/// Forgets what is known about the value. The flags choose what survives: assignment flags, the
	/// count, the last null check, and annotations. Contract, state and destroy state are always
	/// reset, and LastAccessNode is never touched.
	/// </summary>
	public void ResetToDefault(bool preserveAssignments, bool preserveCount, bool preserveLastNullCheck, bool preserveAnnotations)
	{
		State = VirtualState.Unknown;
		ValueNullState = NullState.Unknown;
		SetUnityObjDestroyState(UnityObjectDestroyState.UnknownOrNotDestroyed);

		if (!preserveAssignments)
		{
			// When assignments are not preserved, both flags are set to true, which marks the
			// reset value as assigned.
			Assigned = ReAssigned = true;
		}

		if (!preserveLastNullCheck)
		{
			LastNullCheck = null;
		}

		ContractExpression = null;
		ContractType = ContractType.Undefined;

		if (!preserveCount)
		{
			_count = new IntegerVirtualValue(SpecialType.System_Int64);
		}

		if (!preserveAnnotations)
		{
			_annotations?.Clear();
		}
		else
		{
			// Kept annotations still lose their bool and reference relations to other variables.
			_annotations?.RemoveAnnotations(OriginType.BoolToVariableRelation);
			_annotations?.RemoveAnnotations(OriginType.ReferenceToVariableRelation);
		}
	}

	/// <summary>
	/// Turns the value into Empty and empties the count and the annotations. Assignment flags,
	/// recorded nodes and members are kept.
	/// </summary>
	public void Clear()
	{
		State = VirtualState.Empty;
		ValueNullState = NullState.Unknown;
		SetUnityObjDestroyState(UnityObjectDestroyState.UnknownOrNotDestroyed);
		ContractExpression = null;
		ContractType = ContractType.Undefined;
		_count.Clear();
		_annotations?.Clear();
	}

	/// <summary>
	/// Returns a default value whose Parent is this; nothing else is copied.
	/// </summary>
	public ReferenceVirtualValue CopyAsDefault()
	{
		return new ReferenceVirtualValue
		{
			Parent = this
		};
	}

	IVirtualValue IVirtualValue.Clone()
	{
		return Clone();
	}

	IVirtualValue IVirtualValue.Clone(bool preserveAssigmnents)
	{
		return Clone(preserveAssigmnents);
	}

	/// <summary>
	/// Uses the private count constructor so no default count is allocated. CopyFrom then copies
	/// state, annotations and a cloned count, with members given new parents.
	/// </summary>
	public ReferenceVirtualValue Clone(bool preserveAssignments = false)
	{
		var clone = new ReferenceVirtualValue(count: null!);
		clone.CopyFrom(this, preserveAssignments, true, false);
		// Set after CopyFrom, because CopyFrom copies the source's own Parent.
		clone.Parent = this;

		return clone;
	}

	public void CopyFrom(IVirtualValue other)
	{
		CopyFrom(other, false, true, true);
	}

	public void CopyFrom(IVirtualValue other, bool preserveAssignments = false, bool preserveAnnotations = true)
	{
		CopyFrom(other, preserveAssignments, preserveAnnotations, true);
	}

	/// <summary>
	/// Makes this value a copy of other and throws ArgumentException for any other value type. The
	/// count is cloned and annotations are copied one by one, so the two values share no mutable
	/// state. Assignment flags are copied only when asked; otherwise this value keeps its own.
	/// </summary>
	protected void CopyFrom(IVirtualValue other, bool preserveAssignments = false, bool preserveAnnotations = true, bool preserveMembersParent = true)
	{
		if (other is not ReferenceVirtualValue referenceVirtualValue)
		{
			throw new ArgumentException("The value should be of 'ReferenceVirtualValue' type.");
		}

		State = referenceVirtualValue.State;
		Parent = other.Parent;
		ValueNullState = referenceVirtualValue.ValueNullState;
		// Runs before the annotation copy, and that copy clears the set. When annotations are
		// preserved, the destroy state in the end comes from the copied annotations.
		SetUnityObjDestroyState(referenceVirtualValue.GetUnityObjDestroyState(out var source, out var sourceType),
			source,
			sourceType);
		LastAccessNode = referenceVirtualValue.LastAccessNode;
		LastNullCheck = referenceVirtualValue.LastNullCheck;
		_count = referenceVirtualValue._count.Clone();
		ContractExpression = referenceVirtualValue.ContractExpression;
		ContractType = referenceVirtualValue.ContractType;

		if (preserveAssignments)
		{
			Assigned = referenceVirtualValue.Assigned;
			ReAssigned = referenceVirtualValue.ReAssigned;
		}

		if (preserveAnnotations)
		{
			// With preserveAnnotations false, this value keeps its own annotations untouched.
			_annotations?.Clear();

			if (referenceVirtualValue.Annotations.Count != 0)
			{
				_annotations ??= new HashSet<IVariableAnnotation>(referenceVirtualValue.Annotations.Count);
				foreach (var annotation in other.Annotations)
				{
					var copy = annotation.Copy();
					_annotations.Add(copy);
				}
			}
		}

		CopyMemberValues(referenceVirtualValue, preserveAssignments, preserveMembersParent);
	}

	IVirtualValue IVirtualValue.AndOperator(IVirtualValue other) => this & (ReferenceVirtualValue)other;

	/// <summary>
	/// AND merge. The result's Parent is left, and annotation kinds flagged for AND merges are
	/// dropped when a side may be null.
	/// </summary>
	public static ReferenceVirtualValue operator &(ReferenceVirtualValue left, ReferenceVirtualValue right)
	{
		var value = CalculateAnd(left, right);

		foreach (var annotationType in AnnotationTypesExcludeAfterAndMerge)
		{
			CheckExcludeAnnotation(annotationType, left, right, value);
		}

		value.Parent = left;

		return value;
	}

	/// <summary>
	/// Empty on either side gives Empty. Otherwise the result depends on the pair of states. When
	/// one side is Set, its null state and contract win over Unknown or NullCondition on the other
	/// side. Two NullCondition values, or NullCondition with Unknown, stay NullCondition, and two
	/// Unknown values stay Unknown.
	/// </summary>
	private static ReferenceVirtualValue CalculateAnd(ReferenceVirtualValue left, ReferenceVirtualValue right)
	{
		//если пустое значение, тогда результат пустое значение
		if (left.State == VirtualState.Empty || right.State == VirtualState.Empty)
		{
			return GetValueForEmpty(left, right);
		}

		// Counts and member values are intersected before the switch, so every branch below shares
		// them.
		var count = left._count & right._count;
		var memberValues =
			MergeMemberValues(left, right, (leftMembVal, rightMembVal) => leftMembVal.AndOperator(rightMembVal));

		//если одно из значений пустое - результат пустое значение
		static ReferenceVirtualValue GetValueForEmpty(ReferenceVirtualValue left, ReferenceVirtualValue right)
		{
			// The Empty side's contract is kept, with left checked first.
			if (left.State == VirtualState.Empty)
			{
				return new ReferenceVirtualValue(VirtualState.Empty,
					contractExpression: left.ContractExpression,
					contractType: left.ContractType);
			}

			if (right.State == VirtualState.Empty)
			{
				return new ReferenceVirtualValue(VirtualState.Empty,
					contractExpression: right.ContractExpression,
					contractType: right.ContractType);
			}


			return new ReferenceVirtualValue(VirtualState.Empty);
		}

		//если обе значения - значения, то результат тоже будет значением
		static ReferenceVirtualValue GetValueWhenBothSet(ReferenceVirtualValue left, ReferenceVirtualValue right,
			IntegerVirtualValue count, Dictionary<ValueMemberItem, List<IVirtualValue>> memberValues)
		{
			// AND merge of destroy states. Equal states are kept, preferring left's source.
			// Otherwise a Destroyed or UnknownOrNotDestroyed side wins over an
			// UnknownOrNotDestroyed or PotentialDestroyed one. For example, PotentialDestroyed &
			// UnknownOrNotDestroyed gives UnknownOrNotDestroyed, and Destroyed &
			// PotentialDestroyed gives Destroyed.
			UnityObjectDestroyState GetMergedDestroyStateAnd(out SyntaxNode? stateSource, out UnityDestroyStateSourceType sourceType)
			{
				var leftState = left.GetUnityObjDestroyState(out var leftSource, out var leftSourceType);
				var rightState = right.GetUnityObjDestroyState(out var rightSource, out var rightSourceType);

				if (leftState == rightState)
				{
					if (leftSource is not null)
					{
						stateSource = leftSource;
						sourceType = leftSourceType;
					}
					else
					{
						stateSource = rightSource;
						sourceType = rightSourceType;
					}

					return leftState;
				}

				if (leftState is UnityObjectDestroyState.Destroyed or UnityObjectDestroyState.UnknownOrNotDestroyed
					&& rightState is UnityObjectDestroyState.UnknownOrNotDestroyed or UnityObjectDestroyState.PotentialDestroyed)
				{
					stateSource = leftSource;
					sourceType = leftSourceType;
					return leftState;
				}

				if (rightState is UnityObjectDestroyState.Destroyed or UnityObjectDestroyState.UnknownOrNotDestroyed
					&& leftState is UnityObjectDestroyState.UnknownOrNotDestroyed or UnityObjectDestroyState.PotentialDestroyed)
				{
					stateSource = rightSource;
					sourceType = rightSourceType;
					return rightState;
				}

				stateSource = null;
				sourceType = UnityDestroyStateSourceType.Unknown;
				return UnityObjectDestroyState.UnknownOrNotDestroyed;
			}

			var destroyState = GetMergedDestroyStateAnd(out var stateSource, out var sourceType);
			ReferenceVirtualValue value;

			// Same null state on both sides keeps it: Null, NotNull, or Unknown (a Set value whose
			// null state is not known, as the count variable of a collection that Any or Contains
			// narrows); IsNull is null for Unknown, so the state itself is passed on.
			if (left.ValueNullState != NullState.PotentialNull
					&& left.IsNull == right.IsNull)
			{
				value = new ReferenceVirtualValue(left.ValueNullState,
					left.ContractExpression ?? right.ContractExpression,
					count,
					contractType: ContainerUtils.GetContractType(left, right),
					AnnotationUtils.MergeAnnotationsAnd(left, right),
					memberValues);
			}
			else if (left.ValueNullState == NullState.PotentialNull && right.ValueNullState == NullState.PotentialNull)
			{
				value = new ReferenceVirtualValue(NullState.PotentialNull, left.ContractExpression ?? right.ContractExpression,
					count,
					contractType: ContainerUtils.GetContractType(left, right),
					AnnotationUtils.MergeAnnotationsAnd(left, right),
					memberValues);
			}
			else if (left.IsNull.HasValue && right.IsNull == null
					|| right.IsNull.HasValue && left.IsNull == null)
			{
				// One side is definite and the other is PotentialNull or Unknown, so the definite
				// side wins. For example, NotNull & PotentialNull gives NotNull.
				value = new ReferenceVirtualValue(left.IsNull ?? right.IsNull!.Value,
					left.ContractExpression ?? right.ContractExpression,
					count,
					contractType: ContainerUtils.GetContractType(left, right),
					AnnotationUtils.MergeAnnotationsAnd(left, right),
					memberValues);
			}
			else
			{
				// Reached, for example, by Null & NotNull, a contradiction that yields an Empty
				// value with no annotations.
				value = new ReferenceVirtualValue(VirtualState.Empty,
					count,
					left.ContractExpression ?? right.ContractExpression,
					contractType: ContainerUtils.GetContractType(left, right),
					memberValues: memberValues);
			}

			value.SetUnityObjDestroyState(destroyState, stateSource, sourceType);
			return value;
		}

		// Assigned in each case below; the default throws for any state pair not listed.
		ReferenceVirtualValue value1 = null!;
		var destroyState = UnityObjectDestroyState.UnknownOrNotDestroyed;
		var sourceType = UnityDestroyStateSourceType.Unknown;
		SyntaxNode? stateSource = null;
		switch (left.State)
		{
			// Unlike the other cases, Unknown with Unknown gets no contract, and takes left's
			// destroy state.
			case VirtualState.Unknown when right.State == VirtualState.Unknown:
				value1 = new ReferenceVirtualValue(VirtualState.Unknown, count,
					annotations: AnnotationUtils.MergeAnnotationsAnd(left, right),
					memberValues: memberValues);
				destroyState = left.GetUnityObjDestroyState(out stateSource, out sourceType);
				value1.SetUnityObjDestroyState(destroyState, stateSource, sourceType);
				break;
			// Annotations are merged with right first here, while the symmetric Set with Unknown
			// case passes left first.
			case VirtualState.Unknown when right.State == VirtualState.Set:
				value1 = new ReferenceVirtualValue(right.ValueNullState, right.ContractExpression, count,
					contractType: right.ContractType,
					AnnotationUtils.MergeAnnotationsAnd(right, left),
					memberValues);
				destroyState = right.GetUnityObjDestroyState(out stateSource, out sourceType);
				value1.SetUnityObjDestroyState(destroyState, stateSource, sourceType);
				break;
			case VirtualState.Unknown when right.State == VirtualState.NullCondition:
				value1 = new ReferenceVirtualValue(VirtualState.NullCondition, count,
					annotations: AnnotationUtils.MergeAnnotationsAnd(left, right),
					memberValues: memberValues);
				destroyState = right.GetUnityObjDestroyState(out stateSource, out sourceType);
				value1.SetUnityObjDestroyState(destroyState, stateSource, sourceType);
				break;
			case VirtualState.Set when right.State == VirtualState.Unknown:
				value1 = new ReferenceVirtualValue(left.ValueNullState, left.ContractExpression, count,
					contractType: left.ContractType,
					AnnotationUtils.MergeAnnotationsAnd(left, right),
					memberValues);
				destroyState = left.GetUnityObjDestroyState(out stateSource, out sourceType);
				value1.SetUnityObjDestroyState(destroyState, stateSource, sourceType);
				break;
			case VirtualState.Set when right.State == VirtualState.Set:
				value1 = GetValueWhenBothSet(left, right, count, memberValues);
				break;
			case VirtualState.Set when right.State == VirtualState.NullCondition:
				value1 = new ReferenceVirtualValue(left.ValueNullState, left.ContractExpression, count,
					contractType: left.ContractType,
					AnnotationUtils.MergeAnnotationsAnd(left, right),
					memberValues);
				destroyState = left.GetUnityObjDestroyState(out stateSource, out sourceType);
				value1.SetUnityObjDestroyState(destroyState, stateSource, sourceType);
				break;
			case VirtualState.NullCondition when right.State == VirtualState.Unknown:
				value1 = new ReferenceVirtualValue(VirtualState.NullCondition, count,
					annotations: AnnotationUtils.MergeAnnotationsAnd(left, right),
					memberValues: memberValues);
				destroyState = left.GetUnityObjDestroyState(out stateSource, out sourceType);
				value1.SetUnityObjDestroyState(destroyState, stateSource, sourceType);
				break;
			case VirtualState.NullCondition when right.State == VirtualState.Set:
				value1 = new ReferenceVirtualValue(right.ValueNullState, right.ContractExpression, count,
					contractType: right.ContractType,
					AnnotationUtils.MergeAnnotationsAnd(left, right),
					memberValues);
				destroyState = right.GetUnityObjDestroyState(out stateSource, out sourceType);
				value1.SetUnityObjDestroyState(destroyState, stateSource, sourceType);
				break;
			case VirtualState.NullCondition when right.State == VirtualState.NullCondition:
				value1 = new ReferenceVirtualValue(VirtualState.NullCondition, count,
					annotations: AnnotationUtils.MergeAnnotationsAnd(left, right),
					memberValues: memberValues);
				destroyState = left.GetUnityObjDestroyState(out stateSource, out sourceType);
				value1.SetUnityObjDestroyState(destroyState, stateSource, sourceType);
				break;
			default:
				throw new NotSupportedException();
		}

		// Value-origin annotations of an AND result come from left alone, replacing whatever the
		// merge produced.
		value1.RemoveAnnotations(OriginType.Value);
		value1.AppendAnnotations(left.FindAnnotations(OriginType.Value));

		return value1;
	}

	IVirtualValue IVirtualValue.OrOperator(IVirtualValue other) => this | (ReferenceVirtualValue)other;

	/// <summary>
	/// Null or PotentialNull counts as potentially null unless the contract type is Expression or
	/// OwnerNotNull. For example, a Null value with an Expression contract does not count.
	/// </summary>
	private static bool CanBePotentialNull(ReferenceVirtualValue value)
	{
		return value.IsNullOrPotentialNull && value.ContractType != ContractType.Expression && value.ContractType != ContractType.OwnerNotNull;
	}

	private static bool CanBePotentialNull(ReferenceVirtualValue left, ReferenceVirtualValue right)
	{
		return CanBePotentialNull(left) || CanBePotentialNull(right);
	}

	/// <summary>
	/// OR merge. The result's Parent is right, and annotation kinds flagged for OR merges are
	/// dropped when a side may be null.
	/// </summary>
	public static ReferenceVirtualValue operator |(ReferenceVirtualValue left, ReferenceVirtualValue right)
	{
		var value = CalculateOr(left, right);

		foreach (var annotationType in AnnotationTypesExcludeAfterOrMerge)
		{
			CheckExcludeAnnotation(annotationType, left, right, value);
		}

		value.Parent = right;

		return value;
	}

	/// <summary>
	/// A side counts as null when its state is not Unknown and it is definitely null, or it may be
	/// potentially null and lacks this annotation kind. If the result carries the annotation and
	/// either side is null, or the result is NotNull, the annotation is removed. The contract is
	/// then taken from the null side, with right applied last.
	/// </summary>
	private static void CheckExcludeAnnotation<T>(T annotationType, ReferenceVirtualValue left,
		ReferenceVirtualValue right, ReferenceVirtualValue value)
		where T : Enum
	{
		var isLeftNull = left.State != VirtualState.Unknown && (left.IsNull == true || CanBePotentialNull(left) && !left.ContainsAnnotation(annotationType));
		var isRightNull = right.State != VirtualState.Unknown && (right.IsNull == true || CanBePotentialNull(right) && !right.ContainsAnnotation(annotationType));

		if (value.ContainsAnnotation(annotationType))
		{
			if (isLeftNull || isRightNull || value.IsNull == false)
			{
				value.RemoveAnnotations(annotationType);

				if (isLeftNull)
				{
					value.ContractExpression = left.ContractExpression;
					value.ContractType = left.ContractType;
				}

				if (isRightNull)
				{
					value.ContractExpression = right.ContractExpression;
					value.ContractType = right.ContractType;
				}
			}
		}
	}

	/// <summary>
	/// OR merge. Counts are joined, contract type and expression come from ContainerUtils, and
	/// member values are OR-ed.
	/// </summary>
	private static ReferenceVirtualValue CalculateOr(ReferenceVirtualValue left, ReferenceVirtualValue right)
	{
		var count = left._count | right._count;
		var (resultContract, resultContractExpr) = ContainerUtils.GetContractTypeAndExpressionOR(left, right);
		var memberValues = MergeMemberValues(left, right, (leftMembVal, rightMembVal) => leftMembVal.OrOperator(rightMembVal));
		ReferenceVirtualValue value = null!;
		var unityDestroyObjState = UnityObjectDestroyState.UnknownOrNotDestroyed;
		var destroyStateSourceType = UnityDestroyStateSourceType.Unknown;
		SyntaxNode? destroyStateSource = null;

		switch (left.State, right.State)
		{
			// Case order matters: Unknown on either side wins before NullCondition is checked, so
			// Unknown | NullCondition goes to GetValueWhenAllUnknown.
			case (VirtualState.Unknown, _):
			case (_, VirtualState.Unknown):
			{
				value = GetValueWhenAllUnknown(left, right, count, contract: (resultContract, resultContractExpr), memberValues);
				break;
			}
			// Any remaining NullCondition, including NullCondition | Empty, yields NullCondition.
			case (VirtualState.NullCondition, _):
			case (_, VirtualState.NullCondition):
			{
				value = new ReferenceVirtualValue(VirtualState.NullCondition, count,
					annotations: AnnotationUtils.MergeAnnotationsOr(left, right),
					memberValues: memberValues);
				break;
			}
			case (VirtualState.Empty, VirtualState.Empty):
			{
				value = new ReferenceVirtualValue(VirtualState.Empty, count);
				break;
			}
			// Empty adds no possibilities, so the Set side is copied with its annotations and
			// destroy state. Its contract type becomes Explicit when it has a contract expression.
			case (VirtualState.Empty, VirtualState.Set):
			{
				value = new ReferenceVirtualValue(right.ValueNullState, right.ContractExpression,
					count,
					ContractType.Explicit,
					right.Annotations,
					memberValues);

				unityDestroyObjState = right.GetUnityObjDestroyState(out destroyStateSource, out destroyStateSourceType);
				value.SetUnityObjDestroyState(unityDestroyObjState, destroyStateSource, destroyStateSourceType);
				break;
			}
			case (VirtualState.Set, VirtualState.Empty):
			{
				value = new ReferenceVirtualValue(left.ValueNullState, left.ContractExpression,
					count,
					ContractType.Explicit,
					left.Annotations,
					memberValues);

				unityDestroyObjState = left.GetUnityObjDestroyState(out destroyStateSource, out destroyStateSourceType);
				value.SetUnityObjDestroyState(unityDestroyObjState, destroyStateSource, destroyStateSourceType);
				break;
			}
			case (VirtualState.Set, VirtualState.Set):
			{
				value = GetValueWhenBothSet(left, right, count, contract: (resultContract, resultContractExpr), memberValues);
				break;
			}
			default:
				throw new NotSupportedException();
		}

		// Unlike AND, an OR result keeps the Value-origin annotations of both sides.
		value.RemoveAnnotations(OriginType.Value);
		value.AppendAnnotations(left.FindAnnotations(OriginType.Value));
		value.AppendAnnotations(right.FindAnnotations(OriginType.Value));

		return value;
	}

	/// <summary>
	/// Used when at least one side is Unknown. A Set side that may be potentially null makes the
	/// result PotentialNull with the merged contract; otherwise the result is Unknown with merged
	/// annotations. The destroy state uses the OR rules of GetMergedDestroyState.
	/// </summary>
	internal static ReferenceVirtualValue GetValueWhenAllUnknown(
		ReferenceVirtualValue left, ReferenceVirtualValue right,
		IntegerVirtualValue count, (ContractType type, SyntaxNode? node) contract,
		Dictionary<ValueMemberItem, List<IVirtualValue>> memberValues)
	{
		var destroyState = GetMergedDestroyState(left, right, out var stateSource, out var sourceType);

		ReferenceVirtualValue value;
		if (left.State == VirtualState.Set && CanBePotentialNull(left)
				|| right.State == VirtualState.Set && CanBePotentialNull(right))
		{
			value = new ReferenceVirtualValue(NullState.PotentialNull, contract.node, contract.type,
				AnnotationUtils.MergeAnnotationsOr(left, right),
				memberValues);
		}
		else
		{
			value = new ReferenceVirtualValue(VirtualState.Unknown, count,
				annotations: AnnotationUtils.MergeAnnotationsOr(left, right),
				memberValues: memberValues);
		}

		value.SetUnityObjDestroyState(destroyState, stateSource, sourceType);

		return value;
	}

	/// <summary>
	/// OR merge of two Set values. An equal null state is kept. Differing states become
	/// PotentialNull if either side may be potentially null, and Unknown otherwise. For example,
	/// Null | NotNull with no special contract gives PotentialNull, while a Null side with an
	/// Expression contract gives Unknown.
	/// </summary>
	internal static ReferenceVirtualValue GetValueWhenBothSet(ReferenceVirtualValue left, ReferenceVirtualValue right,
		IntegerVirtualValue count, (ContractType type, SyntaxNode? node) contract, Dictionary<ValueMemberItem, List<IVirtualValue>> memberValues)
	{
		var destroyState = GetMergedDestroyState(left, right, out var stateSource, out var sourceType);

		ReferenceVirtualValue value = null!;
		// Same null state on both sides keeps it: Null, NotNull, or Unknown (a Set value whose
		// null state is not known, as the count variable of a collection that Any or Contains
		// narrows); IsNull is null for Unknown, so the state itself is passed on.
		if (left.ValueNullState != NullState.PotentialNull
				&& left.IsNull == right.IsNull)
		{
			value = new ReferenceVirtualValue(left.ValueNullState,
				left.ContractExpression ?? right.ContractExpression,
				count,
				ContainerUtils.GetContractType(left, right),
				AnnotationUtils.MergeAnnotationsOr(left, right),
				memberValues);
		}
		else if (CanBePotentialNull(left, right))
		{
			value = new ReferenceVirtualValue(NullState.PotentialNull, contract.node, count,
				contract.type,
				annotations: AnnotationUtils.MergeAnnotationsOr(left, right),
				memberValues: memberValues);
		}
		else
		{
			// This branch drops the annotations of both sides and keeps no contract.
			value = new ReferenceVirtualValue(VirtualState.Unknown, count,
				memberValues: memberValues);
		}

		value.SetUnityObjDestroyState(destroyState, stateSource, sourceType);
		return value;
	}

	/// <summary>
	/// OR merge of destroy states. Equal states are kept with left's source. Otherwise a Destroyed
	/// side wins, then a PotentialDestroyed side, left checked first, but only if that state did
	/// not come from an Expression source. For example, Destroyed from an Expression with
	/// PotentialDestroyed from another source gives PotentialDestroyed.
	/// </summary>
	internal static UnityObjectDestroyState GetMergedDestroyState(
		ReferenceVirtualValue left,
		ReferenceVirtualValue right,
		out SyntaxNode? stateSource,
		out UnityDestroyStateSourceType sourceType)
	{
		var ldestroyState = left.GetUnityObjDestroyState(out var lsource, out var lsourceType);
		var rdestroyState = right.GetUnityObjDestroyState(out var rsource, out var rsourceType);

		if (ldestroyState == rdestroyState)
		{
			stateSource = lsource;
			sourceType = lsourceType;
			return ldestroyState;
		}

		if (lsourceType != UnityDestroyStateSourceType.Expression && ldestroyState == UnityObjectDestroyState.Destroyed)
		{
			stateSource = lsource;
			sourceType = lsourceType;
			return ldestroyState;
		}

		if (rsourceType != UnityDestroyStateSourceType.Expression && rdestroyState == UnityObjectDestroyState.Destroyed)
		{
			stateSource = rsource;
			sourceType = rsourceType;
			return rdestroyState;
		}

		if (lsourceType != UnityDestroyStateSourceType.Expression && ldestroyState == UnityObjectDestroyState.PotentialDestroyed)
		{
			stateSource = lsource;
			sourceType = lsourceType;
			return ldestroyState;
		}

		if (rsourceType != UnityDestroyStateSourceType.Expression && rdestroyState == UnityObjectDestroyState.PotentialDestroyed)
		{
			stateSource = rsource;
			sourceType = rsourceType;
			return rdestroyState;
		}

		// No side qualified, for example both non-default states came from Expression sources, so
		// the merged state falls back to UnknownOrNotDestroyed with no source.
		sourceType = UnityDestroyStateSourceType.Unknown;
		stateSource = null;
		return UnityObjectDestroyState.UnknownOrNotDestroyed;
	}

	/// <summary>
	/// Stricter than Equals: utilization annotations are compared too, and the last access and last
	/// null check nodes must be the same instances.
	/// </summary>
	public bool PreciseEquals(IVirtualValue other)
	{
		return EqualsInternal(other, compareUtilization: true)
				&& other is ReferenceVirtualValue obj
				&& obj.LastAccessNode == LastAccessNode
				&& obj.LastNullCheck == LastNullCheck;
	}

	public override bool Equals(object? obj) => EqualsInternal(obj, compareUtilization: false);

	/// <summary>
	/// Compares state, IsNull, count, members and annotations. Count is read through the
	/// normalising getter on both sides.
	/// </summary>
	private bool EqualsInternal(object? obj, bool compareUtilization)
	{
		// Any other type returns false, because this can't be the same object as a non-reference
		// value.
		if (obj is not ReferenceVirtualValue referenceVirtualValue)
		{
			return ReferenceEquals(this, obj);
		}

		if (State == referenceVirtualValue.State
				&& IsNull == referenceVirtualValue.IsNull
				&& Count.Equals(referenceVirtualValue.Count)
				&& MembersEquals(referenceVirtualValue)
				&& AnnotationUtils.AreAnnotationsEqual(_annotations, referenceVirtualValue._annotations, compareUtilization))
		{
			return true;
		}

		return false;
	}

	/// <summary>
	/// Uses only IsNull, which Equals also requires to match, so equal values always hash alike.
	/// </summary>
	public override int GetHashCode() => IsNull.GetHashCode();

	/// <summary>
	/// Null on the left is equal only to null on the right; otherwise Equals decides.
	/// </summary>
	public static bool operator ==(ReferenceVirtualValue? a, ReferenceVirtualValue? b)
	{
		if (a is null)
		{
			return ReferenceEquals(a, b);
		}

		return a.Equals(b);
	}

	public static bool operator !=(ReferenceVirtualValue? a, ReferenceVirtualValue? b)
	{
		if (a is null)
		{
			return !ReferenceEquals(a, b);
		}

		return !a.Equals(b);
	}

	/// <summary>
	/// Debug form. For example, a Set NotNull value that has been assigned and has nothing else
	/// prints as [NotNull;Asgnd;]. A state outside the four known ones prints Incorrect State;.
	/// </summary>
	public override string ToString()
	{
		var strNull = string.Empty;
		switch (State)
		{
			case VirtualState.Empty:
			{
				strNull += "Empty;";
				break;
			}
			case VirtualState.Set:
			{
				strNull += ValueNullState + ";";
				break;
			}
			case VirtualState.NullCondition:
			{
				strNull += "Null condition;";
				break;
			}
			case VirtualState.Unknown:
			{
				strNull += "Unknown;";
				break;
			}
			default:
				return "Incorrect State;";
		}

		return
			$"[{strNull}{(LastAccessNode != null ? "LstAcss:" + LastAccessNode.GetNormalizedText() + ";" : "")}{(LastNullCheck != null ? "LstNllChk:" + LastNullCheck.GetNormalizedText() + ";" : "")}{(Assigned ? $"Asgnd;" : "")}{(ReAssigned ? "RAsgnd;" : "")}{(ContractExpression != null ? "(Ctr:" + ContractType + ");" : "")}{(Annotations.Any() ? $"(" + string.Join(",", Annotations.Select((Func<IVariableAnnotation, string>)(item => item.TypeString))) + ")" : string.Empty)}]";
	}

	/// <summary>
	/// Adds by set union, so annotations already present are not added twice.
	/// </summary>
	public void AppendAnnotations(IEnumerable<IVariableAnnotation> annotations)
	{
		_annotations ??= new HashSet<IVariableAnnotation>();
		_annotations.UnionWith(annotations);
	}

	/// <summary>
	/// Removes every stored annotation found in the given sequence, testing membership against that
	/// sequence for each entry.
	/// </summary>
	public void RemoveAnnotations(IEnumerable<IVariableAnnotation> annotations)
	{
		_annotations ??= new HashSet<IVariableAnnotation>();
		_annotations.RemoveWhere(a => annotations.Contains(a));
	}
}
