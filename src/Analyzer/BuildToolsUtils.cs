/*
 * Prepares the process for MSBuild-based analysis and hooks in a fallback for assemblies the
 * runtime cannot find on its own. InitializeBuildToolsEnvironment sets MSBUILD_EXE_PATH when no
 * system MSBuild is registered, then prepares the .NET Core evaluation environment, records the
 * SDK path and logging flag, and subscribes TryResolveNETCoreSDKAssembly to
 * AppDomain.AssemblyResolve. On a failed bind, that resolver tries a "10.0.201" folder beside the
 * dummy MSBuild path first and then the SDK directory. Both lookups go through TryLoadAssembly,
 * which loads into the requesting assembly's load context. Installed VS paths are computed on
 * first request and cached.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Xml.Serialization;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.MSBuild;
using Microsoft.VisualBasic;

using BelraVex.ObmeRix.CommonTypes.SpecificCompilation;
using ShellProcess = System.Diagnostics.Process;
using LoggingSystem;

namespace BelraVex.ObmeRix.Analyzer
{
    public static class BuildToolsUtils
    {
        internal static bool InvalidVCTargetsPathInit { get; private set; } = false;

        /// <summary>
        /// Volatile so threads polling EnvironmentIsInitialized see the write made at the end of
        /// initialization.
        /// </summary>
        private static volatile bool _environmentIsInitialized = false;

        private static List<string>? _cacheForInstalledVsPaths;

        internal static bool EnvironmentIsInitialized
        {
            get {
                return _environmentIsInitialized;
            }
        }

        static BuildToolsUtils() {
            _cacheForInstalledVsPaths = null;
        }

        /// <summary>
        /// Each call adds another AssemblyResolve subscription, so after repeated calls the
        /// resolver runs once per subscription on every failed bind.
        /// </summary>
        public static void InitializeBuildToolsEnvironment(bool logCompilerErrors = false)
        {
            InitializeToolsets();

            if (BuildToolsManager.IsRegisteredSystemMSBuild)
            {
                NETCoreEvaluationEnvironment.CollectDotnetInfo();
            }
            else
            {
                NETCoreEvaluationEnvironment.InitializeNETCoreEvaluationEnvironment();
            }

            _logCompierErrors = logCompilerErrors;
            // The resolver reads this copy of the SDK path, so it is assigned before the handler
            // is attached below.
            _netCoreSDKPath = NETCoreEvaluationEnvironment.WorkingNETCoreSDKPath;

            AppDomain.CurrentDomain.AssemblyResolve += TryResolveNETCoreSDKAssembly;
            // Set last, so a reader seeing true knows the resolver is already attached.
            _environmentIsInitialized = true;
        }

        /// <summary>
        /// Trying to resolve dependencies of NET Core assemblies
        /// </summary>
        private static Assembly? TryResolveNETCoreSDKAssembly(object sender, ResolveEventArgs args)
        {
            Assembly? assembly = null;
            try
            {
                string debugInfo = string.Empty;
                string? assemblyName = args.Name?.Split(',').FirstOrDefault();

                if (string.IsNullOrEmpty(assemblyName)
                    || !PathUtils.IsFileNameValid(assemblyName))
                {
                    return null;
                }

                // For a dummy path such as /opt/tool/MSBuild.dll this gives /opt/tool/10.0.201.
                var preferredNuGetPackgeDirPath =
                    Path.Combine(
                        Path.GetDirectoryName(EnvironmentUtilsSpecific.DummyMSBuildPath)!,
                        "10.0.201");

                // The match is on the exact file name assemblyName + ".dll", compared with ordinal
                // string equality.
                if (Directory.Exists(preferredNuGetPackgeDirPath)
                    &&
                    Directory.GetFiles(preferredNuGetPackgeDirPath).Any(f => Path.GetFileName(f) == assemblyName + ".dll"))
                {
                    debugInfo = Path.Combine(preferredNuGetPackgeDirPath, assemblyName + ".dll");

                    if (TryLoadAssembly(args, debugInfo, out assembly))
                    {
                        return assembly;
                    }
                }

                // Fallback when the preferred folder is absent, lacks the file, or its copy fails
                // to load.
                debugInfo = Path.Combine(_netCoreSDKPath, assemblyName + ".dll");

                if (TryLoadAssembly(args, debugInfo, out assembly))
                {
                    return assembly;
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged and null is returned, leaving the runtime to report its
                // usual load failure.
                EVBENORLogger.LogError(ex, "");
            }
            return null;
        }

        private static bool TryLoadAssembly(ResolveEventArgs args,
            string assemblyFilePath,
            out Assembly? assembly)
        {
            assembly = null;

            if (!File.Exists(assemblyFilePath))
                return false;

            AssemblyLoadContext? alc = null;

            // Loading into the requester's context keeps the dependency beside the assembly that
            // asked for it; Default is used when the requester is unknown.
            if (args.RequestingAssembly is not null)
                alc = AssemblyLoadContext.GetLoadContext(args.RequestingAssembly);

            alc ??= AssemblyLoadContext.Default;
            string requestingAssemblyFullName = args.RequestingAssembly?.FullName ?? "(info is unavailable)";

            // Despite going through LogError, these are trace messages written only when logging
            // was requested at initialization.
            if (_logCompierErrors)
                EVBENORLogger.LogError(AnalyzerResources.BuildToolsAssemblyResolvingCommonInfo,
                    args.Name, requestingAssemblyFullName, assemblyFilePath, alc.Name);

            try
            {
                assembly = alc.LoadFromAssemblyPath(assemblyFilePath);

                if (assembly is not null)
                {
                    if (_logCompierErrors)
                        EVBENORLogger.LogError(AnalyzerResources.BuildToolsAssemblyResolved,
                            assembly.FullName);
                    return true;
                }
            }
            catch (FileLoadException fileLoadException)
            {
                EVBENORLogger.LogError(
                    AnalyzerResources.BuildToolsUnableToResolveReference,
                    args.Name,
                    requestingAssemblyFullName,
                    fileLoadException);
            }

            return false;
        }

        private static string _netCoreSDKPath = string.Empty;
        private static bool _logCompierErrors = false;

        /// <summary>
        /// Get VS installation path(s)
        /// </summary>
        public static List<string> GetInstalledVsPaths()
        {
            // GetInstalledVsPathsUnix returns an empty list, so every caller receives the same
            // cached empty list instance, and any change one caller makes to it is seen by the
            // rest.
            if (_cacheForInstalledVsPaths == null)
            {
                _cacheForInstalledVsPaths = GetInstalledVsPathsUnix();
            }

            return _cacheForInstalledVsPaths;
        }

        private static List<string> GetInstalledVsPathsWindows() {
            return new List<string>();
        }

        private static List<string> GetInstalledVsPathsUnix() {
            return new List<string>();
        }

        private static void InitializeToolsets()
        {
            // MSBuild reads MSBUILD_EXE_PATH to locate its executable, so it is pointed at the
            // dummy path only when no system MSBuild was registered.
            if (!BuildToolsManager.IsRegisteredSystemMSBuild)
            {
                Environment.SetEnvironmentVariable(
                    "MSBUILD_EXE_PATH", EnvironmentUtilsSpecific.DummyMSBuildPath
                );
            }
        }

        #region Constants

        /// <summary>
        /// Each value equals its own identifier through nameof, e.g. VCTargetsPath holds
        /// "VCTargetsPath", so names and property keys cannot drift apart.
        /// </summary>
        private static class ToolsetProperties
        {
            internal const string VsInstallRoot = nameof(VsInstallRoot);
            internal const string MSBuildToolsRoot = nameof(MSBuildToolsRoot);
            internal const string MSBuildExtensionsPath = nameof(MSBuildExtensionsPath);
            internal const string MSBuildExtensionsPath32 = nameof(MSBuildExtensionsPath32);
            internal const string MSBuildSDKsPath = nameof(MSBuildSDKsPath);
            internal const string VCTargetsPath = nameof(VCTargetsPath);
            internal const string AndroidTargetsPath = nameof(AndroidTargetsPath);
            internal const string iOSTargetsPath = nameof(iOSTargetsPath);
            internal const string VisualStudioVersion = nameof(VisualStudioVersion);
        }

        /// <summary>
        /// Same nameof pattern as ToolsetProperties, but visible to the rest of the assembly.
        /// </summary>
        internal static class EVBENORBuildToolsVSProps
        {
            internal const string InstallDir = nameof(InstallDir);
            internal const string VisualStudioVersion = nameof(VisualStudioVersion);
            internal const string ExtensionsPath = nameof(ExtensionsPath);
            internal const string VCTargetsPath = nameof(VCTargetsPath);
        }
        #endregion
    }
}
