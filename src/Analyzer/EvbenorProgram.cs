using System;
using System.Runtime.CompilerServices;
using Microsoft.Build.Locator;

namespace BelraVex.ObmeRix.Analyzer;

/// <summary>
/// The program's start. MSBuild is registered here, before any method that names an MSBuild type is
/// compiled; the analysis itself runs in a separate method for that reason.
/// </summary>
internal static class EvbenorProgram
{
    public static int Main(string[] args)
    {
        if (!MSBuildLocator.IsRegistered)
            MSBuildLocator.RegisterDefaults();

        AppDomain.CurrentDomain.UnhandledException += AnalyzerRunner.UnhandledExceptionHandler;
        return RunAnalyzer(args);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static int RunAnalyzer(string[] args) => AnalyzerRunner.Run(args);
}
