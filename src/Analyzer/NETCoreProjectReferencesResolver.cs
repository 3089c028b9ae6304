using Microsoft.CodeAnalysis;
using Microsoft.Build.Framework;

using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;

namespace BelraVex.ObmeRix.Analyzer;

// A restored NET project contains project assets - lock file project.assets.json or obj\project.nuget.cache.
// The file knows about all NuGet dependencies: direct and transitive references.
// https://learn.microsoft.com/en-us/nuget/consume-packages/overview-and-workflow
//
// The main difference between x target framework and NETСoreApp is that
// you no longer have to use `dotnet restore` for netcoreapp implicit references.
static class NETCoreProjectReferencesResolver
{
	/// <summary>
	/// Minimum version of each framework type for which implicit references are resolved; types not
	/// listed are never handled.
	/// </summary>
	static Dictionary<TargetFrameworkType, TargetFrameworkVersion> _supportedTFTypeToVersionMap = new()
	{
		[TargetFrameworkType.NET] = TargetFrameworkVersion.Parse(TargetFrameworkType.NET, "5.0"),
		[TargetFrameworkType.NETCore] = TargetFrameworkVersion.Parse(TargetFrameworkType.NETCore, "3.0"),
		[TargetFrameworkType.NETStandard] = TargetFrameworkVersion.Parse(TargetFrameworkType.NETStandard, "2.1"),
	};

	internal static IEnumerable<MetadataReference> GetResolvedReferences(DotNetProjectBox pBox)
	{
		IEnumerable<MetadataReference> references = System.Linq.Enumerable.Empty<MetadataReference>();
		if (IsRestorationSupported(pBox) && IsNeedToRestore(pBox))
		{
			// This runs lazily, so the resolvers and the file system are touched only when the
			// caller enumerates the result.
			references = GetResolvers()
				.SelectMany(resolver => resolver.ResolveReferences(pBox))
				.Select(reference => MetadataReference.CreateFromFile(reference));
		}

		return references;
	}

	private static IEnumerable<IReferencesResolver> GetResolvers()
	{
		yield return new ImplicitReferencesResolver();
	}

	private static bool IsNeedToRestore(DotNetProjectBox pBox)
	{
		// A project that already references mscorlib is taken as having its framework references,
		// so no extra resolving is done.
		return !pBox.Project.MetadataReferences
			.Select(mr => mr.Display)
			.Where(PathUtils.IsPathValid)
			.Select(Path.GetFileNameWithoutExtension)
			.Contains("mscorlib");
	}

	private static bool IsRestorationSupported(DotNetProjectBox pBox)
	{
		bool supported = _supportedTFTypeToVersionMap.TryGetValue(pBox.TargetFramework.Type, out var tfVersion);

		return supported && pBox.TargetFramework.Version >= tfVersion;
	}
}
