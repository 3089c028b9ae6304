using Microsoft.Build.Locator;

namespace BelraVex.ObmeRix.Analyzer;

/// <summary>
/// Tells whether the MSBuild of an installed .NET SDK was registered (through Microsoft.Build.Locator)
/// before any MSBuild type was loaded; the program's start does that.
/// </summary>
public static class BuildToolsManager
{
    public static bool IsRegisteredSystemMSBuild => MSBuildLocator.IsRegistered;
}
