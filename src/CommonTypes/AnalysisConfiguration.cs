namespace BelraVex.ObmeRix.CommonTypes;

/// <summary>
/// The machine that ran the analysis.
/// </summary>
public record Host(string OS, string Arch);

/// <summary>
/// The platform that the analysed project is built for.
/// </summary>
public record Target(string OS, string Arch, string Abi);

/// <summary>
/// Host, target and build configuration (Debug, Release ...) of an analysed project; equal
/// configurations compare equal, so a report can list each one once.
/// </summary>
public record AnalysisConfiguration(Host Host, Target Target, string Configuration);
