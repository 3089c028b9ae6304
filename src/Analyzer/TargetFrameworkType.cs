namespace BelraVex.ObmeRix.Analyzer;

/// <summary>
/// Unknown is first, so it is the default value when no framework is detected.
/// </summary>
enum TargetFrameworkType
{
    Unknown,
    NETFramework,
    NETCore,
    NETStandard,
    NET //introduced in .NET 5.0
}
