using System.Collections.Generic;
using BelraVex.ObmeRix.Core.VirtualValues;
using Microsoft.CodeAnalysis.CSharp;
using Xunit;

namespace BelraVex.ObmeRix.Tests;

/// <summary>
/// How the data-flow engine treats the annotations of a value when values merge: the kinds'
/// attributes and the equality of annotations.
/// </summary>
public class Part6AnnotationMergeTests
{
    [Fact]
    public void Merge_modes_and_taint_use_come_from_the_attributes_of_the_kinds()
    {
        // A utilization kind marked as a taint use, and one without a mark.
        Assert.Contains(UtilizationEventType.UsedAsSqlQuery, AnnotationUtils.SecurityUtilizationAnnotations);
        Assert.DoesNotContain(UtilizationEventType.RegexPattern, AnnotationUtils.SecurityUtilizationAnnotations);

        var site = SyntaxFactory.IdentifierName("x");
        // Utilization events without a merge mode survive every merge; a plain origin mark is
        // dropped; an explicit mode is kept as written.
        Assert.Equal(AnnotationMergeMode.AlwaysUnion, AnnotationUtils.GetAnnotationMergeMode(
            new VariableAnnotation<UtilizationEventType>(UtilizationEventType.Dereference, site, site)));
        Assert.Equal(AnnotationMergeMode.Default, AnnotationUtils.GetAnnotationMergeMode(new TaintAnnotation(site)));
        Assert.Equal(AnnotationMergeMode.AlwaysUnion | AnnotationMergeMode.MergeWithUnknown, AnnotationUtils.GetAnnotationMergeMode(
            new VariableAnnotation<OriginType>(OriginType.BoolToVariableRelation, site, site)));
    }

    [Fact]
    public void Annotations_compare_by_kind_and_site_so_copies_are_one_annotation()
    {
        var site = SyntaxFactory.IdentifierName("x");
        var otherSite = SyntaxFactory.IdentifierName("y");
        var asCast = new VariableAnnotation<OriginType>(OriginType.AsCast, site, site);

        Assert.Single(new HashSet<IVariableAnnotation> { asCast, asCast.Copy() });
        Assert.True(new HashSet<IVariableAnnotation> { asCast }.AreAnnotationsEqual([asCast.Copy()]));
        Assert.False(new HashSet<IVariableAnnotation> { asCast }.AreAnnotationsEqual(
            [new VariableAnnotation<OriginType>(OriginType.AsCast, otherSite, otherSite)]));

        // A taint differs by its sanitization, an argument event by its position.
        Assert.NotEqual(new TaintAnnotation(site), new TaintAnnotation(site, SanitizationType.SQLI));
        Assert.Equal(new TaintAnnotation(site, SanitizationType.SQLI), new TaintAnnotation(site, SanitizationType.SQLI).Copy());
        Assert.NotEqual<IVariableAnnotation>(new AnnotatedArgumentAnnotation(site, UtilizationEventType.FormatPattern, site, null, 0),
            new AnnotatedArgumentAnnotation(site, UtilizationEventType.FormatPattern, site, null, 1));

        // A sanitized taint changes in place and is still found in its set.
        var taint = new TaintAnnotation(site);
        var set = new HashSet<IVariableAnnotation> { taint };
        taint.Sanitize(SanitizationType.SQLI);
        Assert.True(taint.IsSanitized(SanitizationType.SQLI) && !taint.IsSanitized(SanitizationType.XSS));
        Assert.True(set.Remove(taint));
    }
}
