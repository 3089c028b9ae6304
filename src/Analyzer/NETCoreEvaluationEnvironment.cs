using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BelraVex.ObmeRix.CommonTypes;
using Microsoft.Build.Locator;

namespace BelraVex.ObmeRix.Analyzer;

/// <summary>
/// The .NET SDK that evaluates the projects: the one Microsoft.Build.Locator registered, its folder
/// and version, and the newest SDK installed. It also recognises the evaluation failures that come
/// from a missing or an unsupported SDK.
/// </summary>
public static class NETCoreEvaluationEnvironment
{
    private static readonly object _locker = new object();

    /// <summary>
    /// The folder of the SDK whose MSBuild evaluates the projects (e.g. .../sdk/10.0.401); empty
    /// until the environment is collected.
    /// </summary>
    public static string WorkingNETCoreSDKPath { get; private set; } = string.Empty;

    public static Version WorkingNETCoreSDKVersion { get; private set; }

    /// <summary>
    /// The newest SDK installed; null when none was found.
    /// </summary>
    public static Version LatestInstalledSdkVersion { get; private set; }

    /// <summary>
    /// Registers the MSBuild of the default .NET SDK when nothing is registered yet, then collects
    /// the environment. It must run before any MSBuild type is loaded.
    /// </summary>
    public static void InitializeNETCoreEvaluationEnvironment()
    {
        lock (_locker)
        {
            if (!MSBuildLocator.IsRegistered)
            {
                VisualStudioInstance instance = MSBuildLocator.QueryVisualStudioInstances()
                    .Where(i => i.DiscoveryType == DiscoveryType.DotNetSdk)
                    .OrderByDescending(i => i.Version)
                    .FirstOrDefault();

                if (instance != null)
                    MSBuildLocator.RegisterInstance(instance);
                else
                    MSBuildLocator.RegisterDefaults();
            }
        }

        CollectDotnetInfo();
    }

    /// <summary>
    /// Fills the working SDK path and version from the registered MSBuild, and the newest installed
    /// SDK version from all the SDKs that the locator finds.
    /// </summary>
    public static void CollectDotnetInfo()
    {
        lock (_locker)
        {
            List<VisualStudioInstance> instances = MSBuildLocator.QueryVisualStudioInstances()
                .Where(i => i.DiscoveryType == DiscoveryType.DotNetSdk)
                .ToList();

            // The locator points MSBuildExtensionsPath at the folder of the SDK it registered.
            string registeredPath = Environment.GetEnvironmentVariable("MSBuildExtensionsPath");
            VisualStudioInstance working = instances.FirstOrDefault(i => IsSameDirectory(i.MSBuildPath, registeredPath))
                ?? instances.OrderByDescending(i => i.Version).FirstOrDefault();

            WorkingNETCoreSDKPath = working?.MSBuildPath ?? registeredPath ?? string.Empty;
            WorkingNETCoreSDKVersion = working?.Version;
            LatestInstalledSdkVersion = instances.Count > 0
                ? instances.Max(i => i.Version)
                : WorkingNETCoreSDKVersion;
        }
    }

    private static bool IsSameDirectory(string first, string second) =>
        !string.IsNullOrEmpty(first) && !string.IsNullOrEmpty(second)
        && string.Equals(Path.TrimEndingDirectorySeparator(first), Path.TrimEndingDirectorySeparator(second),
            EnvironmentUtils.OSDependentPathComparisonOption);

    private static readonly Regex[] _unsupportedSdkPatterns =
    {
        // NETSDK1045: The current .NET SDK does not support targeting .NET 11.0. ...
        new Regex(@"NETSDK1045\b.*?targeting \.NET(?: Core| Standard)? (?<version>\d+(?:\.\d+)*)", RegexOptions.Singleline),
        // Version 11.0.100 of the .NET SDK requires at least version 18.20.0 of MSBuild. ...
        new Regex(@"Version (?<version>\d+(?:\.\d+)+(?:-[\w.]+)?) of the \.NET SDK requires at least version", RegexOptions.Singleline),
    };

    private static readonly Regex[] _sdkNotFoundPatterns =
    {
        // MSB4236: The SDK 'Microsoft.NET.Sdk' specified could not be found. (Other SDKs that are
        // missing, e.g. a package that is not restored, are not a missing .NET SDK.)
        new Regex(@"The SDK 'Microsoft\.NET\.Sdk[\w.]*(?:/[^']*)?' specified could not be found", RegexOptions.IgnoreCase),
        new Regex(@"A compatible \.NET SDK was not found", RegexOptions.IgnoreCase),
        new Regex(@"Could not resolve SDK ""Microsoft\.NET\.Sdk", RegexOptions.IgnoreCase),
        new Regex(@"\.NET SDK (?:was|could) not (?:be )?found", RegexOptions.IgnoreCase),
    };

    /// <summary>
    /// True when the exception, or one inside it, says that the project needs a .NET SDK newer than
    /// the one that evaluates it; sdkVersion is that SDK's version as the message gives it.
    /// </summary>
    public static bool IsUnsupportedSDKEvaluationException(Exception exception, out string sdkVersion)
    {
        foreach (string message in GetMessages(exception))
        {
            foreach (Regex pattern in _unsupportedSdkPatterns)
            {
                Match match = pattern.Match(message);
                if (match.Success)
                {
                    sdkVersion = match.Groups["version"].Value;
                    return true;
                }
            }
        }

        sdkVersion = string.Empty;
        return false;
    }

    /// <summary>
    /// True when the exception, or one inside it, says that no .NET SDK could be found to evaluate
    /// the project.
    /// </summary>
    public static bool IsNetCoreSdkNotFoundException(Exception exception) =>
        GetMessages(exception).Any(message => _sdkNotFoundPatterns.Any(pattern => pattern.IsMatch(message)));

    private static IEnumerable<string> GetMessages(Exception exception)
    {
        var pending = new Stack<Exception>();
        if (exception != null)
            pending.Push(exception);

        while (pending.Count > 0)
        {
            Exception current = pending.Pop();
            if (current.Message != null)
                yield return current.Message;

            if (current is AggregateException aggregate)
            {
                foreach (Exception inner in aggregate.InnerExceptions)
                    pending.Push(inner);
            }
            else if (current.InnerException != null)
            {
                pending.Push(current.InnerException);
            }
        }
    }
}
