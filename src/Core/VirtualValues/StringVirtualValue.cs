/*
 * Models the possible contents of a string during analysis. Its state is Unknown (any string), Set
 * (the candidates and exclusions below) or Empty (no string), alongside a candidate set capped at
 * 1000, an exclusion set, a letter-case summary, a flag that rules out null and whitespace, a
 * contract and a lazily created annotation set. SetConstant, AppendConstant and ExcludeConstant
 * narrow one instance in place, and individual candidate additions go through AppendValue and then
 * UpdateCaseAfterAddNewValue so the cap, the whitespace flag and the case stay in step. The +, &
 * and | operators build a new instance for concatenation, intersection and union, ! swaps
 * candidates with exclusions, and Clone, & and | point the result's Parent at the source, left
 * operand and right operand respectively. HasValue answers whether one concrete string is
 * possible, and Equals compares content rather than the full state.
 */
using System.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.CodeAnalysis;

namespace BelraVex.ObmeRix.Core.VirtualValues;

public class StringVirtualValue : IVirtualValue
{
    /// <summary>
    /// Set the first time AppendValue finds 1000 candidates already stored; from then on every
    /// further candidate is dropped. Clear, ResetToDefault and CopyFrom neither reset nor copy it,
    /// so it stays with the instance.
    /// </summary>
    public bool Overflown { get; private set; }

    /// <summary>
    /// Upper bound on stored candidates: the 1000th distinct candidate is still stored, and the
    /// next one trips Overflown.
    /// </summary>
    private const int MAX_VALUES_ALLOWED = 1000;

    public IVirtualValue Parent { get; set; }
    public VirtualState State { get; private set; }
    /// <summary>
    /// Returns the live set, not a copy; adding through it skips AppendValue's cap, whitespace flag
    /// and case update. SetCaseForAllValues, CopyFrom and the ! operator replace the underlying
    /// set, so a reference taken earlier can go stale.
    /// </summary>
    public ICollection<string> Values => _values;
    /// <summary>
    /// In the Set state an empty candidate set places no restriction beyond the exclusions and the
    /// whitespace flag, as HasValue shows; a non-empty one lists the only possible strings.
    /// </summary>
    private HashSet<string> _values = [];
    public ICollection<string> ExcludedValues => _excludedValues;
    /// <summary>
    /// Strings ruled out. HasValue checks them before the candidates, so a string present in both
    /// sets counts as impossible.
    /// </summary>
    private HashSet<string> _excludedValues = [];
    public bool Assigned { get; set; }
    /// <summary>
    /// When true the value cannot be null, empty or whitespace; AppendValue recomputes it from the
    /// candidates and HasValue enforces it in the Set state.
    /// </summary>
    private bool _notAWhiteSpace;
    public bool NotAWhitespace
    {
        get => _notAWhiteSpace;
        set => _notAWhiteSpace = value;
    }
    public SyntaxNode ContractExpression { get; private set; }
    public ContractType ContractType { get; private set; }
    public StringVirtualValueCase Case { get; private set; }
    /// <summary>
    /// Stays null until an annotation is first added; readers go through Annotations, which then
    /// yields an empty array.
    /// </summary>
    private HashSet<IVariableAnnotation> _annotations;
    /// <summary>
    /// Exposes the live set itself, cast to the read-only interface, so later changes to this value
    /// show through.
    /// </summary>
    public IReadOnlyCollection<IVariableAnnotation> Annotations =>
            (IReadOnlyCollection<IVariableAnnotation>)_annotations ?? Array.Empty<IVariableAnnotation>();

    /// <summary>
    /// NotAWhitespace, exclusions and the contract do not affect this check.
    /// </summary>
    /// <summary>
    /// True when the string is not known: its state is not set.
    /// </summary>
    public bool IsAbstractValue => State != VirtualState.Set;

    /// <summary>
    /// ExcludedValues, NotAWhitespace, the contract and Parent are not checked, so an Unknown value
    /// holding only exclusions still counts as default.
    /// </summary>
    public bool IsDefault => State == VirtualState.Unknown
                                && Case == StringVirtualValueCase.Unknown
                                && !Assigned
                                && (_annotations == null || _annotations.Count == 0)
                                && Values.Count == 0;

    /// <summary>
    /// Leaves State at the enum's default value and Assigned false; callers set the rest through
    /// object initializers or the mutators.
    /// </summary>
    public StringVirtualValue()
    { }

    /// <summary>
    /// ContractType is taken only together with a non-null contract expression; without one it
    /// keeps the enum default. Assigned stays false and no candidates are added.
    /// </summary>
    public StringVirtualValue(VirtualState state
            , StringVirtualValueCase caseToSet = StringVirtualValueCase.Unknown
            , SyntaxNode contractExpression = null
            , ContractType contractType = ContractType.Explicit
            , bool notAWhitespace = false)
    {
        State = state;
        Case = caseToSet;
        ContractExpression = contractExpression;
        NotAWhitespace = notAWhitespace;
        if (contractExpression != null)
            ContractType = contractType;
    }

    /// <summary>
    /// Only the case summary is set; State keeps its enum default and no candidates exist, so the
    /// case describes an otherwise unknown string.
    /// </summary>
    public StringVirtualValue(StringVirtualValueCase caseToSet)
    {
        Case = caseToSet;
    }

    /// <summary>
    /// Callers check for duplicates first and call UpdateCaseAfterAddNewValue afterwards. The flag
    /// is recomputed before the cap check, so it also reflects a value the cap then drops. Example:
    /// candidates {"a"} plus "b" give true; adding " ", or having a null candidate already stored,
    /// gives false.
    /// </summary>
    private void AppendValue(string value)
    {
        if (String.IsNullOrWhiteSpace(value))
            NotAWhitespace = false;
        else
        {
            NotAWhitespace = true;
            // A single null or whitespace candidate already stored makes the whole value possibly
            // whitespace.
            foreach (string val in _values)
                if (String.IsNullOrWhiteSpace(val))
                {
                    NotAWhitespace = false;
                    break;
                }
        }

        // Once tripped, values stay dropped even if later exclusions shrink the set below the cap.
        if (Overflown == true)
        {
            return;
        }

        if (Values.Count < MAX_VALUES_ALLOWED)
        {
            Values.Add(value);
        }
        else
        {
            // The state stays Set, so the stored candidates no longer cover every string the value
            // may hold.
            Overflown = true;
        }
    }

    /// <summary>
    /// Replaces all candidates and exclusions with the one string, leaving the state Set, Assigned
    /// true and the case equal to that string's own case. With needClearAnnotations false, existing
    /// annotations survive the reset.
    /// </summary>
    public void SetConstant(string constantValue
            , SyntaxNode contractExpression = null
            , ContractType contractType = ContractType.Explicit
            , bool needClearAnnotations = true)
    {
        Values.Clear();
        ExcludedValues.Clear();
        if (needClearAnnotations)
            _annotations?.Clear();
        // Clearing first makes the new string the only candidate, so UpdateCaseAfterAddNewValue
        // takes its case directly instead of merging with old ones.
        AppendConstant(constantValue, contractExpression, contractType);
    }

    /// <summary>
    /// A string already present is not re-added, but the state, Assigned and the contract are still
    /// overwritten; calling with the default arguments replaces an existing contract with null and
    /// Explicit. ExcludedValues is not touched.
    /// </summary>
    public void AppendConstant(string newValue
            , SyntaxNode contractExpression = null
            , ContractType contractType = ContractType.Explicit)
    {
        State = VirtualState.Set;
        if (!Values.Contains(newValue))
        {
            AppendValue(newValue);
            UpdateCaseAfterAddNewValue(newValue);
        }

        Assigned = true;
        ContractExpression = contractExpression;
        ContractType = contractType;
    }

    /// <summary>
    /// Wraps the string in a temporary Set value with exactly one candidate so it passes the guards
    /// of the StringVirtualValue overload. The temporary carries no annotations, so the annotation
    /// step there is skipped and needClearAnnotations has no effect on this path. A null string is
    /// wrapped and excluded like any other.
    /// </summary>
    public void ExcludeConstant(string value
            , SyntaxNode contractExpression = null
            , ContractType contractType = ContractType.Explicit
            , bool needClearAnnotations = true)
    {
        StringVirtualValue newValue = new StringVirtualValue();
        newValue.AppendConstant(value);
        newValue.ContractExpression = contractExpression;
        newValue.ContractType = contractType;
        ExcludeConstant(newValue, needClearAnnotations);
    }

    /// <summary>
    /// Turns "one of the candidates, none of the exclusions" into its opposite by swapping the two
    /// sets. For example, Set with candidates {"a"} becomes Set with no candidates and exclusions
    /// {"a"}, meaning any string but "a". State, Case and NotAWhitespace are copied from the
    /// operand unchanged, and the clone's Assigned is false.
    /// </summary>
    public static StringVirtualValue operator !(StringVirtualValue other)
    {
        StringVirtualValue result = other.Clone();
        // Negation swaps the two sets; the clone's own copies are swapped, so the result and the
        // operand share no HashSet instance.
        (result._values, result._excludedValues) = (result._excludedValues, result._values);
        // Replaces the clone's annotation set with the operand's annotations when the operand has
        // any.
        if (other.Annotations.Any())
        {
            result._annotations ??= [];

            result._annotations.Clear();
            result._annotations.UnionWith(other.Annotations);
        }
        return result;
    }

    public IVirtualValue NotOperator()
    {
        return !this;
    }

    /// <summary>
    /// Rejects any other value type with ArgumentException before delegating.
    /// </summary>
    void IVirtualValue.ExcludeConstant(IVirtualValue constant, bool needClearAnnotations)
    {
        if (constant is not StringVirtualValue other)
            throw new ArgumentException("Constant should be of 'StringVirtualValue' type.");
        ExcludeConstant(other, needClearAnnotations);
    }

    /// <summary>
    /// Records a utilization event with its originating node, site and the value seen there; the
    /// set is created on first use.
    /// </summary>
    public void AppendUtilizationEvent(SyntaxNode originatingNode, UtilizationEventType eventType, SyntaxNode site, IVirtualValue valueAtSite)
    {
        _annotations ??= [];
        _annotations.Add(new VariableAnnotation<UtilizationEventType>(eventType, originatingNode, site, valueAtSite));
    }

    public void AppendUtilizationEvent(VariableAnnotation<UtilizationEventType> annotation)
    {
        _annotations ??= [];
        _annotations.Add(annotation);
    }

    /// <summary>
    /// Ensures the set exists so AnnotationUtils always receives a non-null collection.
    /// </summary>
    void IVirtualValue.AppendUtilizationEvent(SyntaxNode newOriginatingNode, VariableAnnotation<UtilizationEventType> oldAnnotation)
    {
        _annotations ??= [];
        AnnotationUtils.AppendUtilizationEvent(_annotations, newOriginatingNode, oldAnnotation);
    }

    public void AppendAnnotations(IEnumerable<IVariableAnnotation> annotations)
    {
        _annotations ??= [];
        _annotations.UnionWith(annotations);
    }

    /// <summary>
    /// Each stored annotation is tested with Enumerable.Contains against the argument, so the
    /// argument is enumerated once per stored annotation. The set is created even when there is
    /// nothing to remove.
    /// </summary>
    public void RemoveAnnotations(IEnumerable<IVariableAnnotation> annotations)
    {
        _annotations ??= [];
        _annotations.RemoveWhere(a => annotations.Contains(a));
    }

    /// <summary>
    /// Only utilization-event annotations are taken from the other value; origin annotations and
    /// any other kinds are left behind.
    /// </summary>
    public void MergeUtilizationAnnotations(IVirtualValue other)
    {
        if (other.Annotations.Any())
        {
            _annotations ??= [];
            foreach (VariableAnnotation<UtilizationEventType> ann in other.Annotations.OfType<VariableAnnotation<UtilizationEventType>>())
            {
                _ = _annotations.Add(ann);
            }
        }
    }

    /// <summary>
    /// While the set has never been created there is nothing to remove, so it is not created here.
    /// </summary>
    public void RemoveAnnotations<T>(T type) where T: Enum
    {
        if (_annotations is null)
            return;
        AnnotationUtils.RemoveAnnotations(_annotations, type);
    }

    /// <summary>
    /// Acts only when the other value is Set with exactly one candidate and ignores anything else.
    /// Unknown becomes Set with no candidates and that one exclusion, meaning any string but it.
    /// Set loses the string from its candidates and records it as excluded. Empty stays as it is.
    /// The contract is taken from the other value.
    /// </summary>
    public void ExcludeConstant(StringVirtualValue other, bool needClearAnnotations = true)
    {
        if (other.State != VirtualState.Set)
            return;
        if (other.Values.Count != 1)
            return;

        switch (State)
        {
            // No candidates are added, so Case is left as it was.
            case VirtualState.Unknown:
                Values.Clear();
                ExcludedValues.Add(other.Values.First());
                State = VirtualState.Set;
                ContractExpression = other.ContractExpression;
                ContractType = other.ContractType;
                if (other.Annotations.Any())
                {
                    _annotations ??= [];
                    // Annotations are replaced or merged only when the excluded value brings some;
                    // otherwise the current ones stay.
                    if (needClearAnnotations)
                        _annotations.Clear();
                    _annotations.UnionWith(other.Annotations);
                }
                break;
            case VirtualState.Set:
                // Removing the last candidate leaves no string at all; the value becomes Empty and,
                // like an Empty value, keeps its contract and annotations.
                if (Values.Remove(other.Values.First()) && Values.Count == 0)
                {
                    State = VirtualState.Empty;
                    break;
                }
                // Reached when the string was not a candidate, when the candidates were already
                // empty, or when other candidates remain. Example: {"a","b"} minus "a" leaves
                // {"b"} with exclusions {"a"} and Case recomputed from "b".
                ExcludedValues.Add(other.Values.First());
                UpdateCaseForAllValues();
                ContractExpression = other.ContractExpression;
                ContractType = other.ContractType;
                if (other.Annotations.Any())
                {
                    _annotations ??= [];
                    if (needClearAnnotations)
                        _annotations.Clear();
                    _annotations.UnionWith(other.Annotations);
                }
                break;
            case VirtualState.Empty:
                break;
            default:
                // Any state outside Unknown, Set and Empty is rejected.
                throw new NotSupportedException();
        }
    }

    /// <summary>
    /// The expression is always replaced. With a non-null expression, the type changes only when
    /// ContainerUtils.CanOverrideContractType allows moving from the current type to the new one; a
    /// null expression resets the type to Undefined.
    /// </summary>
    public void SetContract(SyntaxNode contractExpression, ContractType contractType = ContractType.Explicit)
    {
        ContractExpression = contractExpression;
        if (contractExpression != null)
        {
            if (ContainerUtils.CanOverrideContractType(this.ContractType, contractType))
                this.ContractType = contractType;
        }
        else
            this.ContractType = ContractType.Undefined;
    }

    /// <summary>
    /// The annotation uses the originating node as its site and carries no value at the site. A
    /// two-argument call binds here rather than to the next overload, and both give the same
    /// annotation.
    /// </summary>
    public void AppendOrigin(SyntaxNode originatingNode, OriginType originType)
    {
        if (_annotations is null)
            _annotations = [];
        _annotations.Add(new VariableAnnotation<OriginType>(originType, originatingNode, originatingNode, null));
    }

    /// <summary>
    /// Same as the overload above, with an optional value recorded at the site.
    /// </summary>
    public void AppendOrigin(SyntaxNode originatingNode, OriginType originType, IVirtualValue valueAtSite = null)
    {
        if (_annotations is null)
            _annotations = [];
        _annotations.Add(new VariableAnnotation<OriginType>(originType, originatingNode, originatingNode, valueAtSite));
    }

    /// <summary>
    /// Equivalent to ResetToDefault(false), which marks the value as assigned.
    /// </summary>
    public void ResetToDefault()
    {
        ResetToDefault(false);
    }

    /// <summary>
    /// Returns the value to Unknown with no candidates, exclusions, case or annotations. With
    /// preserveAssignments false, Assigned is set to true; with true, it keeps its current value.
    /// The contract, NotAWhitespace, Parent and Overflown are kept.
    /// </summary>
    public void ResetToDefault(bool preserveAssignments)
    {
        Values.Clear();
        ExcludedValues.Clear();
        State = VirtualState.Unknown;
        if (!preserveAssignments)
            Assigned = true;
        Case = StringVirtualValueCase.Unknown; 
        _annotations?.Clear();
    }

    /// <summary>
    /// Unlike ResetToDefault, this yields Empty, meaning no string at all, and drops the contract
    /// and the whitespace flag; Assigned, Parent and Overflown are kept.
    /// </summary>
    public void Clear()
    {
        Values.Clear();
        ExcludedValues.Clear();
        State = VirtualState.Empty;
        Case = StringVirtualValueCase.Unknown;
        ContractExpression = null;
        ContractType = ContractType.Undefined;
        NotAWhitespace = false;
        _annotations?.Clear();
    }

    /// <summary>
    /// Nothing is copied; the result is a fresh value whose Parent points to this one.
    /// </summary>
    public StringVirtualValue CopyAsDefault()
    {
        return new StringVirtualValue { Parent = this };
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
    /// Copies content and annotations into a new instance, then replaces the Parent that CopyFrom
    /// took from this value with this value itself. With preserveAssignments false the clone's
    /// Assigned stays false; Overflown is never copied.
    /// </summary>
    public StringVirtualValue Clone(bool preserveAssignments = false)
    {
        StringVirtualValue result = new StringVirtualValue();
        result.CopyFrom(this, preserveAssignments, true);
        result.Parent = this;
        return result;
    }

    public void CopyFrom(IVirtualValue other)
    {
        CopyFrom(other, false, true);
    }

    /// <summary>
    /// Throws ArgumentException for any other value type. The candidate and exclusion sets become
    /// this instance's own copies, while the annotation objects themselves are shared. With
    /// preserveAssignments false, this value's own Assigned is left untouched rather than cleared;
    /// with preserveAnnotations false, its own annotations are kept.
    /// </summary>
    public void CopyFrom(IVirtualValue other, bool preserveAssignments, bool preserveAnnotations)
    {
        if (other is not StringVirtualValue value)
            throw new ArgumentException("The value should be of 'StringVirtualValue' type.");

        State = value.State;
        Parent = other.Parent;
        // The old candidate set is emptied before being replaced, so a reference obtained earlier
        // through Values sees it empty rather than holding the old strings.
        Values.Clear();
        _values = new HashSet<string>(value._values);
        ExcludedValues.Clear(); 
        // Exclusions are copied into the existing set rather than replacing it.
        value.ExcludedValues.ToList().ForEach(exclVal => ExcludedValues.Add(exclVal));
        Case = value.Case;
        NotAWhitespace = value.NotAWhitespace;
        if (preserveAssignments)
            Assigned = other.Assigned;
        ContractExpression = other.ContractExpression;
        ContractType = other.ContractType;
        if (preserveAnnotations)
        {
            // Annotations are cleared first so the copy matches the source exactly, including when
            // the source has none.
            _annotations?.Clear();
            if (other.Annotations.Any())
            {
                _annotations ??= [];
                _annotations.UnionWith(other.Annotations);
            }
        }
    }

    /// <summary>
    /// Only Lower and Upper are applied; other cases are ignored, and when Case already equals the
    /// target the candidates are left as they are. Conversion uses the current culture and can
    /// merge candidates: {"a","A"} to Lower gives {"a"}. Null candidates are dropped, and
    /// exclusions are not converted.
    /// </summary>
    public void SetCaseForAllValues(StringVirtualValueCase caseToSet)
    {
        switch (caseToSet)
        {
            case StringVirtualValueCase.Lower:
            case StringVirtualValueCase.Upper:
            {
                if (Case == caseToSet)
                    break;

                HashSet<string> newValues = [];
                foreach (string value in _values)
                {
                    if (value == null)
                        continue;

                    if (caseToSet == StringVirtualValueCase.Lower)
                        newValues.Add(value.ToLower());
                    else
                        newValues.Add(value.ToUpper());
                }
                _values = newValues;
                Case = caseToSet;
                break;
            }
        }
    }

    /// <summary>
    /// Recomputes Case from every candidate after a removal. No candidates, or any candidate
    /// without cased letters such as null, "" or "12", gives Unknown. All Lower gives Lower, all
    /// Upper gives Upper, all Mixed gives Mixed, and a blend such as {"ab","CD"} gives Unknown. It
    /// never yields NeverLower or NeverUpper.
    /// </summary>
    private void UpdateCaseForAllValues()
    {
        if (Values.Count == 0 || Values.Any(value => GetCase(value) == StringVirtualValueCase.Unknown))
        {
            Case = StringVirtualValueCase.Unknown;
            return;
        }

        if (Values.All(value => GetCase(value) == StringVirtualValueCase.Lower))
        {
            Case = StringVirtualValueCase.Lower;
        }
        else if (Values.All(value => GetCase(value) == StringVirtualValueCase.Upper))
        {
            Case = StringVirtualValueCase.Upper;
        }
        else if (Values.All(value => GetCase(value) == StringVirtualValueCase.Mixed))
        {
            Case = StringVirtualValueCase.Mixed;
        }
        else
        {
            Case = StringVirtualValueCase.Unknown;
        }
    }

    /// <summary>
    /// Incremental form of UpdateCaseForAllValues, called right after AppendValue. The first
    /// candidate sets Case directly; each later one keeps Case only when it has the same Lower,
    /// Upper or Mixed case. Any mismatch gives Unknown, which no later candidate can undo. Example:
    /// "ab" gives Lower, "cd" keeps Lower, and "EF" turns it to Unknown.
    /// </summary>
    private void UpdateCaseAfterAddNewValue(string newValue)
    {
        StringVirtualValueCase valueCase = GetCase(newValue);
        if (Values.Count == 1)
        {
            Case = valueCase;
            return;
        }

        if (valueCase == StringVirtualValueCase.Mixed && Case == StringVirtualValueCase.Mixed)
            return;
        if (valueCase == StringVirtualValueCase.Lower && Case == StringVirtualValueCase.Lower)
            return;
        if (valueCase == StringVirtualValueCase.Upper && Case == StringVirtualValueCase.Upper)
            return;

        Case = StringVirtualValueCase.Unknown;
    }

    /// <summary>
    /// Only letters that case conversion changes count. For example "ab1" is Lower, "AB" is Upper,
    /// "aB" is Mixed, and "123", "" or a word in a script without case is Unknown.
    /// </summary>
    private static StringVirtualValueCase GetCase(string value)
    {
        // Null and empty strings have no letters and so no case.
        if (string.IsNullOrEmpty(value))
            return StringVirtualValueCase.Unknown;

        StringVirtualValueCase result = StringVirtualValueCase.Unknown;
        foreach (char literal in value)
            if (char.IsLetter(literal) && char.ToLowerInvariant(literal) != char.ToUpperInvariant(literal))
            {
                // The first letter fixes Lower or Upper; a later letter of the other case, or a
                // titlecase letter, makes the result Mixed and stops the scan.
                if ((result == StringVirtualValueCase.Unknown || result == StringVirtualValueCase.Lower) && char.IsLower(literal))
                {
                    result = StringVirtualValueCase.Lower;
                }
                else if ((result == StringVirtualValueCase.Unknown || result == StringVirtualValueCase.Upper) && char.IsUpper(literal))
                {
                    result = StringVirtualValueCase.Upper;
                }
                else
                {
                    result = StringVirtualValueCase.Mixed;
                    break;
                }
            }
        return result;
    }

    /// <summary>
    /// Concatenation of two abstract strings; see CalculatePlus.
    /// </summary>
    public static StringVirtualValue operator +(StringVirtualValue left, StringVirtualValue right)
    {
        return CalculatePlus(left, right);
    }

    /// <summary>
    /// The contract comes from the left operand when it has one, else from the right, and the
    /// result is non-whitespace when either operand is. Unknown on either side yields an Unknown
    /// result that keeps only a case summary: a Mixed operand makes it Mixed, and opposing Never
    /// and fixed cases combine to Mixed. Empty acts as the neutral element, and two Set values give
    /// every concatenation of a left candidate with a right candidate.
    /// </summary>
    private static StringVirtualValue CalculatePlus(StringVirtualValue left, StringVirtualValue right)
    {
        SyntaxNode contractExpression = left.ContractExpression ?? right.ContractExpression;
        ContractType contractType = ContainerUtils.GetContractType(left, right);
        bool notAWhitespace = left.NotAWhitespace || right.NotAWhitespace;
        if (left.State == VirtualState.Unknown || right.State == VirtualState.Unknown)
        {
            if (left.Case == StringVirtualValueCase.Mixed || right.Case == StringVirtualValueCase.Mixed)
            {
                return new StringVirtualValue(VirtualState.Unknown, StringVirtualValueCase.Mixed, contractExpression, contractType, notAWhitespace);
            }
            else if (left.State == VirtualState.Unknown && right.State == VirtualState.Unknown)
            {
                // Both sides unknown. NeverLower with NeverUpper gives Mixed; NeverUpper with
                // anything other than NeverLower keeps NeverUpper, and likewise for NeverLower;
                // any other pair gives Unknown with the contract dropped.
                if ((left.Case == StringVirtualValueCase.NeverLower && right.Case == StringVirtualValueCase.NeverUpper)
                        || (right.Case == StringVirtualValueCase.NeverLower && left.Case == StringVirtualValueCase.NeverUpper))
                {
                    return new StringVirtualValue(VirtualState.Unknown, StringVirtualValueCase.Mixed, contractExpression, contractType, notAWhitespace);
                }
                else if ((left.Case == StringVirtualValueCase.NeverUpper && right.Case != StringVirtualValueCase.NeverLower)
                         || (right.Case == StringVirtualValueCase.NeverUpper && left.Case != StringVirtualValueCase.NeverLower))
                {
                    return new StringVirtualValue(VirtualState.Unknown, StringVirtualValueCase.NeverUpper, contractExpression, contractType, notAWhitespace);
                }
                else if ((left.Case == StringVirtualValueCase.NeverLower && right.Case != StringVirtualValueCase.NeverUpper)
                         || (right.Case == StringVirtualValueCase.NeverLower && left.Case != StringVirtualValueCase.NeverUpper))
                {
                    return new StringVirtualValue(VirtualState.Unknown, StringVirtualValueCase.NeverLower, contractExpression, contractType, notAWhitespace);
                }
                else
                {
                    return new StringVirtualValue(VirtualState.Unknown, StringVirtualValueCase.Unknown, null, ContractType.Explicit, notAWhitespace);
                }
            }
            else if (left.State == VirtualState.Unknown)
            {
                StringVirtualValue newValue;
                if (right.Case == StringVirtualValueCase.Lower)
                {
                    if (left.Case == StringVirtualValueCase.NeverLower)
                        newValue = new StringVirtualValue(VirtualState.Unknown, StringVirtualValueCase.Mixed, contractExpression, contractType, notAWhitespace);
                    else
                        newValue = new StringVirtualValue(VirtualState.Unknown, StringVirtualValueCase.NeverUpper, contractExpression, contractType, notAWhitespace);
                    // When no right candidate is null, null is excluded from the result.
                    // ExcludeConstant turns the Unknown value into Set with exclusions {null}, and
                    // the state is then put back to Unknown, so the exclusion is stored alongside
                    // the Unknown state.
                    if (!right.Values.Any(val => val == null))
                    {
                        newValue.ExcludeConstant((string)null, contractExpression, contractType);
                        newValue.State = VirtualState.Unknown;
                    }
                    return newValue;
                }
                else if (right.Case == StringVirtualValueCase.Upper)
                {
                    if (left.Case == StringVirtualValueCase.NeverUpper)
                        newValue = new StringVirtualValue(VirtualState.Unknown, StringVirtualValueCase.Mixed, contractExpression, contractType, notAWhitespace);
                    else
                        newValue = new StringVirtualValue(VirtualState.Unknown, StringVirtualValueCase.NeverLower, contractExpression, contractType, notAWhitespace);
                    if (!right.Values.Any(val => val == null))
                    {
                        newValue.ExcludeConstant((string)null, contractExpression, contractType);
                        newValue.State = VirtualState.Unknown;
                    }
                    return newValue;
                }
                else
                {
                    return new StringVirtualValue(VirtualState.Unknown, StringVirtualValueCase.Unknown, null, ContractType.Explicit, notAWhitespace);
                }
            }
            else
            {
                StringVirtualValue newValue;
                if (left.Case == StringVirtualValueCase.Lower)
                {
                    if (right.Case == StringVirtualValueCase.NeverLower)
                        newValue = new StringVirtualValue(VirtualState.Unknown, StringVirtualValueCase.Mixed, contractExpression, contractType, notAWhitespace);
                    else
                        newValue = new StringVirtualValue(VirtualState.Unknown, StringVirtualValueCase.NeverUpper, contractExpression, contractType, notAWhitespace);
                    // Same null exclusion as above, based on the left candidates.
                    if (!left.Values.Any(val => val == null))
                    {
                        newValue.ExcludeConstant((string)null, contractExpression, contractType);
                        newValue.State = VirtualState.Unknown;
                    }
                    return newValue;
                }
                else if (left.Case == StringVirtualValueCase.Upper)
                {
                    if (right.Case == StringVirtualValueCase.NeverUpper)
                        newValue = new StringVirtualValue(VirtualState.Unknown, StringVirtualValueCase.Mixed, contractExpression, contractType, notAWhitespace);
                    else
                        newValue = new StringVirtualValue(VirtualState.Unknown, StringVirtualValueCase.NeverLower, contractExpression, contractType, notAWhitespace);
                    if (!left.Values.Any(val => val == null))
                    {
                        newValue.ExcludeConstant((string)null, contractExpression, contractType);
                        newValue.State = VirtualState.Unknown;
                    }
                    return newValue;
                }
                else
                {
                    return new StringVirtualValue(VirtualState.Unknown, StringVirtualValueCase.Unknown, null, ContractType.Explicit, notAWhitespace);
                }
            }
        }

        else if (left.State == VirtualState.Empty && right.State == VirtualState.Empty)
        {
            // Empty is neutral for concatenation here, whereas & treats it as absorbing.
            return new StringVirtualValue() { State = VirtualState.Empty };
        }
        else if (left.State == VirtualState.Set && right.State == VirtualState.Empty)
        {
            // The Set side is returned as a clone, with Parent pointing to it.
            return left.Clone();
        }
        else if (left.State == VirtualState.Empty && right.State == VirtualState.Set)
        {
            return right.Clone();
        }
        else if (left.State == VirtualState.Set && right.State == VirtualState.Set)
        {
            // Every pair is concatenated left then right, duplicates are skipped, and the 1000 cap
            // applies. Example: {"a","b"} + {"X"} gives {"aX","bX"}, both Mixed, so Case ends
            // Mixed. A null candidate concatenates as an empty string. Operand exclusions and
            // annotations are not carried over. If either side has no candidates, the result is
            // Set with none, which HasValue treats as any string apart from the whitespace rule.
            StringVirtualValueCase newCase = StringVirtualValueCase.Unknown;
            StringVirtualValue newValue = new StringVirtualValue(state: VirtualState.Set, caseToSet: newCase, contractExpression: contractExpression, contractType: contractType, notAWhitespace: notAWhitespace);
            {
            foreach (string leftValue in left._values)
                foreach (string rightValue in right._values)
                {
                    string resultValue = leftValue + rightValue;
                    if (newValue.Values.Contains(resultValue) == false)
                    {
                        // AppendValue recomputes NotAWhitespace from the stored products,
                        // replacing the flag passed to the constructor; that flag survives only
                        // when no product is added.
                        newValue.AppendValue(resultValue);
                        newValue.UpdateCaseAfterAddNewValue(resultValue);
                    }
                }
            }
            return newValue;
        }
        else
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// The cast throws InvalidCastException for any other value type.
    /// </summary>
    IVirtualValue IVirtualValue.AndOperator(IVirtualValue other)
    {
        return this & (StringVirtualValue)other;
    }

    /// <summary>
    /// The result's Parent is always the left operand, replacing the Parent a returned clone would
    /// carry.
    /// </summary>
    public static StringVirtualValue operator &(StringVirtualValue left, StringVirtualValue right)
    {
        StringVirtualValue result = CalculateAnd(left, right);
        result.Parent = left;
        return result;
    }

    /// <summary>
    /// Intersection of two abstract strings. Empty on either side gives Empty, and two Unknown
    /// values give Unknown without a contract. A Set value met with an Unknown one is returned as a
    /// clone of the Set side. Two Set values are combined below, and the whitespace flag given to
    /// their result is recomputed by AppendValue once a candidate is added.
    /// </summary>
    private static StringVirtualValue CalculateAnd(StringVirtualValue left, StringVirtualValue right)
    {
        SyntaxNode contractExpression = left.ContractExpression ?? right.ContractExpression;
        ContractType contractType = ContainerUtils.GetContractType(left, right);
        if (left.State == VirtualState.Empty || right.State == VirtualState.Empty)
        {
            return new StringVirtualValue() { State = VirtualState.Empty };
        }
        else if ((left.State == VirtualState.Unknown) && (right.State == VirtualState.Unknown))
        {
            return new StringVirtualValue(VirtualState.Unknown, StringVirtualValueCase.Unknown, null, ContractType.Explicit, left.NotAWhitespace || right.NotAWhitespace);
        }
        else if ((left.State == VirtualState.Set) && (right.State == VirtualState.Unknown))
        {
            return left.Clone();
        }
        else if ((left.State == VirtualState.Unknown) && (right.State == VirtualState.Set))
        {
            return right.Clone();
        }
        else if ((left.State == VirtualState.Set) && (right.State == VirtualState.Set))
        {
            StringVirtualValue result = new StringVirtualValue(VirtualState.Set, StringVirtualValueCase.Unknown, contractExpression: contractExpression, contractType: contractType, notAWhitespace: left.NotAWhitespace || right.NotAWhitespace);
            // Both sides list candidates, so only the left ones that the right also lists are
            // kept. Example: {"a","b"} & {"b","c"} gives {"b"}.
            if (left.Values.Count > 0 && right.Values.Count > 0)
            {
                {
                    foreach (string leftValue in left._values)
                        if (right.Values.Contains(leftValue))
                        {
                            result.AppendValue(leftValue);
                            result.UpdateCaseAfterAddNewValue(leftValue);
                        }
                }
            }
            else
            {
                {
                    // At least one side lists no candidates, so each side keeps the candidates the
                    // other does not exclude. Example: {"a","b"} & (any string but "a") gives
                    // {"b"}.
                    foreach (string leftValue in left._values)
                        if (!right.ExcludedValues.Contains(leftValue))
                        {
                            result.AppendValue(leftValue);
                            result.UpdateCaseAfterAddNewValue(leftValue);
                        }
                }
                {
                    foreach (string rightValue in right._values)
                        if (!left.ExcludedValues.Contains(rightValue))
                        {
                            result.AppendValue(rightValue);
                            result.UpdateCaseAfterAddNewValue(rightValue);
                        }
                }
            }
            // Exclusions are united only when both sides have some; when only one side has them,
            // they are not carried into the result.
            if (left._excludedValues.Count > 0 && right._excludedValues.Count > 0)
            {
                foreach (string unitedExclusion in left._excludedValues.Concat(right._excludedValues))
                    if (result.ExcludedValues.Contains(unitedExclusion) == false)
                        result.ExcludedValues.Add(unitedExclusion);
            }
            // If a side listed candidates and nothing survives the intersection and nothing is
            // excluded, no string can satisfy both sides, so the result becomes Empty rather than
            // an unconstrained Set. With no candidates on either side no string was ruled out.
            if (result.Values.Count == 0 && result.ExcludedValues.Count == 0 && (left.Values.Count > 0 || right.Values.Count > 0))
                result.State = VirtualState.Empty;
            // Sets ContractType even when there is no contract expression, which the constructor
            // does not do.
            result.ContractExpression = contractExpression;
            result.ContractType = contractType;
            // Without annotations on either side, the result's set stays null.
            if (left.Annotations.Any() || right.Annotations.Any())
            {
                result._annotations = [];
                result._annotations.UnionWith(left.Annotations);
                result._annotations.UnionWith(right.Annotations);

                // OriginType.Value cannot be propagated through &.
                result.RemoveAnnotations(OriginType.Value);
                // Unless it originates from this value.
                result.AppendAnnotations(left.FindAnnotations(OriginType.Value));
            }
            return result;
        }
        else
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Same cast behaviour as AndOperator.
    /// </summary>
    IVirtualValue IVirtualValue.OrOperator(IVirtualValue other)
    {
        return this | (StringVirtualValue)other;
    }

    /// <summary>
    /// The result's Parent is always the right operand.
    /// </summary>
    public static StringVirtualValue operator |(StringVirtualValue left, StringVirtualValue right)
    {
        StringVirtualValue result = CalculateOr(left, right);
        result.Parent = right;
        return result;
    }

    /// <summary>
    /// Union of two abstract strings. Unknown on either side gives Unknown with no contract and no
    /// whitespace flag, Empty is neutral, and two Set values are merged below.
    /// </summary>
    private static StringVirtualValue CalculateOr(StringVirtualValue left, StringVirtualValue right)
    {
        if ((left.State == VirtualState.Unknown) || (right.State == VirtualState.Unknown))
        {
            return new StringVirtualValue(VirtualState.Unknown, StringVirtualValueCase.Unknown, contractExpression: null, contractType: ContractType.Explicit, notAWhitespace: false);
        }
        else if (left.State == VirtualState.Empty && right.State == VirtualState.Empty)
        {
            return new StringVirtualValue() { State = VirtualState.Empty };
        }
        else if (left.State == VirtualState.Set && right.State == VirtualState.Empty)
        {
            return left.Clone();
        }
        else if (left.State == VirtualState.Empty && right.State == VirtualState.Set)
        {
            return right.Clone();
        }
        else if (left.State == VirtualState.Set && right.State == VirtualState.Set)
        {
            StringVirtualValue result = new StringVirtualValue(VirtualState.Set, StringVirtualValueCase.Unknown, contractExpression: null, contractType: ContractType.Explicit, notAWhitespace: false);
            // Candidates are united only when both sides list some; a side with no candidates
            // already allows any string apart from its exclusions, so the union keeps none.
            // Example: {"a"} | {"b"} gives {"a","b"}.
            if (left.Values.Count > 0 && right.Values.Count > 0)
            {
                foreach (string unitedValue in left.Values.Concat(right.Values))
                    if (result.Values.Contains(unitedValue) == false)
                    {
                        result.AppendValue(unitedValue);
                        result.UpdateCaseAfterAddNewValue(unitedValue);
                    }
            }
            // With exclusions on both sides, only the common ones remain; otherwise each side's
            // exclusion is kept unless the other side lists it as a candidate.
            if (left.ExcludedValues.Count > 0 && right.ExcludedValues.Count > 0)
            {
                foreach (string exclusion in left._excludedValues)
                    if (right.ExcludedValues.Contains(exclusion))
                        result.ExcludedValues.Add(exclusion);
            }
            else
            {
                foreach (string exclusion in left._excludedValues)
                    if (right.Values.Contains(exclusion) == false)
                        result._excludedValues.Add(exclusion);
                foreach (string exclusion in right._excludedValues)
                    if (left.Values.Contains(exclusion) == false)
                        result._excludedValues.Add(exclusion);
            }
            // Example: (any string but "a") | {"a","b"} keeps no candidates, and "a" is dropped
            // from the exclusions because the right side lists it, so nothing constrains the
            // result and it becomes Unknown.
            if (result.Values.Count == 0 && result.ExcludedValues.Count == 0)
                result.State = VirtualState.Unknown;
            result.ContractExpression = left.ContractExpression ?? right.ContractExpression;
            result.ContractType = ContainerUtils.GetContractType(left, right);
            if (left.Annotations.Any() || right.Annotations.Any())
            {
                result._annotations = [];
                result._annotations.UnionWith(left.Annotations);
                result._annotations.UnionWith(right.Annotations);
            }

            // When both operands are non-whitespace the result is too; this covers results with no
            // candidates, where AppendValue never ran.
            if (left.NotAWhitespace && right.NotAWhitespace && result.NotAWhitespace == false)
                result.NotAWhitespace = true;
            return result;
        }
        else
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Unknown admits any string and Empty none. In Set, exclusions are checked first, then the
    /// whitespace flag, then the candidates, and an empty candidate set admits whatever is left.
    /// Example: with no candidates and exclusions {"a"}, "b" gives true and "a" false; with the
    /// flag set, null, "" and " " give false.
    /// </summary>
    public bool HasValue(string value)
    {
        switch (State)
        {
            case VirtualState.Unknown:
                return true;
            case VirtualState.Set:
                if (ExcludedValues.Contains(value))
                    return false;
                if (NotAWhitespace && string.IsNullOrWhiteSpace(value))
                    return false;
                if (Values.Count <= 0)
                    return true;
                return Values.Contains(value);
            case VirtualState.Empty:
                return false;
            default:
                throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Delegates to Equals, so the same fields are ignored here too.
    /// </summary>
    public bool PreciseEquals(IVirtualValue other)
    {
        return Equals(other);
    }

    /// <summary>
    /// An argument that is not a StringVirtualValue, including null, compares by reference and so
    /// is never equal.
    /// </summary>
    public override bool Equals(object obj)
    {
        if (obj is not StringVirtualValue other)
            return ReferenceEquals(this, obj);

        // Assigned, Parent and the contract are not compared, and of the state only whether it is
        // Empty (no string), which no candidates or exclusions tell apart from Unknown (any string);
        // then case, whitespace flag, candidates, exclusions and annotations are.
        if ((State == VirtualState.Empty) != (other.State == VirtualState.Empty))
            return false;
        if (Case != other.Case)
            return false;
        if (NotAWhitespace != other.NotAWhitespace)
            return false;

        // Equal counts plus containment of each left candidate in the right set amount to set
        // equality.
        bool result = Values.Count == other.Values.Count;
        if (result == false)
            return false;
        foreach (string value in this._values)
            if (!other._values.Contains(value))
            {
                result = false;
                break;
            }

        if (result == false)
            return result;

        result = ExcludedValues.Count == other.ExcludedValues.Count;
        if (result == true)
            foreach (string exclusion in _excludedValues)
                if (!other._excludedValues.Contains(exclusion))
                {
                    result = false;
                    break;
                }
        if (result == false)
            return result;

        // Annotation comparison is left to AnnotationUtils, with either set possibly null.
        return AnnotationUtils.AreAnnotationsEqual(_annotations, other._annotations);
    }

    /// <summary>
    /// XOR of candidate hashes does not depend on set order, so values with equal candidate sets
    /// hash alike, as Equals requires. A null candidate adds nothing, so {null} and {} share a
    /// hash.
    /// </summary>
    public override int GetHashCode()
    {
        return Values.Aggregate(0, (accum, old) => accum ^ (old is null ? 0 : old.GetHashCode()));
    }

    /// <summary>
    /// A null left side equals only a null right side; otherwise Equals decides, which returns
    /// false for a null right side.
    /// </summary>
    public static bool operator ==(StringVirtualValue a, StringVirtualValue b)
    {
        if (a is null)
        {
            return ReferenceEquals(a, b);
        }

        return a.Equals(b);
    }

    public static bool operator !=(StringVirtualValue a, StringVirtualValue b)
    {
        if (a is null)
        {
            return !ReferenceEquals(a, b);
        }

        return !a.Equals(b);
    }

    public override string ToString()
    {
        // Joins values with ", ", showing null as Null and "" as Empty. TrimStart removes the
        // leading separator but also any commas or spaces at the start of the first value, so " x"
        // prints as x.
        string ToStringFunc(List<string> values)
        {
            StringBuilder stringBuilder = new StringBuilder();
            foreach (string value in values)
            {
                if (string.IsNullOrEmpty(value))
                {
                    if (value == null)
                        stringBuilder.Append(", Null");
                    else if (value == string.Empty)
                        stringBuilder.Append(", Empty");
                }
                else
                    stringBuilder.Append(", " + value);
            }
            return stringBuilder.ToString().TrimStart(',', ' ');
        }

        switch (State)
        {
            case VirtualState.Empty:
                return "[Empty]";
            // Example: candidates {"a"}, exclusions {"b"}, the flag set and Assigned true print as
            // [Can be: a; But not: Whitespace,b](Asgnd). A contract adds (Ctr:type), and
            // annotations add their type strings.
            case VirtualState.Set:
                // Lazy, but simple in one string
                return string.Format(@"[Can be: {0}; But not: {1}]{2}{3}{4}", ToStringFunc(Values.ToList())
                                                                            , (NotAWhitespace ? "Whitespace," : string.Empty) + ToStringFunc(ExcludedValues.ToList())
                                                                            , Assigned ? "(Asgnd)" : string.Empty
                                                                            , ContractExpression != null ? "(Ctr:" + ContractType.ToString() + ")" : string.Empty
                                                                            , Annotations.Any()
                                                                                    ? "(" + string.Join(',', Annotations.Select(item => item.TypeString)) + ")"
                                                                                    : string.Empty
                                                                            );
            // Exclusions, candidates and annotations of an Unknown value are not shown.
            case VirtualState.Unknown:
                return "[Unknown]" + (NotAWhitespace ? ";NotAWhiteSpace" : string.Empty);
            default:
                // Any other state prints a marker instead of throwing, unlike HasValue and the
                // operators.
                return "Incorrect State";
        }
    }
}
