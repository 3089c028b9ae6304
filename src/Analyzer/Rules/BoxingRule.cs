/*
 * Read-only event records, each pairing a syntax node site with a float frequency estimate and one
 * or two event-specific values, such as captured symbols, a left operand, a site symbol or a boxed
 * type. Three implement IEventInfo and two implement IPerformanceDegradationNotInterproc, and all
 * values are fixed by their constructors.
 */
using System.Collections.Generic;
using BelraVex.ObmeRix.Rules.Base;
using BelraVex.ObmeRix.Core.Utils;

namespace BelraVex.ObmeRix.Analyzer.Rules;

using Microsoft.CodeAnalysis;

public class CapturingEventInfo : IEventInfo
{
    public CapturingEventInfo(SyntaxNode site, IEnumerable<ISymbol> capturedSymbols, float estimatedFrequency)
    {
        Site = site;
        EstimatedFrequency = estimatedFrequency;
        // The sequence is stored as passed and not materialized, so a lazy sequence is enumerated
        // anew on each read of CapturedSymbols.
        CapturedSymbols = capturedSymbols;
    }

    public SyntaxNode                   Site               { get; }
    public float                        EstimatedFrequency { get; }
    public IEnumerable<ISymbol>         CapturedSymbols    { get; }
}

public class ConcatingInfo : IEventInfo
{
    public SyntaxNode Site { get; private set; }
    public SyntaxNode LeftOperand { get; private set; }
    public float Frequency { get; }
    /// <summary>
    /// The frequency here is exposed as Frequency, whereas the other records name it
    /// EstimatedFrequency or LocalFrequency.
    /// </summary>
    public ConcatingInfo(SyntaxNode site, SyntaxNode leftOperand, float estimatedFrequency)
    {
        Site = site;
        LeftOperand = leftOperand;
        Frequency = estimatedFrequency;
    }
}

public class ArrayCreationAtAccessEventInfo : IPerformanceDegradationNotInterproc
{
    public SyntaxNode Site { get; }
    public ISymbol SiteSymbol { get;}
    public float LocalFrequency { get; private set; }
    
    public ArrayCreationAtAccessEventInfo(SyntaxNode site, ISymbol siteSymbol, float localFrequency)
    {
        Site = site;
        SiteSymbol = siteSymbol;
        LocalFrequency = localFrequency;
    }
}

public class HeavyMemberAccessEventInfo : IPerformanceDegradationNotInterproc
{
    public SyntaxNode Site { get; }
    public ISymbol SiteSymbol { get; }
    
    public float LocalFrequency { get; }
    
    /// <summary>
    /// The estimatedFrequency argument is stored under the name LocalFrequency.
    /// </summary>
    public HeavyMemberAccessEventInfo(SyntaxNode site, ISymbol siteSymbol, float estimatedFrequency)
    {
        Site = site;
        SiteSymbol = siteSymbol;
        LocalFrequency = estimatedFrequency;
    }
}

public class BoxingEventInfo : IEventInfo
{
    public BoxingEventInfo(SyntaxNode site, ITypeSymbol boxedType, float estimatedFrequency)
    {
        Site = site;
        BoxedType = boxedType;
        EstimatedFrequency = estimatedFrequency;
    }

    public SyntaxNode Site { get; }
    public ITypeSymbol BoxedType { get; }

    public float EstimatedFrequency { get; }
}
