/*
 * Computes, compares and merges the analysis annotations attached to virtual values. A static
 * table is built once by reflection over the UtilizationEventType and OriginType enums. It maps
 * each "EnumName.Member" key to a merge mode, extra information and a transmission mode, and every
 * lookup and the SecurityUtilizationAnnotations list read from it. Equality checks compare
 * vulnerable origin, utilization and XML-reader-state annotations in both directions, plus the
 * counts of type annotations. OR and AND merges split each side's annotations into regular, taint
 * and type groups, then merge each group by its own rule into one result list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using Microsoft.CodeAnalysis;

namespace BelraVex.ObmeRix.Core.VirtualValues;

public static class AnnotationUtils
{
    /// <summary>
    /// Backing table for all merge-mode lookups. Its initializer must stay above
    /// SecurityUtilizationAnnotations in the source. Static initializers run in declaration order
    /// and that field's initializer reads this table, so reordering them would read an
    /// uninitialized (null) table during type initialization.
    /// </summary>
    private static Dictionary<string, AdvancedAnnotationAttribute> AnnotationAttributeInfo { get; } =
        GetAnnotationAttributeInfo();

    /// <summary>
    /// Utilization members whose table entry has AdditionalInformation set to TaintUtilization,
    /// computed once at type initialization.
    /// </summary>
    public static readonly UtilizationEventType[] SecurityUtilizationAnnotations =
        GetSecurityUtilizationAnnotations<UtilizationEventType>();

    private static Dictionary<string, AdvancedAnnotationAttribute> GetAnnotationAttributeInfo()
    {
        var result = new Dictionary<string, AdvancedAnnotationAttribute>();
        
        // Each enum's entries carry its type name as a prefix, so members with the same name in
        // both enums still get distinct keys.
        AppendAnnotations<UtilizationEventType>(result);
        AppendAnnotations<OriginType>(result);

        return result;
    }
    
    public static bool TryGetAnnotationAttribute<T>(T annotationType,
        out AdvancedAnnotationAttribute? attribute)
        where T : Enum
    {
        // The key follows the format AppendAnnotations writes, e.g.
        // UtilizationEventType.Dereference. A value whose ToString is not a single member name
        // finds no entry, so TryGetValue leaves attribute null and returns false.
        var annotationName = annotationType.GetType().Name + "." + annotationType.ToString();

        return AnnotationAttributeInfo.TryGetValue(annotationName, out attribute);
    }

    private static void AppendAnnotations<T>(Dictionary<string, AdvancedAnnotationAttribute> result)
        where T : Enum
    {
        var fields = typeof(T).GetFields().ToList();
        
        if (fields.Count == 0)
            return;

        // Iteration starts at index 1, so the field at index 0 of the returned list never gets an
        // entry.
        for (var i = 1; i < fields.Count; i++)
        {
            var field = fields[i];
            var fieldName = typeof(T).Name + "." + field.Name;

            // An explicit attribute keeps its information and transmission mode. Only a Default
            // merge mode is replaced: utilization members get AlwaysUnion, while members of other
            // enums keep Default.
            if (field.GetCustomAttribute(typeof(AdvancedAnnotationAttribute)) is AdvancedAnnotationAttribute attribute)
            {
                var mergeForType = attribute.MergeMode;
                if (mergeForType == AnnotationMergeMode.Default)
                {
                    if (typeof(T).Equals(typeof(UtilizationEventType)))
                    {
                        mergeForType = AnnotationMergeMode.AlwaysUnion;
                    }
                    else
                    {
                        mergeForType = AnnotationMergeMode.Default;
                    }
                }

                // Dictionary.Add throws on a key that is already present, so each enum can be
                // registered only once; a second call for the same enum would fail.
                result.Add(fieldName, new AdvancedAnnotationAttribute(mergeForType,
                    attribute.AdditionalInformation,
                    attribute.TransmissionMode));
            }
            else
            {
                // Members without the attribute get a generated entry: utilization events get
                // AlwaysUnion and everything else gets Default, which the regular-annotation
                // merges drop.
                if (typeof(T).Equals(typeof(UtilizationEventType)))
                {
                    result.Add(fieldName, new AdvancedAnnotationAttribute(AnnotationMergeMode.AlwaysUnion,
                        AdditionalAnnotationInfo.None,
                        TransmissionMode.RegularTransmission));
                }
                else
                {
                    result.Add(fieldName, new AdvancedAnnotationAttribute(AnnotationMergeMode.Default,
                        AdditionalAnnotationInfo.None,
                        TransmissionMode.RegularTransmission));
                }
            }
        }
    }

    public static T[] GetSecurityUtilizationAnnotations<T>()
        where T : Enum
    {
        // Keeps the fields whose table entry is marked TaintUtilization and reads each value as a
        // static field. Fields without an entry are filtered out, so for an enum that was never
        // put in the table the array is empty.
        var ret = typeof(T).GetFields()
            .Where(field => AnnotationAttributeInfo.TryGetValue(typeof(T).Name + "." + field.Name, out var attribute)
                            && attribute.AdditionalInformation == AdditionalAnnotationInfo.TaintUtilization)
            .Select(m => (T)m.GetValue(null));
        return ret.ToArray();
    }

    /// <summary>
    /// Origin kinds that ContainsAllVulnerableAnnotations requires to find on the other side with
    /// an equal type and site.
    /// </summary>
    private static readonly OriginType[] VulnerableAnnotationsOrigin =
    {
        OriginType.WeakReferenceTarget,
        OriginType.DefaultNullValue,
        OriginType.AsCast,
        OriginType.NullSuppressed,
        OriginType.TaintedObject
    };

    /// <summary>
    /// Utilization kinds that are compared only when compareUtilization is true; these match by
    /// type alone, without the site.
    /// </summary>
    private static readonly UtilizationEventType[] VulnerableAnnotationsUtilization =
    {
        UtilizationEventType.Dereference,
        UtilizationEventType.ComparedToZero,
        UtilizationEventType.Division
    };

    /// <summary>
    /// Returns true when every vulnerable annotation of the first set has a counterpart in the
    /// second. An origin from VulnerableAnnotationsOrigin needs one with equal Type and Site, a
    /// utilization (when enabled) needs an equal Type, and an XML reader state needs an equal
    /// Setting and OriginatingNode. Other annotations are ignored. A null first set gives true; a
    /// null second set gives false once the first holds any such annotation. Example: first
    /// {NullSuppressed at S, Dereference} and second {NullSuppressed at S} gives true, or false
    /// when compareUtilization is set.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static bool ContainsAllVulnerableAnnotations(HashSet<IVariableAnnotation>? firstAnnotations, HashSet<IVariableAnnotation>? secondAnnotations, bool compareUtilization)
    {
        if (firstAnnotations != null)
        {
            foreach (var annotation in firstAnnotations)
            {
                if (annotation is VariableAnnotation<OriginType> origin && VulnerableAnnotationsOrigin.Contains(origin.Type))
                {
                    var itemToAdd = false;
                    if (secondAnnotations != null)
                    {
                        foreach (var second_annotation in secondAnnotations)
                        {
                            if (second_annotation is VariableAnnotation<OriginType> scOrigin &&
                                scOrigin.Type == origin.Type && scOrigin.Site == origin.Site)
                            {
                                itemToAdd = true;
                                break;
                            }
                        }
                    }

                    // A matched vulnerable origin skips the remaining checks for this annotation.
                    if (itemToAdd)
                        continue;

                    return false;
                }

                // NOTE: utilization event comparison is disabled by default
                // and it won't be called until it is enabled
                if (compareUtilization)
                {
                    if (annotation is VariableAnnotation<UtilizationEventType> utilization && VulnerableAnnotationsUtilization.Contains(utilization.Type))
                    {
                        var itemToAdd = false;
                        if (secondAnnotations != null)
                        {
                            foreach (var second_annotation in secondAnnotations)
                            {
                                if (second_annotation is VariableAnnotation<UtilizationEventType> scUtilization &&
                                    scUtilization.Type == utilization.Type)
                                {
                                    itemToAdd = true;
                                    break;
                                }
                            }
                        }

                        if (itemToAdd)
                            continue;

                        return false;
                    }
                }

                // This check runs for every annotation that did not continue above.
                if (annotation is XmlReaderStateAnnotation readerState)
                {
                    var itemToAdd = false;
                    if (secondAnnotations is not null)
                    {
                        foreach (var secondAnnotation in secondAnnotations)
                        {
                            if (secondAnnotation is XmlReaderStateAnnotation secondReaderState &&
                                readerState.Setting == secondReaderState.Setting &&
                                readerState.OriginatingNode == secondReaderState.OriginatingNode)
                            {
                                itemToAdd = true;
                                break;
                            }
                        }
                    }

                    if (!itemToAdd)
                        return false;
                }

            }
        }

        return true;
    }

    /// <summary>
    /// Counts TypeAnnotation instances. A null set counts as 0, so null and a set without type
    /// annotations count the same here.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static int CountTypeAnnotations(HashSet<IVariableAnnotation>? annotations)
    {
        var ret = 0;
        if (annotations is not null)
        {
            foreach (var annotation in annotations)
            {
                if (annotation is TypeAnnotation)
                {
                    ret++;
                }
            }
        }

        return ret;
    }

    public static void AppendUtilizationEvent(ICollection<IVariableAnnotation> annotations,
        SyntaxNode newOriginatingNode, VariableAnnotation<UtilizationEventType> oldAnnotation)
    {
        annotations.Add(UpdateUtilizationEvent(newOriginatingNode, oldAnnotation));
    }

    /// <summary>
    /// Builds a new annotation that keeps Type, Site and ValueAtSite but carries
    /// newOriginatingNode. The AnnotatedArgumentAnnotation test comes first so that ArgumentIndex
    /// is kept; the generic branch would return a plain VariableAnnotation without it.
    /// </summary>
    public static VariableAnnotation<UtilizationEventType> UpdateUtilizationEvent(SyntaxNode newOriginatingNode,
        VariableAnnotation<UtilizationEventType> oldAnnotation)
    {
        if (oldAnnotation is AnnotatedArgumentAnnotation annotatedArgument)
        {
            return new AnnotatedArgumentAnnotation(newOriginatingNode, annotatedArgument.Type,
                annotatedArgument.Site, annotatedArgument.ValueAtSite, annotatedArgument.ArgumentIndex);
        }

        return new VariableAnnotation<UtilizationEventType>(oldAnnotation.Type, newOriginatingNode,
            oldAnnotation.Site, oldAnnotation.ValueAtSite);
    }

    public static void RemoveAnnotations<T>(this HashSet<IVariableAnnotation> annot, T type) where T : Enum
    {
        // Removes only annotations of runtime type VariableAnnotation<T> (or a derived type) whose
        // Type equals the given member. Equals compares the boxed enum values, so members of other
        // enums never match.
        annot.RemoveWhere(x => x is VariableAnnotation<T> ann && Equals(ann.Type, type));
    }

    /// <summary>
    /// Symmetric check: containment of vulnerable annotations must hold in both directions, then
    /// the TypeAnnotation counts must agree. The contents of type annotations and any
    /// non-vulnerable annotations are not compared, and two null sets are equal.
    /// </summary>
    public static bool AreAnnotationsEqual(this HashSet<IVariableAnnotation>? first,
        HashSet<IVariableAnnotation>? second, bool compareUtilization = false)
    {
        if (ContainsAllVulnerableAnnotations(first, second, compareUtilization) == false)
            return false;
        if (ContainsAllVulnerableAnnotations(second, first, compareUtilization) == false)
            return false;

        return CountTypeAnnotations(first) == CountTypeAnnotations(second);
    }

    /// <summary>
    /// Union backs the OR merge and Intersect backs the AND merge; each group merge interprets them
    /// by its own rule.
    /// </summary>
    private enum MergeType
    {
        Union,
        Intersect
    }

    /// <summary>
    /// Copies each origin annotation of other that passes the filter onto current through
    /// AppendOrigin, using its OriginatingNode and Type. A null filter accepts all of them.
    /// </summary>
    public static void AddOriginAnnotationsFromValue(this IVirtualValue current, IVirtualValue other,
        Predicate<VariableAnnotation<OriginType>>? annotationFilter = null)
    {
        if (other.Annotations.Count == 0)
            return;

        foreach (var annotation in other.Annotations.OfType<VariableAnnotation<OriginType>>())
        {
            if (annotationFilter is not null && !annotationFilter(annotation))
                continue;

            current.AppendOrigin(annotation.OriginatingNode, annotation.Type);
        }
    }

    /// <summary>
    /// Performs the same union as MergeAnnotationsOr for regular and taint annotations, but drops
    /// the type annotations from both sides instead of merging them.
    /// </summary>
    public static IEnumerable<IVariableAnnotation> MergeAnnotationsAndExcludeTypeAnnotation(this IVirtualValue left, IVirtualValue right)
    {
        var leftAnnotations = left.Annotations;
        var rightAnnotations = right.Annotations;
        GroupAnnotations(leftAnnotations, out var leftRegularAnnotations, out _,
            out var leftTaintAnnotations);
        GroupAnnotations(rightAnnotations, out var rightRegularAnnotations, out _,
            out var rightTaintAnnotations);

        var result = new List<IVariableAnnotation>();
        MergeRegularAnnotations(leftRegularAnnotations, rightRegularAnnotations,
            left.State, right.State, MergeType.Union, result);
        MergeTaintAnnotations(leftTaintAnnotations, rightTaintAnnotations,
            MergeType.Union, result);

        return result;
    }

    public static IEnumerable<IVariableAnnotation> MergeAnnotationsOr(this IVirtualValue left, IVirtualValue right)
    {
        return MergeAnnotations(left, right, MergeType.Union);
    }
    
    public static IEnumerable<IVariableAnnotation> MergeAnnotationsAnd(this IVirtualValue left, IVirtualValue right)
    {
        return MergeAnnotations(left, right, MergeType.Intersect);
    }

    /// <summary>
    /// Appends the merged groups to one list in a fixed order: regular annotations first, then
    /// taint annotations, then at most one type annotation.
    /// </summary>
    private static IEnumerable<IVariableAnnotation> MergeAnnotations(IVirtualValue left, IVirtualValue right, MergeType mergeType)
    {
        var leftAnnotations = left.Annotations;
        var rightAnnotations = right.Annotations;
        GroupAnnotations(leftAnnotations, out var leftRegularAnnotations, out var leftTypeAnnotations,
            out var leftTaintAnnotations);
        GroupAnnotations(rightAnnotations, out var rightRegularAnnotations, out var rightTypeAnnotations,
            out var rightTaintAnnotations);

        var result = new List<IVariableAnnotation>();
        MergeRegularAnnotations(leftRegularAnnotations, rightRegularAnnotations,
            left.State, right.State, mergeType, result);
        MergeTaintAnnotations(leftTaintAnnotations, rightTaintAnnotations,
            mergeType, result);
        MergeTypeAnnotations(leftTypeAnnotations, rightTypeAnnotations,
            mergeType, result);

        return result;
    }

    private static void MergeTaintAnnotations(
        IList<TaintAnnotation> leftTaintAnnotations,
        IList<TaintAnnotation> rightTaintAnnotations, 
        MergeType mergeType,
        IList<IVariableAnnotation> result)
    {
        var groupedLeftTaintAnnotation =
            leftTaintAnnotations.GroupBy(ann => ann.Site);
        var groupedRightTaintAnnotation =
            rightTaintAnnotations.GroupBy(ann => ann.Site);

        // Combines each side's sanitization flags for one site with OR. When both sides are
        // present, Union keeps only the flags set on both (AND) and Intersect keeps the flags set
        // on either (OR). With only one side, its flags pass through unchanged. Example: left X|Y
        // and right Y|Z at the same site give Y for Union and X|Y|Z for Intersect.
        TaintAnnotation GetTaintAnnotationToAdd(IEnumerable<TaintAnnotation> firstAnns, IEnumerable<TaintAnnotation>? secondAnns,
            SyntaxNode sharedSite, MergeType mergeType)
        {
            var firstSanType = SanitizationType.None;
            foreach (var ann in firstAnns)
            {
                firstSanType |= ann.SanitizationType;
            }

            if (secondAnns is not null)
            {
                var secondSanType = SanitizationType.None;
                foreach (var ann in secondAnns)
                {
                    secondSanType |= ann.SanitizationType;
                }
                if (mergeType == MergeType.Union)
                    return new TaintAnnotation(sharedSite, firstSanType & secondSanType);
                if (mergeType == MergeType.Intersect)
                    return new TaintAnnotation(sharedSite, firstSanType | secondSanType);
            }

            return new TaintAnnotation(sharedSite, firstSanType);
        }

        // Union emits one annotation per site found on either side. Left sites come first, each
        // merged with a matching right group, followed by right-only sites with their own flags.
        if (mergeType == MergeType.Union)
        {
            var sitesOfAddedAnnotations = new List<SyntaxNode>();
            foreach (var leftAnnGroup in groupedLeftTaintAnnotation)
            {
                sitesOfAddedAnnotations.Add(leftAnnGroup.Key);

                // FirstOrDefault returns null when the right side has no group for this site, and
                // GetTaintAnnotationToAdd then uses the left flags alone.
                var rightAnnGroup = groupedRightTaintAnnotation.FirstOrDefault(group => group.Key == leftAnnGroup.Key);
                result.Add(GetTaintAnnotationToAdd(leftAnnGroup, rightAnnGroup, leftAnnGroup.Key, mergeType));
            }

            // Add annotations from right virtualValue with not equal nodes
            foreach (var rightAnnGroup in groupedRightTaintAnnotation.Where(group =>
                         !sitesOfAddedAnnotations.Contains(group.Key)))
            {
                result.Add(GetTaintAnnotationToAdd(rightAnnGroup, null, rightAnnGroup.Key, mergeType));
            }
        }
        else if (mergeType == MergeType.Intersect)
        {
            // Intersect walks only the left sites. A left-only site is still emitted with its own
            // flags, while right-only sites produce nothing.
            foreach (var leftAnnGroup in groupedLeftTaintAnnotation)
            {
                var rightAnnGroup = groupedRightTaintAnnotation.FirstOrDefault(group => group.Key == leftAnnGroup.Key);
                result.Add(GetTaintAnnotationToAdd(leftAnnGroup, rightAnnGroup, leftAnnGroup.Key, mergeType));
            }
        }
    }

    private static void MergeRegularAnnotations(
        IList<IVariableAnnotation> leftRegularAnnotations, IList<IVariableAnnotation> rightRegularAnnotations, 
        VirtualState leftState, VirtualState rightState,
        MergeType mergeType, IList<IVariableAnnotation> result)
    {
        // Each rule runs from both sides so that annotations present on only one side are
        // considered. The result.Contains test inside stops an annotation added from the left from
        // being added again from the right.
        if (mergeType == MergeType.Union)
        {
            ProcessUnionLogic(leftRegularAnnotations, rightRegularAnnotations, result);
            ProcessUnionLogic(rightRegularAnnotations, leftRegularAnnotations, result);
        }
        else if (mergeType == MergeType.Intersect)
        {
            ProcessIntersectLogic(leftRegularAnnotations, rightRegularAnnotations, leftState, rightState, result);
            ProcessIntersectLogic(rightRegularAnnotations, leftRegularAnnotations, rightState, leftState, result);
        }

        return;

        void ProcessUnionLogic(IList<IVariableAnnotation> currentRegularAnnotations,
            IList<IVariableAnnotation> otherRegularAnnotations, ICollection<IVariableAnnotation> result)
        {
            foreach (var currentAnnotation in currentRegularAnnotations)
            {
                if (IsItemToAddByUnionLogic(currentAnnotation, otherRegularAnnotations, result))
                {
                    result.Add(currentAnnotation.Copy());
                }
            }
        }

        void ProcessIntersectLogic(IList<IVariableAnnotation> currentRegularAnnotations,
            IList<IVariableAnnotation> otherRegularAnnotations,
            VirtualState currentState, VirtualState otherState,
            ICollection<IVariableAnnotation> result)
        {
            foreach (var currentAnnotation in currentRegularAnnotations)
            {
                if (IsItemToAddByIntersectLogic(currentAnnotation, otherRegularAnnotations, currentState, otherState, result))
                {
                    result.Add(currentAnnotation.Copy());
                }
            }
        }

        // OR rule: Default entries are dropped, entries already in result are skipped, and
        // AlwaysIntersect entries need an equal annotation on the other side; everything else is
        // kept. For example, a utilization member without the attribute is registered as
        // AlwaysUnion, so it survives even when only one side has it.
        bool IsItemToAddByUnionLogic(IVariableAnnotation currentAnnotation,
            IList<IVariableAnnotation> otherAnnotations, ICollection<IVariableAnnotation> result)
        {
            var mergeMode = GetMergeMode(currentAnnotation);
            //NOTE: Default rule is to remove during a merge
            if (mergeMode == AnnotationMergeMode.Default)
                return false;

            if (result.Contains(currentAnnotation))
                return false;

            if (!mergeMode.HasFlag(AnnotationMergeMode.AlwaysIntersect) ||
                otherAnnotations.Contains(currentAnnotation))
                return true;

            return false;
        }
        
        // AND rule: without MergeWithUnknown, if either state is Unknown, only annotations from
        // the side that is not Unknown are kept, and none at all if both are Unknown. Otherwise
        // AlwaysUnion entries are kept unconditionally and the rest need an equal annotation on
        // the other side. Example: with left Unknown and right known, a right-only annotation
        // without MergeWithUnknown survives and a left-only one is dropped.
        bool IsItemToAddByIntersectLogic(IVariableAnnotation currentAnnotation,
            IList<IVariableAnnotation> otherAnnotations,
            VirtualState stateCurrentValue, VirtualState stateOtherValue,
            ICollection<IVariableAnnotation> result)
        {
            var mergeMode = GetMergeMode(currentAnnotation);
            //NOTE: Default rule is to remove during a merge
            if (mergeMode == AnnotationMergeMode.Default)
                return false;

            if (result.Contains(currentAnnotation))
                return false;

            if (!mergeMode.HasFlag(AnnotationMergeMode.MergeWithUnknown) &&
                (stateCurrentValue == VirtualState.Unknown || stateOtherValue == VirtualState.Unknown))
            {
                return stateCurrentValue != VirtualState.Unknown;
            }

            if (mergeMode.HasFlag(AnnotationMergeMode.AlwaysUnion))
                return true;
            
            if (otherAnnotations.Contains(currentAnnotation))
                return true;

            return false;
        }

        // Only origin and utilization annotations get a key. Any other kind finds no entry, falls
        // back to Default, and is therefore dropped by both rules.
        AnnotationMergeMode GetMergeMode(IVariableAnnotation variableAnnotation)
        {
            var name = string.Empty;
            if (variableAnnotation is VariableAnnotation<OriginType>)
            {
                name = typeof(OriginType).Name + "." + variableAnnotation.TypeString;
            }
            else if (variableAnnotation is VariableAnnotation<UtilizationEventType>)
            {
                name = typeof(UtilizationEventType).Name + "." + variableAnnotation.TypeString;
            }

            if (AnnotationAttributeInfo.TryGetValue(name, out var attribute))
            {
                return attribute.MergeMode;
            }

            return AnnotationMergeMode.Default;
        }
    }
    
    /// <summary>
    /// Only the first TypeAnnotation of each side is used. A side without one is replaced by
    /// CopyWithDefaultValue of the other side's first, so the merge always has two operands and the
    /// result gets exactly one type annotation. With none on either side, nothing is added.
    /// </summary>
    private static void MergeTypeAnnotations(
        IList<TypeAnnotation> leftTypeAnnotations, IList<TypeAnnotation> rightTypeAnnotations,
        MergeType mergeType, IList<IVariableAnnotation> result)
    {
        if (leftTypeAnnotations.Count == 0 && rightTypeAnnotations.Count == 0)
            return;

        var leftAnnotation = leftTypeAnnotations.Count > 0
            ? leftTypeAnnotations.First()
            : rightTypeAnnotations.First().CopyWithDefaultValue();
        var rightAnnotation = rightTypeAnnotations.Count > 0
            ? rightTypeAnnotations.First()
            : leftTypeAnnotations.First().CopyWithDefaultValue();

        // The union or intersection is applied to the object returned by Copy, not to the
        // annotation held in the input list.
        var mergedAnnotation = (TypeAnnotation)leftAnnotation.Copy();

        if (mergeType == MergeType.Union)
            mergedAnnotation.AppendTypeUnion(rightAnnotation);
        else if (mergeType == MergeType.Intersect)
            mergedAnnotation.AppendTypeIntersect(rightAnnotation);

        result.Add(mergedAnnotation);
    }

    /// <summary>
    /// Each annotation lands in exactly one list: the first matching test wins, and input order is
    /// kept within each list.
    /// </summary>
    private static void GroupAnnotations(IEnumerable<IVariableAnnotation> allAnnotations, 
        out IList<IVariableAnnotation> regularAnnotations,
        out IList<TypeAnnotation> typeAnnotations,
        out IList<TaintAnnotation> taintAnnotations)
    {
        regularAnnotations = new List<IVariableAnnotation>();
        typeAnnotations = new List<TypeAnnotation>();
        taintAnnotations = new List<TaintAnnotation>();

        foreach (var annotation in allAnnotations)
        {
            if (annotation is TypeAnnotation typeAnnotation)
            {
                typeAnnotations.Add(typeAnnotation);
                continue;
            }

            if (annotation is TaintAnnotation taintAnnotation)
            {
                taintAnnotations.Add(taintAnnotation);
                continue;
            }

            regularAnnotations.Add(annotation);
        }
    }

    /// <summary>
    /// Performs the same key lookup as the local GetMergeMode in MergeRegularAnnotations, but is
    /// reachable from elsewhere in the assembly. Annotations other than origin or utilization ones
    /// get Default.
    /// </summary>
    internal static AnnotationMergeMode GetAnnotationMergeMode(IVariableAnnotation variableAnnotation)
    {
        var name = string.Empty;
        if (variableAnnotation is VariableAnnotation<OriginType>)
        {
            name = typeof(OriginType).Name + "." + variableAnnotation.TypeString;
        }
        else if (variableAnnotation is VariableAnnotation<UtilizationEventType>)
        {
            name = typeof(UtilizationEventType).Name + "." + variableAnnotation.TypeString;
        }

        if (AnnotationAttributeInfo.TryGetValue(name, out var attribute))
        {
            return attribute.MergeMode;
        }

        return AnnotationMergeMode.Default;
    }
}
