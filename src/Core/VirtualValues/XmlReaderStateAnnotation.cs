using System;
using Microsoft.CodeAnalysis;

namespace BelraVex.ObmeRix.Core.VirtualValues;

/// <summary>
/// The state of one setting of an XML reader or its settings object (DTD processing, entity size
/// limit, resolver): whether it makes the parser vulnerable and whether the code set it
/// explicitly (at OriginatingNode) rather than leaving the default. A value keeps one per
/// setting: annotations of the same setting are equal, so a new state replaces the old one.
/// </summary>
public class XmlReaderStateAnnotation : IVariableAnnotation
{
    public XmlReaderSetting Setting { get; }

    public bool IsVulnerableState { get; }

    public bool IsExplicitlySet { get; }

    public SyntaxNode? OriginatingNode { get; }

    public string TypeString => $"{nameof(XmlReaderStateAnnotation)}.{Setting}";

    public XmlReaderStateAnnotation(XmlReaderSetting setting, bool isVulnerableState, bool isExplicitlySet,
        SyntaxNode? originatingNode)
    {
        Setting = setting;
        IsVulnerableState = isVulnerableState;
        IsExplicitlySet = isExplicitlySet;
        OriginatingNode = originatingNode;
    }

    public IVariableAnnotation Copy() =>
        new XmlReaderStateAnnotation(Setting, IsVulnerableState, IsExplicitlySet, OriginatingNode);

    public override bool Equals(object? obj) => obj is XmlReaderStateAnnotation other && other.Setting == Setting;

    public override int GetHashCode() => HashCode.Combine(typeof(XmlReaderStateAnnotation), Setting);
}
