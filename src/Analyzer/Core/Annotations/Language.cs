/*
 * Lists the source languages that annotations apply to: C# and C++.
 */
namespace BelraVex.ObmeRix.Analyzer.Core.Annotations
{
    public enum Language
    {
        CS,
        CPP
    }
}
